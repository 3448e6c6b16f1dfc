/*
 * Drives the app through the host's own Start and Execute, collects what the phone prints, and
 * reads the emulated screen back as text by sampling a screenshot and matching each 8×8 cell
 * against the ROM's glyphs. The phone is static, so tests run one at a time, and Row and Wait poll
 * because the emulator runs on its own threads.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using OraoX;
using SkiaSharp;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OraoX.Tests
{
	/// <summary>The app started as the host starts it, driven by host commands, with its screen read back as text.</summary>
	public sealed class App : IDisposable
	{
		/// <summary>
		/// Text takes the first 48 bytes as the character of each glyph and the 8 bytes per glyph
		/// after them as its rows, lowest bit leftmost.
		/// </summary>
		static readonly byte[] rom = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "BAS13.ROM"));
		readonly StringWriter buffer = new StringWriter();
		readonly TextWriter output;
		public readonly string DataDir = Directory.CreateTempSubdirectory("oraox").FullName;

		public App(params string[] commands)
		{
			output = TextWriter.Synchronized(buffer);
			Host.Commands.Start(DataDir, output);
			// Commands go out only after the banner shows, so no key reaches the ROM while it is
			// still starting.
			Row(0, "STAND-IN ROM 13");
			Run(commands);
		}

		public void Run(params string[] commands)
		{
			foreach (string command in commands) Host.Commands.Execute(command, output);
		}

		public string Output {
			// Locking the synchronized writer makes this read wait for a write in progress on
			// another thread.
			get { lock (output) return buffer.ToString(); }
		}

		public Activity1 Activity => (Activity1)((IList)typeof(Phone).GetField("stack", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[0];
		public myView View => (myView)typeof(Activity1).GetField("drawView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Activity);
		public C6502 Cpu => View.orao.Processor;

		/// <summary>Text row r (0-31) of the Orao screen; inverted letters read as lower case, unknown cells as ?.</summary>
		public string Text(int r)
		{
			using (SKBitmap shot = Phone.Screen()) {
				bool portrait = Phone.Height > Phone.Width;
				// Portrait puts a width-sized square at the top, while landscape skips 128 pixels
				// at the left and 12 at the bottom. In 800×480, column 0, bit 0 is sampled at x =
				// 128 + 0.5·672/256 ≈ 129.
				float left = portrait ? 0 : 128, w = Phone.Width - left, h = portrait ? Phone.Width : Phone.Height - 12;
				var text = new char[32];
				for (int col = 0; col < 32; col++) {
					var cell = new byte[8];
					for (int line = 0; line < 8; line++)
						for (int bit = 0; bit < 8; bit++) {
							SKColor c = shot.GetPixel((int)(left + (col * 8 + bit + 0.5f) * w / 256), (int)((r * 8 + line + 0.5f) * h / 256));
							if (c.Red + c.Green + c.Blue > 150) cell[line] |= (byte)(1 << bit);
						}
					text[col] = '?';
					for (int g = 0; g < 48; g++) {
						bool same = true, inverse = true;
						for (int line = 0; line < 8; line++) {
							same &= cell[line] == rom[48 + g * 8 + line];
							inverse &= cell[line] == (byte)~rom[48 + g * 8 + line];
						}
						if (same) text[col] = (char)rom[g];
						else if (inverse) text[col] = char.ToLower((char)rom[g]);
					}
				}
				return new string(text).TrimEnd();
			}
		}

		/// <summary>Waits up to five seconds for row r to read as expected.</summary>
		public void Row(int r, string expected)
		{
			for (int i = 0; i < 100 && Text(r) != expected; i++) Thread.Sleep(50);
			// Asserting once more after the loop puts the row's actual text in the failure
			// message.
			Assert.Equal(expected, Text(r));
		}

		public static void Wait(Func<bool> done)
		{
			for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
			Assert.True(done());
		}

		public void Dispose()
		{
			// Quit is skipped when a test has already ended the app.
			if (Phone.Running) Host.Commands.Execute("quit", output);
			Directory.Delete(DataDir, true);
		}
	}
}
