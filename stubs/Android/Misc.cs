// Stand-in for the smaller parts of Mono.Android that src/ names: Android.OS, .Net, .Text,
// .Text.Method, .Text.Util, .Util, .Runtime, Android.Resource, Java.IO and Java.Lang.
using System.Net;
using System.Text.RegularExpressions;

namespace Android.OS
{
	public class Bundle { }

	public interface IBinder { }

	internal class Binder : IBinder { }

	public static class Environment
	{
		public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(System.IO.Path.Combine(StandIn.Phone.DataDir, "sdcard"));
	}
}

namespace Android.Net
{
	public class Uri
	{
		internal Uri(string encodedPath) { Path = System.Uri.UnescapeDataString(encodedPath); }

		public string Path { get; }
	}
}

namespace Android.Text
{
	public interface ISpanned : Java.Lang.ICharSequence { }

	public static class Html
	{
		/// <summary>The text that a TextView shows for the HTML: tags dropped, br as a line break.</summary>
		public static ISpanned FromHtml(string source)
		{
			// Only br becomes a line break here and every other tag is dropped, leaving plain text
			// with no spans. Android's FromHtml also breaks lines at p and keeps styles and links
			// as spans.
			string text = Regex.Replace(source, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
			return new Java.Lang.String(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")));
		}
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod { }

	public class LinkMovementMethod : IMovementMethod
	{
		public static IMovementMethod Instance { get; } = new LinkMovementMethod();
	}
}

namespace Android.Text.Util
{
	public static class Linkify { }
}

namespace Android.Util
{
	public static class Log { }
}

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		public static void UpdateIdValues() { }
	}
}

namespace Android
{
	/// <summary>Android's own resource ids.</summary>
	public sealed class Resource
	{
		public sealed class Drawable
		{
			public const int IcDialogInfo = 17301659;
		}

		public sealed class Layout
		{
			public const int SimpleListItem1 = 17367043;
		}
	}
}

namespace Java.IO
{
	public class File
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

		public string AbsolutePath { get; }
	}
}

namespace Java.Lang
{
	public interface ICharSequence { }

	public class String : Android.Text.ISpanned
	{
		readonly string value;

		public String(string value) { this.value = value; }

		public override string ToString() { return value; }
	}
}
