// Stand-in for the Android host: it plays the phone. It starts the app's MainLauncher activity,
// then reads one command a line from standard input (README lists them) until quit or the end.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Views;
using StandIn;

namespace Host
{
	public static class Commands
	{
		/// <summary>Starts the app with its data in dataDir; the phone prints to output.</summary>
		public static void Start(string dataDir, TextWriter output)
		{
			Phone.Reset(dataDir, output);
			Phone.Launch(Assembly.Load("OraoX"));
			// A phone takes a moment to show a started app; the Orao's ROM clears the screen in that time.
			Thread.Sleep(500);
		}

		/// <summary>Runs one command line; false once the app has ended.</summary>
		public static bool Execute(string line, TextWriter output)
		{
			string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0) return true;
			string rest = line.Trim().Substring(w[0].Length).Trim();
			try {
				switch (w[0]) {
					case "size": Phone.Resize(int.Parse(w[1]), int.Parse(w[2])); break;
					case "key":
						foreach (string name in w.Skip(1)) Key(name);
						break;
					case "touch":
						var action = w[1] == "down" ? MotionEventActions.Down : w[1] == "up" ? MotionEventActions.Up
							: throw new ArgumentException("touch down or touch up");
						Phone.Touch(action, float.Parse(w[2]), float.Parse(w[3]));
						break;
					case "menu":
						if (rest == "") output.WriteLine("menu: " + string.Join(" | ", Phone.Menu()));
						else Phone.ChooseMenu(rest);
						break;
					case "pick": Phone.Pick(rest); break;
					case "set": Phone.Set(w[1], rest.Substring(w[1].Length).Trim()); break;
					case "back": Phone.Back(); break;
					case "wait": Thread.Sleep(int.Parse(w[1])); break;
					case "shot": Phone.SaveShot(rest); break;
					case "wav": Phone.SaveWav(rest); break;
					case "quit": Phone.Quit(); break;
					default: throw new ArgumentException("unknown command " + w[0]);
				}
			} catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException) {
				output.WriteLine("error: " + e.Message);
			}
			return Phone.Running;
		}

		/// <summary>A Keycode name with any shift-, alt- and ctrl- prefixes.</summary>
		static void Key(string name)
		{
			var meta = MetaKeyStates.None;
			for (int dash; (dash = name.IndexOf('-')) > 0; name = name.Substring(dash + 1)) {
				string prefix = name.Substring(0, dash).ToLower();
				if (prefix == "shift") meta |= MetaKeyStates.ShiftOn | MetaKeyStates.ShiftLeftOn;
				else if (prefix == "alt") meta |= MetaKeyStates.AltOn | MetaKeyStates.AltLeftOn;
				else if (prefix == "ctrl") meta |= MetaKeyStates.CtrlOn | MetaKeyStates.CtrlLeftOn;
				else break;
			}
			if (!Enum.TryParse(name, out Keycode code) || int.TryParse(name, out _))
				throw new ArgumentException("unknown key " + name);
			Phone.Key(code, meta);
		}
	}

	public static class Program
	{
		public static void Main()
		{
			string data = Environment.GetEnvironmentVariable("ORAOX_DATA");
			if (string.IsNullOrEmpty(data))
				data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OraoX");
			Commands.Start(data, Console.Out);
			string line;
			while ((line = Console.ReadLine()) != null)
				if (!Commands.Execute(line, Console.Out)) return;
			Phone.Quit();
		}
	}
}
