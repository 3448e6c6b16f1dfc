/*
 * Manages ten on-screen touch buttons that mirror presses into a shared array of key flags. The
 * constructor sets each button's layout as fractions of the screen. readPreferences enables
 * buttons and assigns their labels and key codes. resetButtonSize then turns the fractions into
 * pixel rectangles, but only for enabled buttons, so it must run after preferences change.
 * processTouch maps each pointer down or up to a button through find_XY_ID and sets or clears Keys
 * at that button's key code, and drawButtons paints the current state.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Java.IO;
using Android.Graphics;
using Android.Util;
using Android.Graphics.Drawables;

namespace OraoX
{
	public class ScrButtons
	{
		const int maxBtn = 10;
	
		/// <summary>
		/// Only drops the pressed flags; entries in Keys keep whatever value they had.
		/// </summary>
		public void clearButtons(){
			for (int i = 0; i < maxBtn; i++) {
				bts [i].pressed = false;
			}
		}
		
		public TsButton[] bts = new TsButton[maxBtn];
		
		public Paint clrInactive;
		public Paint clrActive;
		public Paint clrText;
		/// <summary>
		/// Shared with the caller and indexed by each button's keycode; when it is null, touches
		/// change only the button state.
		/// </summary>
		bool[] Keys;
		/// <summary>
		/// Fraction of screen width within which a touch that misses every button still selects the
		/// nearest button centre.
		/// </summary>
		float percRadius;
		float scrRadius;

		public ScrButtons (bool[] keys)
		{
			Keys = keys;
			
			for (int i = 0; i < maxBtn; i++) {
				bts[i].enabled = false;
				bts [i].percSize = new RectF ();
				bts [i].drawArea = new RectF ();
				bts [i].touchArea = new RectF ();
				bts [i].center = new PointF ();
			}
			clearButtons ();

			clrInactive = new Paint ();
			clrInactive.Color = Color.Green;
			clrInactive.AntiAlias = false;
			clrInactive.FilterBitmap = false;
			clrInactive.Dither = false;
			clrInactive.TextSize = 22;
			clrInactive.Alpha = 128;

			clrActive = new Paint (clrInactive);
			clrActive.Color = Color.Red;
			clrActive.Alpha = 128;
			
			clrText = new Paint (clrInactive);
			clrText.Color = Color.Black;
			clrText.Alpha = 255;
			percRadius = 0.1f;
			
			// Indices 0-4 form a bottom row, each 18% of the width wide at 20% steps. Top and
			// Bottom are fractions of the height measured up from the lower screen edge.
			for (int i = 0; i < 5; i++) {
				bts[i].percSize = new RectF (i * 0.2f, 0.15f, i * 0.2f + 0.18f, 0f); //L,T,R,B
			}
			
			// Indices 5-8 stack up the left edge, each band 0.15 of the height tall; index 5, for
			// example, spans 0.17 to 0.32.
			for (int i = 1; i < 5; i++) {
			  bts [i + 4].percSize = new RectF (0f, i * 0.17f + 0.15f, 0.18f, i * 0.17f); //L,T,R,B
			}
		}

		/// <summary>
		/// Example on a 480x800 screen: button 2 gets Left 192 and Right 278.4. Its height of
		/// 0.15*800=120 is capped to 60, so Bottom is 800 and Top is 740, giving a centre of
		/// (235.2, 770).
		/// </summary>
		public void resetButtonSize (int Width, int Height)
		{
			scrRadius = percRadius * Width;
			for (int i = 0; i < maxBtn; i++) {
				if (bts [i].enabled) {
					bts [i].drawArea.Left = bts [i].percSize.Left * Width;
					bts[i].drawArea.Right = bts[i].percSize.Right * Width;
					float hBtn = (bts[i].percSize.Top - bts[i].percSize.Bottom) * Height;
					if (hBtn > 60) hBtn = 60;
					bts[i].drawArea.Bottom = Height - (bts[i].percSize.Bottom * Height);
					bts[i].drawArea.Top = bts[i].drawArea.Bottom - hBtn;
					bts [i].center.X = (bts [i].drawArea.Left + bts [i].drawArea.Right) / 2;
					bts [i].center.Y = (bts [i].drawArea.Top + bts [i].drawArea.Bottom) / 2;
					// Centres the label assuming about 8 pixels per character, so a 4-character
					// label starts 16 pixels left of centre, and puts the baseline 4 pixels below
					// centre.
					bts[i].LabelX = bts[i].center.X - bts[i].Label.Length * 4;
					bts[i].LabelY = bts[i].center.Y + 4;
					bts [i].touchArea.Set (bts [i].drawArea);
				}
			}
		}


		public void configButtons(int num,TsButton[] config){
			
		}

		public void drawButtons (Canvas canvas)
		{
			for (int i = 0; i < maxBtn; i++) {
				if (bts [i].enabled){
					canvas.DrawRect (bts [i].drawArea, bts [i].pressed ? clrActive : clrInactive);
					if (bts [i].Label != "") {
						canvas.DrawText (bts [i].Label, bts [i].LabelX, bts [i].LabelY, clrText);
					}
				}
			}
		}
		/// Find the button that contains (or is nearest to) the given x and y coordinates, and the pressed button held by the given pointer ID
		protected bool find_XY_ID(float x,float y, int ID, out int id_xy,out int id_ID)
		{
			// When several buttons qualify in either loop, the highest index wins.
			id_ID = -1;
			for (int i = 0; i < maxBtn; i++) {
				if (bts [i].enabled && bts[i].pressed && bts [i].pointerID == ID) {
					id_ID = i;
				}
			}
			
			id_xy = -1;
			for (int i = 0; i < maxBtn; i++) {
				if ( bts [i].enabled && bts [i].touchArea.Left <= x && bts [i].touchArea.Right >= x && bts [i].touchArea.Top <= y && bts [i].touchArea.Bottom >= y) {
					id_xy = i;
				}
			}

			// Fallback: picks the enabled button whose centre is closest, but only within
			// scrRadius, which is 48 pixels on a 480-wide screen.
			if (id_xy < 0) { //not precise
				float minDist = -1; 
				for (int i = 0; i < maxBtn; i++) {
					if (bts [i].enabled){
						
						float dist = (float)Math.Sqrt(Math.Pow (bts[i].center.X- x,2) + Math.Pow(bts[i].center.Y-y,2));
						if (dist <= scrRadius){
							if (minDist < 0) {
								minDist = dist;
								id_xy = i;
							} else {
								if (dist < minDist) {
									minDist = dist;
									id_xy = i;
								}
							}
						}
					}
				}
			}
			
			return (id_ID >= 0 || id_xy >= 0);
		}

		public void processTouch(MotionEvent ev)
		{
			// Bits 8-15 of the action hold the index of the pointer that changed, so
			// secondary-finger down and up events act on the right finger.
			int pointerIndex = ((int)ev.Action & 0xff00) >> 8;
			int pointerID = ev.GetPointerId (pointerIndex);
			float x = ev.GetX (pointerIndex);
			float y = ev.GetY (pointerIndex);
			MotionEventActions actionMask = ev.Action & MotionEventActions.Mask;
			int xy=0, ID=0;
			// Move events fall to default and are ignored, so sliding a finger off a button keeps
			// that button pressed until the finger lifts.
			switch (actionMask) {
			case MotionEventActions.Down:
			case MotionEventActions.PointerDown:
				find_XY_ID(x,y,pointerID,out xy,out ID);
				if (xy >= 0) {
					bts[xy].pressed = true;
					bts[xy].pointerID = pointerID;
					bts[xy].skippedEvents = 0;
					if (Keys!=null)	Keys[bts[xy].keycode] = true;
				}
				break;
			case MotionEventActions.Up:
			case MotionEventActions.Cancel:
			case MotionEventActions.PointerUp:
				find_XY_ID(x,y,pointerID,out xy,out ID);
				// Prefers the button this pointer pressed, since the finger may have moved;
				// otherwise it releases the button under the lift point.
				if (ID < 0) ID = xy; //no pointer ID. We have to find it using xy coordinates;
				if (ID >= 0 ){
					bts[ID].pressed = false;
					bts[ID].pointerID = -1;
					bts[ID].skippedEvents = 0;
					if (Keys!=null)	Keys[bts[ID].keycode] = false;
				}
				break;
			default:
				break;
			}
		}
		
		void readButton(string name,int idx,ISharedPreferences prefs)
		{
		    bts[idx].enabled = prefs.GetBoolean ("btn_" + name, false);
		    bts[idx].Label = prefs.GetString("btn_" + name + "_Label","");
			// A one-character value maps to its character code ("A" gives 65). Other text is
			// parsed as a decimal number ("13" gives 13), and empty or non-numeric text gives 0.
			string s = prefs.GetString ("btn_" + name + "_Key", "");
			int val = '0';
			if (s.Length == 1) {
				val = s [0];
			} else {	
				try{
					val = int.Parse (s);
				}catch{
					val = 0;
				}
			}
			bts [idx].keycode = val;
		}

		public void readPreferences(ISharedPreferences prefs)
		{
			// With buttons switched off, every slot is disabled and unpressed, and no per-button
			// settings are read.
			bool enable_btn = prefs.GetBoolean ("Enable_buttons", true);
			if (!enable_btn) {
				for (int i=0;i<maxBtn;i++){
					bts[i].enabled=false;
					bts[i].pressed=false;
				}
				return;
			}
			
			// H1-H5 fill the bottom-row slots 0-4, and V1-V4 fill the left-column slots 5-8.
			readButton("H1",0,prefs);
			readButton("H2",1,prefs);
			readButton("H3",2,prefs);
			readButton("H4",3,prefs);
			readButton("H5",4,prefs);
			readButton("V1",5,prefs);
			readButton("V2",6,prefs);
			readButton("V3",7,prefs);
			readButton("V4",8,prefs);
		}
		
	}
	
}
