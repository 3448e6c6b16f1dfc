// Stand-in for the phone itself: the activity stack and its lifecycle in Android's order, the
// window's size, the soft keyboard, the data folder, the last frame on screen and the sound
// played. stubs/Host drives it one command at a time, as a user would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Preferences;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using SkiaSharp;

namespace StandIn
{
	public static class Phone
	{
		static readonly object printLock = new object(), frameLock = new object(), soundLock = new object();
		static readonly List<Activity> stack = new List<Activity>();
		static TextWriter output = Console.Out;
		static SKBitmap frame;
		static List<byte> sound = new List<byte>();

		public static string DataDir { get; private set; }
		internal static string FilesDir => Path.Combine(DataDir, "files");
		internal static SharedPreferences Preferences { get; private set; }
		internal static InputMethodManager InputMethod { get; private set; }
		internal static int SampleRate = 11025;

		public static int Width { get; private set; } = 480;
		public static int Height { get; private set; } = 800;
		public static bool Running => stack.Count > 0;
		public static bool KeyboardShown => InputMethod.IsShown;

		/// <summary>A phone with nothing running, its data in dataDir and its lines printed to output.</summary>
		public static void Reset(string dataDir, TextWriter output)
		{
			Phone.output = output;
			DataDir = dataDir;
			Preferences = new SharedPreferences(Path.Combine(dataDir, "shared_prefs", "default_preferences.xml"));
			InputMethod = new InputMethodManager();
			stack.Clear();
			Width = 480;
			Height = 800;
			lock (frameLock) frame = null;
			lock (soundLock) sound = new List<byte>();
		}

		internal static void Print(string line)
		{
			lock (printLock) {
				output.WriteLine(line);
				output.Flush();
			}
		}

		static Activity Top => stack.Count > 0 ? stack[stack.Count - 1] : throw new InvalidOperationException("nothing is running");

		/// <summary>Starts the app's activity marked MainLauncher.</summary>
		public static void Launch(Assembly app)
		{
			Type main = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			Start(null, new Intent(null, main), 0);
		}

		internal static void Start(Activity caller, Intent intent, int requestCode)
		{
			Activity next;
			if (intent.Component != null) next = (Activity)Activator.CreateInstance(intent.Component);
			else if (intent.Action == Intent.ActionChooser) next = new FileChooser();
			else throw new InvalidOperationException("No Activity found to handle " + intent.Action);
			next.caller = caller;
			next.requestCode = requestCode;
			caller?.OnPause();
			stack.Add(next);
			Print("activity started: " + next.GetType().Name);
			next.OnCreate(null);
			next.OnResume();
			next.contentView?.Layout(Width, Height);
			next.Describe();
			caller?.OnStop();
		}

		/// <summary>The finished activity's caller gets its result, then resumes.</summary>
		internal static void Finish(Activity a)
		{
			if (a.finishing || !stack.Contains(a)) return;
			a.finishing = true;
			bool wasTop = Top == a;
			if (wasTop) a.OnPause();
			stack.Remove(a);
			Print("activity finished: " + a.GetType().Name);
			if (wasTop && a.caller != null && stack.Contains(a.caller)) {
				a.caller.OnActivityResult(a.requestCode, a.resultCode, a.resultData);
				a.caller.OnResume();
			}
			if (wasTop) a.OnStop();
			a.OnDestroy();
		}

		/// <summary>Ends every activity: the one on top pauses and stops first.</summary>
		public static void Quit()
		{
			for (bool top = true; stack.Count > 0; top = false) {
				Activity a = Top;
				a.finishing = true;
				if (top) {
					a.OnPause();
					a.OnStop();
				}
				stack.Remove(a);
				Print("activity finished: " + a.GetType().Name);
				a.OnDestroy();
			}
		}

		public static void Resize(int w, int h)
		{
			bool turned = (w > h) != (Width > Height);
			Width = w;
			Height = h;
			foreach (Activity a in stack.ToArray()) {
				if (turned) a.OnConfigurationChanged(new Configuration { Orientation = w > h ? 2 : 1 });
				a.contentView?.Layout(w, h);
			}
		}

		/// <summary>Holds the key down, then lets it go, long enough apart for the Orao to read it.</summary>
		public static void Key(Keycode code, MetaKeyStates meta)
		{
			View view = Top.focused;
			var e = new KeyEvent(code, meta);
			view?.OnKeyDown(code, e);
			Thread.Sleep(60);
			view?.OnKeyUp(code, e);
			Thread.Sleep(60);
		}

		public static void Touch(MotionEventActions action, float x, float y)
		{
			Top.contentView?.FindTouched(x, y).OnTouchEvent(new MotionEvent(action, x, y));
		}

		/// <summary>The option menu's titles, as the menu shows them now.</summary>
		public static List<string> Menu()
		{
			Activity a = Top;
			if (a.menu == null) {
				a.menu = new Menu();
				a.OnCreateOptionsMenu(a.menu);
			}
			a.OnPrepareOptionsMenu(a.menu);
			return a.menu.Items.Select(i => i.Title).ToList();
		}

		public static void ChooseMenu(string title)
		{
			Activity a = Top;
			Menu();
			MenuItem item = a.menu.Items.FirstOrDefault(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase))
				?? throw new ArgumentException("no menu item " + title);
			a.OnOptionsItemSelected(item);
			a.OnOptionsMenuClosed(a.menu);
		}

		/// <summary>Item N of the list on top, or FILE in the file chooser.</summary>
		public static void Pick(string what)
		{
			Activity a = Top;
			if (a is FileChooser) {
				string path = Path.GetFullPath(what);
				string encoded = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
				a.SetResult(Result.Ok, new Intent { Data = new Android.Net.Uri(encoded) });
				a.Finish();
			} else if (a is ListActivity list && !(a is PreferenceActivity)) {
				int n = int.Parse(what);
				if (n < 0 || n >= list.ListAdapter.Count) throw new ArgumentException("no item " + n);
				list.OnListItemClick(new ListView(a), null, n, n);
			} else throw new InvalidOperationException("no list or file chooser on top");
		}

		public static void Set(string key, string value)
		{
			var screen = Top as PreferenceActivity ?? throw new InvalidOperationException("no settings screen on top");
			screen.Set(key, value);
		}

		public static void Back() { Top.Finish(); }

		internal static void Post(SKBitmap posted)
		{
			lock (frameLock) {
				frame?.Dispose();
				frame = posted.Copy();
			}
		}

		/// <summary>A copy of the last frame posted, or a black window before the first.</summary>
		public static SKBitmap Screen()
		{
			lock (frameLock) {
				if (frame != null) return frame.Copy();
			}
			var empty = new SKBitmap(Width, Height);
			empty.Erase(SKColors.Black);
			return empty;
		}

		public static void SaveShot(string file)
		{
			using (SKBitmap shot = Screen())
			using (var data = shot.Encode(SKEncodedImageFormat.Png, 100))
			using (var stream = File.Create(file))
				data.SaveTo(stream);
		}

		internal static void Played(byte[] buffer, int count)
		{
			lock (soundLock) sound.AddRange(buffer.Take(count));
		}

		/// <summary>Writes the sound played so far as 8-bit mono PCM.</summary>
		public static void SaveWav(string file)
		{
			byte[] samples;
			lock (soundLock) samples = sound.ToArray();
			using (var w = new BinaryWriter(File.Create(file))) {
				w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length); w.Write("WAVEfmt ".ToCharArray());
				w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(SampleRate); w.Write(SampleRate);
				w.Write((short)1); w.Write((short)8); w.Write("data".ToCharArray()); w.Write(samples.Length);
				w.Write(samples);
			}
		}
	}

	/// <summary>Stands in for the file manager that the chooser intent opens: `pick FILE` answers it.</summary>
	internal class FileChooser : Activity
	{
		internal override void Describe() { Phone.Print("file chooser: pick a file"); }
	}
}
