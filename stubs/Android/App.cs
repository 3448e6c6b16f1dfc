// Stand-in for Android.App (Mono.Android): activities, dialogs and the activity attribute.
// StandIn.Phone drives the lifecycle in Android's order.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Activity : Context
	{
		internal Activity caller;
		internal int requestCode;
		internal Result resultCode = Result.Canceled;
		internal Intent resultData;
		internal bool finishing;
		internal View contentView;
		internal View focused;
		internal Menu menu;

		public Window Window { get; } = new Window();
		public IWindowManager WindowManager { get; } = new WindowManagerImpl();
		public Android.Media.Stream VolumeControlStream { get; set; }
		public string Title { get; set; }

		protected internal virtual void OnCreate(Bundle savedInstanceState) { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnPause() { }
		protected internal virtual void OnStop() { }
		protected internal virtual void OnDestroy() { }
		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
		public virtual bool OnCreateOptionsMenu(IMenu menu) { return true; }
		public virtual bool OnPrepareOptionsMenu(IMenu menu) { return true; }
		public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }
		public virtual void OnOptionsMenuClosed(IMenu menu) { }

		public bool RequestWindowFeature(WindowFeatures featureId) { return true; }

		public void SetContentView(View view) { contentView = view; }

		public void StartActivityForResult(Intent intent, int requestCode)
		{
			StandIn.Phone.Start(this, intent, requestCode);
		}

		public void SetResult(Result resultCode, Intent data)
		{
			this.resultCode = resultCode;
			resultData = data;
		}

		public void Finish() { StandIn.Phone.Finish(this); }

		/// <summary>What the phone prints once the activity shows.</summary>
		internal virtual void Describe() { }
	}

	public class ListActivity : Activity
	{
		public IListAdapter ListAdapter { get; set; }

		protected internal virtual void OnListItemClick(ListView l, View v, int position, long id) { }

		internal override void Describe()
		{
			StandIn.Phone.Print("list: " + Title);
			for (int i = 0; ListAdapter != null && i < ListAdapter.Count; i++)
				StandIn.Phone.Print("  " + i + ": " + ListAdapter.GetItem(i));
		}
	}

	public class AlertDialog
	{
		public class Builder
		{
			string title = "", message = "";
			View view;

			public Builder(Context context) { }
			public Builder SetTitle(string title) { this.title = title; return this; }
			public Builder SetIcon(int iconId) { return this; }
			public Builder SetMessage(string message) { this.message = message; return this; }
			public Builder SetView(View view) { this.view = view; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return this; }

			public AlertDialog Show()
			{
				var lines = new List<string> { "dialog: " + title };
				if (message != "") lines.Add("  " + message);
				if (view is TextView tv && !string.IsNullOrEmpty(tv.ToString()))
					foreach (string line in tv.ToString().Split('\n'))
						lines.Add("  " + line);
				StandIn.Phone.Print(string.Join(System.Environment.NewLine, lines));
				return new AlertDialog();
			}
		}
	}
}
