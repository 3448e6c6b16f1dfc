// Stand-in for Android.Content, .Content.PM and .Content.Res (Mono.Android): the context with its
// assets, private files and system services, intents and the shared preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
	public enum FileCreationMode { Private = 0 }

	public class DialogClickEventArgs : EventArgs { }

	public class Context
	{
		public const string InputMethodService = "input_method";

		public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

		public Stream OpenFileInput(string name)
		{
			return new FileStream(Path.Combine(StandIn.Phone.FilesDir, name), FileMode.Open, FileAccess.Read);
		}

		public Stream OpenFileOutput(string name, FileCreationMode mode)
		{
			Directory.CreateDirectory(StandIn.Phone.FilesDir);
			return new FileStream(Path.Combine(StandIn.Phone.FilesDir, name), FileMode.Create, FileAccess.Write);
		}

		public object GetSystemService(string name)
		{
			return name == InputMethodService ? StandIn.Phone.InputMethod : null;
		}
	}

	public class Intent
	{
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryOpenable = "android.intent.category.OPENABLE";

		internal Type Component;
		internal string Action;
		readonly Dictionary<string, string> extras = new Dictionary<string, string>();

		public Intent() { }
		public Intent(Context packageContext, Type type) { Component = type; }
		public Intent(string action) { Action = action; }

		public Android.Net.Uri Data { get; set; }

		public Intent SetType(string type) { return this; }
		public Intent AddCategory(string category) { return this; }

		public static Intent CreateChooser(Intent target, string title)
		{
			return new Intent(ActionChooser);
		}

		public Intent PutExtra(string name, string value)
		{
			extras[name] = value;
			return this;
		}

		public string GetStringExtra(string name)
		{
			return extras.TryGetValue(name, out string value) ? value : null;
		}
	}

	public interface ISharedPreferencesOnSharedPreferenceChangeListener
	{
		void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
	}

	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
	}

	/// <summary>The app's default preferences, kept as Android keeps them: one XML map in the data folder.</summary>
	internal class SharedPreferences : ISharedPreferences
	{
		readonly string file;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();

		internal SharedPreferences(string file)
		{
			this.file = file;
			if (File.Exists(file))
				foreach (XElement e in XDocument.Load(file).Root.Elements())
					values[(string)e.Attribute("name")] = e.Name == "boolean" ? (object)(bool)e.Attribute("value") : e.Value;
		}

		public string GetString(string key, string defValue)
		{
			lock (values) return values.TryGetValue(key, out object v) ? (string)v : defValue;
		}

		public bool GetBoolean(string key, bool defValue)
		{
			lock (values) return values.TryGetValue(key, out object v) ? (bool)v : defValue;
		}

		public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
		{
			listeners.Add(listener);
		}

		internal bool Contains(string key)
		{
			lock (values) return values.ContainsKey(key);
		}

		/// <summary>Stores a string or bool and tells the listeners when the value changed.</summary>
		internal void Set(string key, object value)
		{
			lock (values) {
				if (values.TryGetValue(key, out object old) && old.Equals(value)) return;
				values[key] = value;
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				new XDocument(new XElement("map", values.Select(kv => kv.Value is bool b
					? new XElement("boolean", new XAttribute("name", kv.Key), new XAttribute("value", b ? "true" : "false"))
					: new XElement("string", new XAttribute("name", kv.Key), kv.Value)))).Save(file);
			}
			foreach (var listener in listeners.ToArray())
				listener.OnSharedPreferenceChanged(this, key);
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges { Orientation = 128 }
}

namespace Android.Content.Res
{
	public class Configuration
	{
		public int Orientation;
	}

	/// <summary>Reads the app's assets from the Assets folder beside the program.</summary>
	public class AssetManager
	{
		public Stream Open(string fileName)
		{
			return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
		}
	}
}
