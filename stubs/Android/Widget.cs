// Stand-in for Android.Widget (Mono.Android): layouts, text views, lists and toasts.
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
	/// <summary>
	/// MakeText here ignores the context and duration, and Show prints one line with newlines
	/// turned to spaces instead of drawing a toast on screen as Android does.
	/// </summary>
	public enum ToastLength { Short = 0, Long = 1 }

	public class Toast
	{
		readonly string text;

		Toast(string text) { this.text = text; }

		public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(text); }

		public void Show() { StandIn.Phone.Print("toast: " + text.Replace("\n", " ")); }
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class TextView : View
	{
		public TextView(Context context) : base(context) { }

		public string Text { get; set; } = "";
		public Java.Lang.ICharSequence TextFormatted {
			get { return new Java.Lang.String(Text); }
			set { Text = value.ToString(); }
		}
		public Android.Text.Method.IMovementMethod MovementMethod { get; set; }

		public override string ToString() { return Text; }
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
	}

	public class ListView : ViewGroup
	{
		public ListView(Context context) : base(context) { }
	}

	public interface IListAdapter
	{
		int Count { get; }
		object GetItem(int position);
	}

	public class ArrayAdapter<T> : IListAdapter
	{
		readonly IList<T> objects;

		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { this.objects = objects; }

		public int Count => objects.Count;
		public object GetItem(int position) { return objects[position]; }
	}
}
