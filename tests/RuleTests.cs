/*
 * Unit tests for the emulator's rules: memory-mapped keyboard rows, tape pulses, beeper samples,
 * bounded byte loads, key release by read count, setting parsers, on-screen buttons and key
 * mapping. Most tests build a bare C6502, set its public fields directly and read results back
 * through GetLocation, Run or AddWave. The key-release test and the key-mapping test drive the
 * whole machine, through COrao.Run on its own thread and through the App harness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Views;
using Xunit;

namespace OraoX.Tests
{
	/// <summary>The rules that the jobs rest on, part by part.</summary>
	public class RuleTests
	{
		/// <summary>
		/// In-memory ISharedPreferences backed by Values; each getter casts the stored object, so a
		/// value of the wrong type throws InvalidCastException instead of returning the default.
		/// </summary>
		class Prefs : ISharedPreferences
		{
			public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
			public string GetString(string key, string defValue) { return Values.TryGetValue(key, out object v) ? (string)v : defValue; }
			public bool GetBoolean(string key, bool defValue) { return Values.TryGetValue(key, out object v) ? (bool)v : defValue; }
			public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) { }
		}

		/// <summary>A processor at 0x0200 running the given program.</summary>
		static C6502 Program(params byte[] code)
		{
			var cpu = new C6502();
			// Copies the whole program from offset 0; the length is cast to ushort, so programs
			// must stay under 64 KiB.
			cpu.LoadBytes(code, 0, 0x200, (ushort)code.Length);
			cpu.PC = 0x200;
			return cpu;
		}

		[Fact]
		public void KeyboardRowsReadPressedKeysActiveLowAndCountReads()
		{
			var cpu = new C6502();
			// With no keys down, a row reads 0xF0; pressing A and Y clears two of those bits (0xF0
			// to 0x50), so a pressed key reads as 0.
			Assert.Equal(0xF0, cpu.GetLocation((ushort)0x877E));
			cpu.KeyPressed['A'] = cpu.KeyPressed['Y'] = true;
			Assert.Equal(0x50, cpu.GetLocation((ushort)0x877E));
			cpu.KeyPressed[29] = true;
			Assert.Equal(0xD0, cpu.GetLocation((ushort)0x87FD));
			// Each of the three row reads above counts once.
			Assert.Equal(3, cpu.kbdReads);
			cpu.M[0x87F8] = 0x12;
			// 0x87F8 returns plain memory and leaves the read count at 3, so not every address in
			// this area is a keyboard row.
			Assert.Equal(0x12, cpu.GetLocation((ushort)0x87F8));
			Assert.Equal(3, cpu.kbdReads);
		}

		[Fact]
		public void TapeBitsBecomePulsesOfTheirLength()
		{
			var cpu = new C6502();
			// Reads as 0 until a tape is loaded.
			Assert.Equal(0, cpu.GetLocation((ushort)0x87FF));
			var tape = new byte[321];
			tape[320] = 0x01;
			cpu.LoadTape(tape);
			var reads = new List<byte>();
			// Reads as many samples as the expected pulses add up to: 1 + 48 low, 48 high, 1 + 23
			// low, 23 high.
			for (int i = 0; i < 1 + 48 + 48 + 1 + 23 + 23; i++) reads.Add(cpu.GetLocation((ushort)0x87FF));
			Assert.Equal(1 + 48, reads.TakeWhile(b => b == 0).Count());
			Assert.Equal(48, reads.Skip(49).TakeWhile(b => b == 0xFF).Count());
			Assert.Equal(1 + 23, reads.Skip(97).TakeWhile(b => b == 0).Count());
			Assert.Equal(23, reads.Skip(121).Count(b => b == 0xFF));
			Assert.True(cpu.readingTape);
		}

		[Fact]
		public void BeeperWritesAddSamplesOfTheLevelBeforeTheToggle()
		{
			// STA $8800, four NOPs (8 cycles), STA $8800, then JMP to itself
			var cpu = Program(0x8D, 0x00, 0x88, 0xEA, 0xEA, 0xEA, 0xEA, 0x8D, 0x00, 0x88, 0x4C, 0x0A, 0x02);
			cpu.Run(20);
			// Two STA writes give two samples, and each holds the level from before its toggle (0,
			// then 127); after two toggles the beeper is off again.
			Assert.Equal(2, cpu.WavePtr);
			Assert.Equal(new byte[] { 0, 127 }, cpu.WaveBuf.Take(2).ToArray());
			Assert.False(cpu.Beeper);
			cpu.lastWaveAdd = 0;
			// AddWave after this longer run brings the buffer to 8 samples.
			cpu.Run(20 + 450);
			cpu.AddWave();
			Assert.Equal(2 + 6, cpu.WavePtr);
			// COrao.PlayWave starts the next buffer at the clock, then the next Run starts its clock at zero.
			cpu.lastWaveAdd = cpu.Clock;
			cpu.WavePtr = 0;
			cpu.PC = 0x200;
			cpu.Run(1);
			Assert.Equal(1, cpu.WavePtr);
			cpu.WavePtr = cpu.WaveBuf.Length - 2;
			cpu.AddWave();
			// Starting two short of the end, AddWave stops at Length - 1 rather than filling the
			// last slot.
			Assert.Equal(cpu.WaveBuf.Length - 1, cpu.WavePtr);
			cpu.SoundEnabled = false;
			cpu.WavePtr = 0;
			cpu.AddWave();
			// With sound disabled, AddWave adds nothing.
			Assert.Equal(0, cpu.WavePtr);
		}

		[Fact]
		public void LoadBytesRefusesCopiesPast64K()
		{
			var cpu = new C6502();
			// 16 bytes at 0xFFF8 would end past 0xFFFF, so the copy is refused and memory keeps
			// its value of 0xFF.
			Assert.False(cpu.LoadBytes(new byte[16], 0, 0xFFF8, 16));
			Assert.Equal(0xFF, cpu.M[0xFFF8]);
			// Offset 8 with length 8 ends exactly at 0xFFFF and is accepted.
			Assert.True(cpu.LoadBytes(Enumerable.Repeat((byte)7, 16).ToArray(), 8, 0xFFF8, 8));
			Assert.Equal(7, cpu.M[0xFFFF]);
		}

		[Fact]
		public void StampedKeysAreReleasedAfterTwentyReadsButTouchedKeysStay()
		{
			var orao = new COrao();
			foreach (string rom in new[] { "BAS13.ROM", "CRT13.ROM" })
				orao.Processor.LoadBytes(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", rom)), 0, (ushort)(rom[0] == 'B' ? 0xC000 : 0xE000), 8192);
			orao.Processor.Reset();
			// A has a read stamp equal to the current count, so it is released once enough further
			// reads occur; Y has no stamp.
			orao.Processor.kbdReads = 100;
			orao.Processor.kbdReadStamps['A'] = 100;
			orao.Processor.KeyPressed['A'] = orao.Processor.KeyPressed['Y'] = true;
			var run = new Thread(orao.Run);
			run.Start();
			// Blocks until the running machine releases A; quit and Join then stop the thread
			// before the asserts run.
			App.Wait(() => !orao.Processor.KeyPressed['A']);
			orao.quit = true;
			run.Join();
			Assert.True(orao.Processor.KeyPressed['Y']);
			Assert.Equal(0, orao.Processor.kbdReadStamps['A']);
		}

		[Fact]
		public void SettingParsersFallBackAndBound()
		{
			var prefs = new Prefs();
			Assert.True(myUtils.str2hex("0x1F", out ulong v));
			Assert.Equal(0x1FUL, v);
			Assert.False(myUtils.str2hex("", out v));
			prefs.Values["c"] = "green";
			Assert.Equal(0xFF00FF00UL, myUtils.prefsHex("c", "FF00FF00", prefs));
			// The unparsable fallback "zz" yields 0.
			Assert.Equal(0UL, myUtils.prefsHex("c", "zz", prefs));
			prefs.Values["f"] = "fast";
			Assert.Equal(50f, myUtils.prefsFloat("f", 50f, prefs));
			prefs.Values["f"] = "500";
			// Values outside [1, 100] are clamped: 500 becomes 100 and 0.5 becomes 1.
			Assert.Equal(100f, myUtils.prefsFloat("f", 50f, prefs, 1, 100));
			prefs.Values["f"] = "0.5";
			Assert.Equal(1f, myUtils.prefsFloat("f", 50f, prefs, 1, 100));
			prefs.Values["f"] = "3.9";
			// "3.9" is truncated to 3.
			Assert.Equal(3, myUtils.prefsInt("f", 5, prefs));
			Assert.Equal(5, myUtils.prefsInt("missing", 5, prefs));
		}

		[Fact]
		public void ScreenButtonsLayOutFromSettingsAndPressByTouch()
		{
			var keys = new bool[256];
			var buttons = new ScrButtons(keys);
			var prefs = new Prefs();
			prefs.Values["btn_V1"] = prefs.Values["btn_H1"] = true;
			prefs.Values["btn_V1_Key"] = "Y";
			prefs.Values["btn_V1_Label"] = "Y";
			prefs.Values["btn_H1_Key"] = "21";
			prefs.Values["btn_H1_Label"] = "<";
			buttons.readPreferences(prefs);
			buttons.resetButtonSize(800, 480);
			// On an 800×480 screen, bts[0] spans x 0–144 and y 420–480.
			Assert.Equal((0f, 144f, 420f, 480f), (buttons.bts[0].drawArea.Left, buttons.bts[0].drawArea.Right, buttons.bts[0].drawArea.Top, buttons.bts[0].drawArea.Bottom));
			// 480 - 0.17 × 480 = 398.4, so bts[5] spans y 338.4–398.4.
			Assert.Equal(480 - 0.17f * 480, buttons.bts[5].drawArea.Bottom, 3);
			Assert.Equal(60f, buttons.bts[5].drawArea.Bottom - buttons.bts[5].drawArea.Top, 3);
			Assert.False(buttons.bts[1].enabled);

			// (72, 440) lies inside bts[0], which presses key 21 from its "21" setting.
			buttons.processTouch(new MotionEvent(MotionEventActions.Down, 72, 440));
			Assert.True(keys[21] && buttons.bts[0].pressed);
			buttons.processTouch(new MotionEvent(MotionEventActions.Up, 72, 440));
			Assert.False(keys[21]);
			buttons.processTouch(new MotionEvent(MotionEventActions.Down, 150, 368));
			Assert.True(keys['Y']);
			buttons.processTouch(new MotionEvent(MotionEventActions.Down, 600, 100));
			// A touch away from every button leaves exactly one key down.
			Assert.Equal(1, keys.Count(k => k));

			prefs.Values["Enable_buttons"] = false;
			buttons.readPreferences(prefs);
			// Turning Enable_buttons off disables and releases every button.
			Assert.DoesNotContain(buttons.bts, b => b.enabled || b.pressed);
		}

		[Fact]
		public void KeysMapToOraoCodes()
		{
			using (var app = new App("menu Pause")) {
				App.Wait(() => !app.View.orao.isRunning);
				// Each row lists a key name, the Orao code it should press and whether shift (17)
				// and ctrl (29) are held with it.
				var expected = new (string key, int code, bool shift, bool ctrl)[] {
					("Apostrophe", '7', true, false), ("shift-Apostrophe", '2', true, false), ("Semicolon", '=', false, false),
					("shift-Semicolon", '`', false, false), ("Slash", 8, false, false), ("alt-Slash", '/', false, false),
					("Del", 'H', false, true), ("ctrl-B", 'B', false, true), ("Enter", 28, false, false),
					("Space", 32, false, false), ("DpadLeft", 21, false, false), ("shift-Num9", '8', true, false) };
				foreach (var e in expected) {
					Array.Clear(app.Cpu.KeyPressed);
					app.Run("key " + e.key);
					Assert.True(app.Cpu.KeyPressed[e.code], e.key);
					Assert.Equal((e.shift, e.ctrl), (app.Cpu.KeyPressed[17], app.Cpu.KeyPressed[29]));
					// A key holds one code plus any modifiers; for Del that is 3 - 1 - 0 = 2.
					Assert.Equal(3 - (e.shift ? 0 : 1) - (e.ctrl ? 0 : 1), app.Cpu.KeyPressed.Count(k => k));
				}
				app.View.OriginalKeys = true;
				Array.Clear(app.Cpu.KeyPressed);
				app.Run("key Del");
				// With OriginalKeys on, Del maps to code 8 without ctrl.
				Assert.True(app.Cpu.KeyPressed[8] && !app.Cpu.KeyPressed[29]);
			}
		}
	}
}
