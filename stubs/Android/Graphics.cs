// Stand-in for Android.Graphics and .Graphics.Drawables (Mono.Android): Canvas, Paint and Bitmap
// hand their drawing on to SkiaSharp.
using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Android.Graphics
{
	public enum Format { Rgba8888 = 1 }

	public struct Color
	{
		readonly int argb;

		public Color(int argb) { this.argb = argb; }

		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Green => new Color(unchecked((int)0xFF00FF00));
		public static Color Red => new Color(unchecked((int)0xFFFF0000));

		public int ToArgb() { return argb; }
		internal SKColor ToSK() { return new SKColor((uint)argb); }
	}

	public class Rect { }

	public class RectF
	{
		public float Left, Top, Right, Bottom;

		public RectF() { }
		public RectF(float left, float top, float right, float bottom)
		{
			Left = left; Top = top; Right = right; Bottom = bottom;
		}

		public void Set(RectF src)
		{
			Left = src.Left; Top = src.Top; Right = src.Right; Bottom = src.Bottom;
		}

		internal SKRect ToSK() { return new SKRect(Left, Top, Right, Bottom); }
	}

	public class PointF
	{
		public float X, Y;
	}

	public class Paint
	{
		public Paint() { }
		public Paint(Paint src)
		{
			Color = src.Color; AntiAlias = src.AntiAlias; FilterBitmap = src.FilterBitmap;
			Dither = src.Dither; TextSize = src.TextSize;
		}

		public Color Color { get; set; } = Color.Black;
		public bool AntiAlias { get; set; }
		public bool FilterBitmap { get; set; }
		public bool Dither { get; set; }
		public float TextSize { get; set; } = 12;

		/// <summary>The colour's alpha, as Android keeps it.</summary>
		public int Alpha {
			get { return (int)((uint)Color.ToArgb() >> 24); }
			set { Color = new Color((Color.ToArgb() & 0xFFFFFF) | (value << 24)); }
		}

		internal SKPaint ToSK() { return new SKPaint { Color = Color.ToSK(), IsAntialias = AntiAlias }; }
	}

	public class Bitmap
	{
		internal readonly SKBitmap sk;

		Bitmap(SKBitmap sk) { this.sk = sk; }

		public class Config
		{
			public static readonly Config Argb8888 = new Config();
		}

		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			return new Bitmap(new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul)));
		}

		/// <summary>Copies ARGB ints, row by row, into the rectangle at x, y.</summary>
		public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			IntPtr p = sk.GetPixels();
			for (int row = 0; row < height; row++)
				Marshal.Copy(pixels, offset + row * stride, p + ((y + row) * sk.Width + x) * 4, width);
		}
	}

	public class Canvas
	{
		readonly SKCanvas sk;

		internal Canvas(SKCanvas sk) { this.sk = sk; }

		public void DrawColor(Color color) { sk.Clear(color.ToSK()); }

		public void DrawRect(RectF rect, Paint paint)
		{
			using (var p = paint.ToSK()) sk.DrawRect(rect.ToSK(), p);
		}

		public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
		{
			var sampling = new SKSamplingOptions(paint.FilterBitmap ? SKFilterMode.Linear : SKFilterMode.Nearest);
			using (var image = SKImage.FromBitmap(bitmap.sk))
			using (var p = paint.ToSK())
				sk.DrawImage(image, dst.ToSK(), sampling, p);
		}

		public void DrawText(string text, float x, float y, Paint paint)
		{
			using (var font = new SKFont(SKTypeface.Default, paint.TextSize))
			using (var p = paint.ToSK())
				sk.DrawText(text, x, y, font, p);
		}
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable { }
}
