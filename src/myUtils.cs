/*
 * Static helpers that read typed values from string preferences with fallbacks and bounds. They
 * also show or hide the soft keyboard while tracking that in a shared flag, and show an HTML
 * message dialog.
 */
using System;
using Android.Content;
using Android.Media;
using Android.Views;
using Android.Views.InputMethods;
using Android.App;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Text.Util;


namespace OraoX
{
	public class myUtils
	{
		/// <summary>
		/// Set only by ShowKeyboard and HideKeyboard, so it reflects the last call rather than the
		/// keyboard's real state.
		/// </summary>
		public static bool isKeyboardVisible;
		
		public static bool str2hex (string str, out ulong res)
		{
			res = 0;
			bool ret;
			
			string s;
			if (str.Length > 0) {
				// Every 'x' and space is removed before parsing, so "0x1F 00" becomes "1f00",
				// which is 7936. Text that is not hex, or that exceeds 64 bits, returns false.
				s = str.ToLower ().Replace ("x", "").Replace (" ", "");
				try {
					res = ulong.Parse (s, System.Globalization.NumberStyles.HexNumber);
					ret = true;
				} catch {
					ret = false;
				}
			} else {
				return false;
			}
			
			return ret;
		}
		
		public static ulong prefsHex (string key, string def_value, ISharedPreferences prefs)
		{
			ulong ret;	
			string val = prefs.GetString (key, def_value);
			if (!str2hex (val, out ret)) {
				// If the default is unparsable too, ret stays 0 because str2hex zeroes it first.
				str2hex (def_value, out ret);
			}
			return ret;
		}

		public static float prefsFloat (string key, float def_value, ISharedPreferences prefs, 
			float minVal=-111, float maxVal=-111)
		{
			float ret;
			try {
				string val_default = def_value.ToString ();
				string s = prefs.GetString (key, val_default);
			    ret = float.Parse (s);
			} catch {
				ret = def_value;
			}
			// -111 means no bound, so a limit of exactly -111 cannot be set. "2.5" with a max of 2
			// returns 2, and unparsable text falls back to def_value before clamping.
			if (minVal != -111 && ret < minVal)	ret = minVal;
			
			if (maxVal != -111 && ret > maxVal) ret = maxVal;
			return ret;
		}
		
		public static int prefsInt (string key, int def_value, ISharedPreferences prefs,
			int minVal=-111, int maxVal=-111)
		{
			// Clamps as a float, then truncates toward zero, so "3.9" gives 3.
			return (int)prefsFloat(key,def_value,prefs,minVal,maxVal);
		}

		public static void ShowKeyboard (View v)
		{
			v.RequestFocus ();
            // The view's Context must be an Activity, or this cast throws.
            InputMethodManager imm = ((Activity)v.Context).GetSystemService(Context.InputMethodService) as InputMethodManager;
            imm.ShowSoftInput(v, ShowFlags.Forced);
            imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);

			isKeyboardVisible = true;
		}

		public static void HideKeyboard (View v)
		{
			InputMethodManager imm = ((Activity)v.Context).GetSystemService(Context.InputMethodService) as InputMethodManager;
            imm.HideSoftInputFromWindow(v.WindowToken, HideSoftInputFlags.None);      
			
			isKeyboardVisible = false;
		}
		
		public static void htmlMsg(Context context,string Title, string subTitle, string htmlMessage)
		{
                AlertDialog.Builder builder = new AlertDialog.Builder(context); 

                builder.SetTitle(Title); 
                builder.SetIcon(Android.Resource.Drawable.IcDialogInfo); 
                builder.SetMessage(subTitle);

                TextView messageText = new TextView(context); 
                // Links in the HTML become clickable through LinkMovementMethod. The OK handler
                // does nothing, so pressing it simply closes the dialog.
                messageText.TextFormatted= Html.FromHtml(htmlMessage); 
                messageText.MovementMethod=(LinkMovementMethod.Instance); 
                builder.SetView(messageText); 
                builder.SetPositiveButton("OK",delegate(object sender, DialogClickEventArgs e) {
                    return;
                });
                builder.Show(); 
		}
	}
}
