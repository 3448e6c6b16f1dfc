// Stand-in for Android.Preferences (Mono.Android): the default shared preferences, their defaults
// and the settings screen, all read from the app's XML preference resource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context)
		{
			return StandIn.Phone.Preferences;
		}

		/// <summary>With readAgain false only keys never set get their default; with true every key does.</summary>
		public static void SetDefaultValues(Context context, int resId, bool readAgain)
		{
			var prefs = StandIn.Phone.Preferences;
			foreach (var p in PreferenceScreen.Load(context, resId))
				if (readAgain || !prefs.Contains(p.Key))
					prefs.Set(p.Key, p.Default);
		}
	}

	/// <summary>One preference of an XML screen: key, title, type and default.</summary>
	internal class PreferenceScreen
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

		internal string Key, Title;
		internal bool IsCheckBox;
		internal object Default;

		/// <summary>Finds the resource's name in the app's Resource.Xml class and reads Resources/xml/NAME.xml.</summary>
		internal static List<PreferenceScreen> Load(Context context, int resId)
		{
			Type xml = context.GetType().Assembly.GetTypes().First(t => t.Name == "Xml" && t.DeclaringType?.Name == "Resource");
			string name = xml.GetFields(BindingFlags.Public | BindingFlags.Static).First(f => (int)f.GetValue(null) == resId).Name;
			var doc = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "xml", name + ".xml"));
			return doc.Descendants().Where(e => e.Attribute(android + "key") != null).Select(e => {
				bool check = e.Name.LocalName == "CheckBoxPreference";
				string def = (string)e.Attribute(android + "defaultValue") ?? "";
				return new PreferenceScreen {
					Key = (string)e.Attribute(android + "key"),
					Title = (string)e.Attribute(android + "title") ?? "",
					IsCheckBox = check,
					Default = check ? (object)(def == "true") : def
				};
			}).ToList();
		}
	}

	public class PreferenceActivity : ListActivity
	{
		List<PreferenceScreen> screen = new List<PreferenceScreen>();

		public void AddPreferencesFromResource(int preferencesResId)
		{
			screen.AddRange(PreferenceScreen.Load(this, preferencesResId));
		}

		internal override void Describe()
		{
			StandIn.Phone.Print("settings:");
			foreach (var p in screen) {
				string value = p.IsCheckBox
					? StandIn.Phone.Preferences.GetBoolean(p.Key, false).ToString().ToLower()
					: "\"" + StandIn.Phone.Preferences.GetString(p.Key, "") + "\"";
				StandIn.Phone.Print("  " + p.Key + " (" + p.Title + "): " + value);
			}
		}

		/// <summary>Changes a setting as the screen's check box or text field does.</summary>
		internal void Set(string key, string value)
		{
			var p = screen.FirstOrDefault(s => s.Key == key);
			if (p == null) throw new ArgumentException("no setting " + key + " on this screen");
			if (p.IsCheckBox && value != "true" && value != "false") throw new ArgumentException(key + " takes true or false");
			StandIn.Phone.Preferences.Set(key, p.IsCheckBox ? (object)(value == "true") : value);
			StandIn.Phone.Print("set " + key + " = " + value);
		}
	}
}
