/*
 * Hosts the emulator screen as the app's launcher activity and turns menu choices, returning
 * activities and lifecycle events into calls on a myView and its COrao. OnCreate builds the view,
 * reads preferences through it and registers for preference changes. OnResume then starts the
 * emulator and draw loops via RunOrao; OnPause and OnStop set the quit flag, and OnDestroy waits
 * for the loops to end. The game list, file picker and settings screens are started for a result,
 * and OnActivityResult loads the chosen dump or rereads changed preferences, then resets the
 * display timers.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using OraoX;

namespace OraoX
{
    /// <summary>
    /// Because orientation is listed in ConfigurationChanges, a rotation does not recreate the
    /// activity; the view is resized instead, and myView.OnSizeChanged switches between the
    /// portrait and landscape layouts.
    /// </summary>
    [Activity(Label = "Orao Emulator", MainLauncher = true, ConfigurationChanges= ConfigChanges.Orientation)]
    public class Activity1 : Activity, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        /// <summary>
        /// Request codes: OnActivityResult tells the returning activities apart by them.
        /// </summary>
        const int RES_SELECTED = 200008499;
        const int FILE_SELECT_CODE = 200007971;
        const int CONFIG_EXIT = 200007974;

        /// <summary>
        /// Item ids used by menu.Add and by the switch in OnOptionsItemSelected; the menu lists
        /// items in the order they are added, not by id.
        /// </summary>
        const int menu_CPU = 0;
        const int menu_Reset = 1;
        const int menu_LoadDemo = 2;
        const int menu_Config = 3;
        const int menu_About = 4;
        const int menu_Defaults = 5;
        const int menu_ToggleKbd = 6;
        const int menu_LoadFile = 7;
    	const int menu_Test1 = 8;
    	const int menu_Test2 = 9;
    	const int menu_Load = 10;
    	const int menu_Save = 11;
    	const int menu_Pause = 12;
    	const int menu_HideKbd = 13;
    	const int menu_ShowKbd = 14;

        myView drawView;
        ISharedPreferences prefs;
        /// <summary>
        /// Set by OnSharedPreferenceChanged and cleared just before the settings activity starts,
        /// so on CONFIG_EXIT preferences are reread only when something was changed there.
        /// </summary>
        bool configWasChanged = false;

        protected override void OnCreate(Android.OS.Bundle bundle) {
            base.OnCreate (bundle);
            Window.AddFlags(WindowManagerFlags.Fullscreen);

            // The view is created before readPreferences because that method only forwards to it.
            drawView = new myView(this);
            // Window features must be requested before SetContentView adds content, which happens
            // at the end of this method.
            RequestWindowFeature(WindowFeatures.NoTitle);
            // With readAgain false, the XML defaults are applied only if they have not been
            // applied before.
            PreferenceManager.SetDefaultValues(this, Resource.Xml.preferences, false);
            prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            readPreferences();
            prefs.RegisterOnSharedPreferenceChangeListener(this);

            var LView = new Android.Widget.RelativeLayout(this);
            var LParams = new Android.Widget.RelativeLayout.LayoutParams(
                  ViewGroup.LayoutParams.FillParent,
                  ViewGroup.LayoutParams.WrapContent);
            LParams.LeftMargin = LParams.TopMargin = 0;
            // In landscape the margins stay at zero; in portrait the soft keyboard is asked to
            // stay visible, since myView hides the on-screen buttons in that orientation.
            var orientation = WindowManager.DefaultDisplay.Rotation;
            if (orientation == SurfaceOrientation.Rotation90 || orientation == SurfaceOrientation.Rotation270) {
                LParams.LeftMargin = LParams.TopMargin = 0;
            } else {
                Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
            }

            LView.AddView(drawView);
            drawView.LayoutParameters = LParams;
            LView.LayoutParameters = LParams;
            
            SetContentView(LView);
            // Only resets the CPU state; the emulator and draw threads start later, in OnResume.
            drawView.orao.Processor.Reset();
            // Volume keys then adjust the music stream, which is the stream the view's AudioTrack
            // plays on.
            VolumeControlStream = Stream.Music;
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, String key) {
            // Only records that something changed; the values are applied when the settings
            // activity returns.
            configWasChanged = true;
        }

        void readPreferences() {
            drawView.readPreferences(prefs);
        }

		public override bool OnCreateOptionsMenu(IMenu menu) {
			base.OnCreateOptionsMenu (menu);
			
			menu.Add(0, menu_Load, 0, "Quick Load");
			menu.Add(0, menu_LoadFile, 0, "Load File");
			menu.Add(0, menu_LoadDemo, 0, "Start Game");
			menu.Add(0, menu_Save, 0, "Quick Save");
			menu.Add(0, menu_Reset, 0, "Reset Orao");
			menu.Add(0, menu_Pause, 0, "Pause");
			menu.Add(0, menu_HideKbd, 0, "Hide Keyboard");
			menu.Add(0, menu_ShowKbd, 0, "Show Keyboard");
			menu.Add(0, menu_Config, 0, "Config");
			menu.Add(0, menu_About, 0, "About");
			
			return true;
		}

       public override bool OnPrepareOptionsMenu (IMenu menu)
        {
			base.OnPrepareOptionsMenu (menu);

            // FindItem returns null for ids that are not in the menu, so each title update is
            // skipped unless its item was added.
            IMenuItem mi = menu.FindItem(menu_CPU);
            if (mi != null) mi.SetTitle(drawView.isCPUmax() ? "1MHz CPU" : "Max CPU");

            mi = menu.FindItem(menu_ToggleKbd);
            if (mi != null) mi.SetTitle(myUtils.isKeyboardVisible ? "Hide Kbd" : "Show Kbd");

            mi = menu.FindItem(menu_Pause);
            if (mi != null) mi.SetTitle(drawView.orao.pause ? "Resume":"Pause");

            return true;
        }

		public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId) {
            	case menu_CPU:
					drawView.toggleSpeed();
            		return true;
            	case menu_Reset:
					// While paused, the draw loop has ended, so the CPU is reset directly and
					// RunOrao restarts the loops. Otherwise doReset asks the running emulator to
					// reset itself.
					if (drawView.orao.pause) {
						drawView.orao.Processor.Reset();
						drawView.orao.pause = false;
						drawView.RunOrao();
					} else {
						drawView.orao.doReset = true;
					}
            		return true;
				case menu_LoadDemo:
					this.SelectEmbedded();
            		return true;
				case menu_LoadFile:
					this.LoadFilePicker();
            		return true;
				case menu_About:
					this.AboutDialog();
            		return true;
				case menu_Config:
					configWasChanged = false;
					var prefActivity = new Intent(this, typeof(UserPrefs));
					try {
						StartActivityForResult(prefActivity, CONFIG_EXIT);
					} catch(Exception e) {
						Toast.MakeText(this, "Error starting Config !\n" + e.Message, ToastLength.Long).Show();
					}
            		return true;
            	case menu_Defaults:					
					PreferenceManager.SetDefaultValues(this, Resource.Xml.preferences, true);
            		return true;
				case menu_ToggleKbd:
					if (myUtils.isKeyboardVisible) {
						myUtils.HideKeyboard(drawView);
					} else {
						myUtils.ShowKeyboard(drawView);
					}
            		return true;
				case menu_HideKbd:
					myUtils.HideKeyboard(drawView);
            		return true;
				case menu_ShowKbd:
					myUtils.ShowKeyboard(drawView);
            		return true;
				case menu_Pause:
					// Resuming goes through RunOrao, which waits for any loop still running before
					// starting new ones. Pausing only sets the flag, and DrawLoop exits at its
					// next check.
					if (drawView.orao.pause) {
						drawView.orao.pause = false;
						drawView.RunOrao();
					} else {
						drawView.orao.pause = true;
					}
            		return true;
            	case menu_Load:
					drawView.LoadRAMfromInternal();
            		return true;
				case menu_Save:
					drawView.SaveRAMtoInternal();
            		return true;
            	case menu_Test1:
					this.Test1();
            		return true;
            	case menu_Test2:
					this.Test2();
            		return true;
            }
            return base.OnOptionsItemSelected (item);
        }

        public override void OnOptionsMenuClosed(IMenu menu)
        {
            base.OnOptionsMenuClosed(menu);
        }

        /// <summary>
        /// Opens the game list; the choice comes back in OnActivityResult under RES_SELECTED.
        /// Always returns 0.
        /// </summary>
        public int SelectEmbedded() {
			var gamesActivity = new Intent(this, typeof(ListGamesActivity));
			try {
				StartActivityForResult(gamesActivity, RES_SELECTED);
			} catch(Exception e) {
				Toast.MakeText(this, "ListGamesActivity Intent ERROR !\n" + e.Message, ToastLength.Long).Show();
			}
			return 0;
		}

        /// <summary>
        /// Asks for a file name. OK passes the text to myView.LoadRAM, which loads the embedded
        /// default game for an empty name and otherwise a path under external storage.
        /// </summary>
        public bool LoadInputBox() {
            bool res = false;

            AlertDialog.Builder alert = new AlertDialog.Builder(this);

            alert.SetTitle("Load file");
            alert.SetIcon(17301549);
            alert.SetMessage("(if empty, load embedded game)");

            // Set an EditText view to get user input 
            EditText input = new EditText(this);
            input.Text = "";
            alert.SetView(input);

            alert.SetPositiveButton("OK", (sender, e) => {
                res = true;
                drawView.LoadRAM(input.Text);
            });

            alert.SetNegativeButton("NO", (sender, e) => {
                res = false;
            });

            alert.Show();
            return res;
        }

		public void AboutDialog() {
			myUtils.htmlMsg(
				this, "ORAO (EAGLE) Emulator", "v1.3 (2013)  Marko Petrak",
				 "<b>Emulator for Android</b> by Marko Petrak<br>" +
				 "<b>ROM/ports data</b> from <a href=\"http://retrosite.example/retro\">Luka Danic</a><br>" +
				 "<b>Manic Miner, Boulder Dash</b> by Marko Petrak<br>" +
				 "<b>Other embedded games</b> by other authors<br><br>" +
				 "<b>Wiki about </b> <a href=\"http://en.wikipedia.org/wiki/Orao_%28computer%29\">Eagle</a>" +
				 " / <a href=\"http://hr.wikipedia.org/wiki/Orao_%28ra%C4%8Dunalo%29\">Orao</a> computer.<br>" +
				 "More <b>Orao games</b> <a href=\"http://retrosite.example/retro/oraosoft.htm\">here</a> or " +
				 "<a href=\"http://gamelist.example/yu/Orao_list.php\">here</a> ."
				);
		}

        /// <summary>
        /// Asks any app that handles ACTION_GET_CONTENT for an openable file of any type, through a
        /// chooser; a failure to start is reported in a toast.
        /// </summary>
        private void LoadFilePicker() {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("*/*"); 
            intent.AddCategory(Intent.CategoryOpenable);

            try {
                StartActivityForResult(Intent.CreateChooser(intent, "Select a File to Load"), FILE_SELECT_CODE);
            } catch (Exception ex) {
                Toast.MakeText(this, "Please install a File Manager.\n"+ex.Message, ToastLength.Long).Show();
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // Every branch calls resetTimers, whether or not a result came back. Frame pacing and
            // emulator timing therefore restart from now instead of counting the time spent in the
            // other activity.
            switch (requestCode) {
                case FILE_SELECT_CODE:
                    if (resultCode == Result.Ok) {
                        // The decoded path is used directly as a local file path.
						drawView.LoadRAMfromFile(data.Data.Path);
                    }					
					drawView.resetTimers();
                    break;
                case RES_SELECTED:
                    if (resultCode == Result.Ok) {
                        String selected = data.GetStringExtra("Selected");
						// The list returns a bare name in the Selected extra, and adding .dmp
						// gives the asset to load: "MMiner" loads the asset MMiner.dmp.
						drawView.LoadRAMfromResource(selected + ".dmp");
                    }					
					drawView.resetTimers();
                    break;
                case CONFIG_EXIT: // "config" activity: changes may be done...
					// Preferences are reread only if the listener saw a change while the settings
					// screen was open.
					if (configWasChanged) {
						readPreferences();
					}
					drawView.resetTimers();
					break;
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }  
        
        private void Test1() {
            myUtils.htmlMsg(this, "Top Ops", "", 
            "html");
        }

        private void Test2() {
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }

        /// <summary>
        /// Runs on first start and after every return to the foreground; RunOrao waits for loops
        /// ended by OnPause before it starts new ones.
        /// </summary>
        protected override void OnResume() {
            base.OnResume();
            drawView.RunOrao();
        }

        protected override void OnPause() {
            base.OnPause();
            // Only asks both loops to stop; each ends on its own at its next check of quit.
            drawView.orao.quit = true;
        }
        
        protected override void OnStop() {
        	base.OnStop();
            drawView.orao.quit = true;
        }

        protected override void OnDestroy() {
            base.OnDestroy();
			// Waits up to the default 1000 ms for the loops to stop before finishing.
			drawView.waitQuit();
            this.Finish();
        }
    }
}
