/*
 * Each test starts a fresh App and sends the same command lines a user types into the host. It
 * checks the result through the screen text, screenshot pixels, printed output, saved files or
 * emulator fields. Results that depend on timing are waited for with Row or Wait rather than read
 * once.
 */
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;
using StandIn;
using Xunit;

namespace OraoX.Tests
{
	/// <summary>One test a job, each run as a user runs it in the host.</summary>
	public class JobTests
	{
		[Fact]
		public void StartShowsTheRomBannerWithTheKeyboardInPortrait()
		{
			using (var app = new App()) {
				Assert.StartsWith("activity started: Activity1", app.Output);
				Assert.True(Phone.KeyboardShown);
				Assert.Equal("", app.Text(1));
			}
		}

		[Fact]
		public void TypingShowsLettersDigitsPunctuationShiftEnterDelAndArrows()
		{
			// Shift gives an inverted C, read as c. Enter moves to row 2, and Del removes D, so
			// row 2 ends as E1, with the cursor at column 3. DpadUp then DpadRight put F at column
			// 4 of row 1, one blank after c.
			using (var app = new App("key A B shift-C Enter D Del E Num1 Comma DpadUp DpadRight F")) {
				app.Row(1, "ABc F");
				app.Row(2, "E1,");
			}
		}

		[Fact]
		public void LandscapeButtonPressesItsKey()
		{
			// In 800×480 the point (72, 286) lies in the 128-pixel strip left of the Orao screen.
			// Held for 150 ms, it types Y.
			using (var app = new App("size 800 480", "touch down 72 286", "wait 150", "touch up 72 286")) {
				app.Row(1, "Y");
				Assert.False(Phone.KeyboardShown);
				App.Wait(() => {
					using (SKBitmap shot = Phone.Screen())
						return shot.GetPixel(72, 300) == new SKColor(0, 128, 0);
				});
			}
		}

		[Fact]
		public void KeyClickIsPlayedAndSaved()
		{
			using (var app = new App("key A", "wait 100")) {
				string wav = Path.Combine(app.DataDir, "click.wav");
				app.Run("wav " + wav);
				// The first 44 bytes are skipped as the WAV header; the click must reach both
				// sample values 0 and 127.
				byte[] samples = File.ReadAllBytes(wav).Skip(44).ToArray();
				Assert.Contains((byte)0, samples);
				Assert.Contains((byte)127, samples);
			}
		}

		[Fact]
		public void QuickLoadRestoresTheQuickSave()
		{
			using (var app = new App("menu Quick Load")) {
				Assert.Contains("dialog: Quick Load Error", app.Output);
				app.Run("key A", "menu Quick Save", "key B");
				app.Row(1, "AB");
				// The quick save must be exactly 32800 bytes; the next test relies on a file one
				// byte shorter being refused.
				Assert.Equal(32800, new FileInfo(Path.Combine(app.DataDir, "files", "RAMsnapshot.dmp")).Length);
				app.Run("menu Quick Load");
				app.Row(1, "A");
			}
		}

		[Fact]
		public void LoadFileRestoresASnapshotAndRefusesShortOrMissingFiles()
		{
			using (var app = new App("key A", "menu Quick Save", "key B")) {
				// A name with spaces and parentheses checks that pick takes the whole rest of the
				// line as the path.
				string dmp = Path.Combine(app.DataDir, "saved game (1).dmp"), small = Path.Combine(app.DataDir, "small.dmp");
				File.Copy(Path.Combine(app.DataDir, "files", "RAMsnapshot.dmp"), dmp);
				File.WriteAllBytes(small, new byte[32799]);
				app.Run("menu Load File", "pick " + small, "key C");
				app.Row(1, "ABC");
				app.Run("menu Load File", "pick " + dmp);
				app.Row(1, "A");
				app.Run("menu Load File", "pick " + Path.Combine(app.DataDir, "missing.dmp"));
				// A missing file must leave something bright on pixel row 500, found as any red
				// channel over 150 in the first 480 columns.
				App.Wait(() => {
					using (SKBitmap shot = Phone.Screen())
						return Enumerable.Range(0, 480).Any(x => shot.GetPixel(x, 500).Red > 150);
				});
			}
		}

		/// <summary>At maximum speed a second emulator loop on the same processor soon wrecks the program it runs.</summary>
		[Fact]
		public void PicksLeaveOneEmulatorLoop()
		{
			using (var app = new App("menu Config", "set CPU_speed 0", "back", "menu Start Game", "wait 300", "pick 3", "wait 1000")) {
				// More than 10000 keyboard reads in 300 ms shows the game still spinning at
				// maximum speed. The intact title rows show a second loop has not wrecked it.
				long reads = app.Cpu.kbdReads;
				Thread.Sleep(300);
				Assert.True(app.Cpu.kbdReads - reads > 10000);
				Assert.Equal("SPACE INVADERS", app.Text(1));
				Assert.Equal("", app.Text(2));
			}
		}

		[Fact]
		public void TapeLoadsIntoVideoRamAfterAnLLine()
		{
			using (var app = new App()) {
				string tap = Path.Combine(app.DataDir, "t.tap");
				// Byte i is i·7 mod 256, so byte 40 is 24. The file is 320 zero bytes followed by
				// these 300, which must land from 0x6200 onward after L and Enter.
				byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
				File.WriteAllBytes(tap, new byte[320].Concat(data).ToArray());
				app.Run("menu Load File", "pick " + tap);
				Assert.Contains("dialog: Load TAPE", app.Output);
				app.Run("key L Enter");
				App.Wait(() => app.Cpu.M[0x6200 + 299] == data[299]);
				Assert.Equal(data, app.Cpu.M.Skip(0x6200).Take(300).ToArray());
			}
		}

		[Fact]
		public void StartGameLoadsThePickedGame()
		{
			using (var app = new App("menu Start Game")) {
				Assert.Contains("  8: Breakout", app.Output);
				app.Run("pick 2");
				app.Row(1, "JUMPING JACK");
			}
		}

		[Fact]
		public void ResetOraoRestartsRunningAndPaused()
		{
			using (var app = new App("key A", "menu Reset Orao")) {
				app.Row(1, "");
				// Reset while paused must also restart the Orao, or B would not appear.
				app.Run("menu Pause", "menu Reset Orao", "key B");
				app.Row(1, "B");
			}
		}

		[Fact]
		public void PauseStopsTheOraoAndResumeGoesOn()
		{
			using (var app = new App("menu Pause")) {
				App.Wait(() => !app.View.orao.isRunning);
				Assert.Contains("Resume", Phone.Menu());
				// Keys sent while paused must not show until Resume.
				app.Run("key A", "wait 200");
				Assert.Equal("", app.Text(1));
				app.Run("menu Resume");
				app.Row(1, "A");
				Assert.Contains("Pause", Phone.Menu());
			}
		}

		[Fact]
		public void HideAndShowKeyboard()
		{
			using (var app = new App("menu Hide Keyboard")) {
				Assert.False(Phone.KeyboardShown);
				app.Run("menu Show Keyboard");
				Assert.True(Phone.KeyboardShown);
				Assert.EndsWith("keyboard: hidden\nkeyboard: shown\n", app.Output.Replace("\r", ""));
			}
		}

		[Fact]
		public void AboutShowsItsDialog()
		{
			using (var app = new App("menu About")) {
				Assert.Contains("dialog: ORAO (EAGLE) Emulator", app.Output);
				Assert.Contains("Emulator for Android by Marko Petrak", app.Output);
			}
		}

		[Fact]
		public void ConfigChangesApplyOnReturn()
		{
			using (var app = new App("menu Config", "set Foreground_color FFFF0000", "set Old_ROM true", "set CPU_speed 0",
				"set Enable_buttons false", "back", "wait 200", "menu Reset Orao")) {
				// The config list printed the speed as it was before the set.
				Assert.Contains("  CPU_speed (CPU speed in MHz (0 = maximum)): \"1\"", app.Output);
				// Old_ROM switches the banner to ROM 12 after the reset. The red foreground shows
				// within the first 16 pixels of pixel row 4, and with buttons off the landscape
				// button pixel stays black.
				app.Row(0, "STAND-IN ROM 12");
				Assert.True(app.View.isCPUmax());
				using (SKBitmap shot = Phone.Screen())
					Assert.Contains(Enumerable.Range(0, 16), x => shot.GetPixel(x, 4) == SKColors.Red);
				app.Run("size 800 480", "wait 100");
				using (SKBitmap shot = Phone.Screen())
					Assert.Equal(SKColors.Black, shot.GetPixel(72, 300));
			}
		}

		[Fact]
		public void LeavingStopsBothLoopsAndComingBackStartsThem()
		{
			// There is no using block, since the test quits the app itself; Dispose then skips
			// quit because the phone is no longer running.
			var app = new App("menu Config");
			myView view = app.View;
			App.Wait(() => !view.orao.isRunning && !view.inLoop);
			app.Run("back");
			App.Wait(() => view.orao.isRunning && view.inLoop);
			app.Run("quit");
			// This is checked at once after quit, so quit must return only after both loops have
			// stopped.
			Assert.False(view.orao.isRunning || view.inLoop);
			app.Dispose();
		}
	}
}
