/*
 * Draws the emulated machine on a SurfaceView, feeds it keys, touches and sound, and loads and
 * saves machine state. The constructor creates the COrao, an AudioTrack that the emulator triggers
 * through PlayWave, and the on-screen buttons; readPreferences then loads the ROM images and
 * applies the settings. RunOrao starts two thread-pool work items, the emulator's Run and
 * DrawLoop, which share the quit and pause flags, and waitQuit stops them before state is loaded
 * or saved. Each frame, FillOV turns video memory into the OV pixel array, which onDraw copies
 * into a bitmap scaled onto scrArea.
 */
using System;
using System.Text;
using System.IO ;
using System.Threading ;

using Android.App;
using Android.Media;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Runtime;

namespace OraoX
{
    public class myView : SurfaceView, ISurfaceHolderCallback
    {
        ISurfaceHolder surface_holder;
        int canvWidth = 0;
        int canvHeight = 0;

        /// <summary>
        /// The rectangle the 256x256 emulator bitmap is scaled into; OnSizeChanged sets it, and
        /// onDraw also uses it to place the status text.
        /// </summary>
        RectF scrArea;
        public Bitmap keyPic;
        Bitmap oraoBitmap ;
        public bool inPortrait;

        /// <summary>
        /// One ARGB value per pixel of the 256x256 screen, in rows, refilled by FillOV and copied
        /// into oraoBitmap by onDraw.
        /// </summary>
        public int[] OV = new int[65536];
        public Paint paint = new Paint();
        public Color BackColor = Color.Black;

        public COrao orao;
        Activity activity;
        /// <summary>
        /// Start time and frame count of the current pacing period in DrawLoop; resetTimers and a
        /// drift of more than one second restart both.
        /// </summary>
        long dspT0;
        ulong dspCounter;
        /// <summary>
        /// Target frames per second from preferences; at zero or below, pacing is off and DrawLoop
        /// draws as fast as it can.
        /// </summary>
        public float dspHz;
        /// <summary>
        /// Measured frame rate over the current pacing period, shown when showMHz is on.
        /// </summary>
        public float realDspHz;

        public ScrButtons scrButtons;
        bool showButtons = false;

        public bool showMHz = false;
        /// <summary>
        /// Pixel color for lit video bits, parsed from a hex ARGB preference.
        /// </summary>
        public ulong ScreenColor;
        /// <summary>
        /// Non-null only when the background color is limited to the emulator area. DrawLoop then
        /// clears to black and fills scrArea with this paint.
        /// </summary>
        public Paint BackOnlyOrao;
        public bool useOldROM = false;
        public bool OriginalKeys = false;
        /// <summary>
        /// False until the first readPreferences, so the ROMs are loaded on that call even if the
        /// ROM choice has not changed.
        /// </summary>
        bool firstPrefsDone = false;
        
        AudioTrack audioTrack = null;

        string errorText = "";

        public myView(Context context) : base(context) {
            activity = (Activity)context;
            surface_holder = this.Holder;
            surface_holder.AddCallback(this);
            this.Focusable = true;
            this.FocusableInTouchMode = true;

            paint.Color = Color.White;
            paint.AntiAlias = false;
            paint.FilterBitmap = false;
            paint.Dither = false;
            paint.TextSize = 22;

            orao = new COrao();
            // Uses 11025 Hz mono 8-bit samples in a static buffer of COrao.waveLEN bytes. If
            // creation throws, audioTrack stays null and PlayWave does nothing.
            try {
            	audioTrack = new AudioTrack(
                	global::Android.Media.Stream.Music,
                	11025,
                	ChannelConfiguration.Mono,
                	Android.Media.Encoding.Pcm8bit,
                	COrao.waveLEN,
                	AudioTrackMode.Static);
            } catch {
            	audioTrack = null;
            }
            orao.PlayAudioWave = new PlayAudioDelegate(PlayWave);
            for (int Y = 0; Y < 65536; Y++) {
            	OV[Y] = 0;
            }
            oraoBitmap = Bitmap.CreateBitmap(256, 256, Bitmap.Config.Argb8888);
            // The buttons receive the processor's KeyPressed array, so touches set keys in the
            // same array that hardware keys use.
            this.scrButtons = new ScrButtons(orao.Processor.KeyPressed);
            this.RequestFocus();
        }
        
        /// <summary>
        /// Called by the emulator through PlayAudioWave. The static track is stopped if playing or
        /// paused, refilled with waveLEN bytes from WaveBuf, rewound with ReloadStaticData and
        /// started. Any exception sets audioTrack to null, which silences sound from then on.
        /// </summary>
        private void PlayWave() {
        	if (audioTrack != null) {
            try {
	        		switch(audioTrack.PlayState) {
	        			case PlayState.Playing:
	        			case PlayState.Paused:
	        				audioTrack.Stop();
	        				break;
	        		}
					audioTrack.Write(orao.Processor.WaveBuf, 0, COrao.waveLEN);
					audioTrack.ReloadStaticData();
					audioTrack.Play();
            } catch {
            	audioTrack = null;
            }
			}
		}
		
        public void SurfaceCreated(ISurfaceHolder holder) {
            // Clears an error left by a failed load or save, so it is no longer drawn under the
            // screen.
            errorText = "";
        }
        public void SurfaceDestroyed(ISurfaceHolder holder) { }
        public void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int w,int h) { }        

        public override bool OnTouchEvent(MotionEvent ev) {
            // Move events return false. Other touch actions reach the buttons only in landscape,
            // where they are shown, and are always consumed.
            if (ev.Action == MotionEventActions.Move)
          	    return false;
            if (showButtons)
                scrButtons.processTouch(ev);
            return true;
        }

        /// <summary>
        /// Sets one entry of the emulated keyboard state and stamps it with the processor's current
        /// kbdReads count.
        /// </summary>
        private void setVK(int k, bool pressed = true) {
            orao.Processor.kbdReadStamps[k] = orao.Processor.kbdReads;
            orao.Processor.KeyPressed[k] = pressed;
        }

        /// <summary>
        /// Sets res only when a bit of metaCode is present in the event's meta state and never
        /// clears it, so several calls OR their results together.
        /// </summary>
        private void chkMeta(ref bool res, int metaCode, KeyEvent ev) {
            if ((ev.MetaState & (MetaKeyStates)metaCode) != 0)
                res = true;
        }
        private void chkMeta(ref bool res, MetaKeyStates metaCode, KeyEvent ev) {
            chkMeta(ref res, (int)metaCode, ev);
        }

        public bool isCPUmax() {
            return orao.CPUkHz == 0;
        }

        public void toggleSpeed() {
            showMHz = true;
            orao.changeSpeed(isCPUmax()? 1000 : 0);
		}

        public override bool OnKeyDown(Keycode k, KeyEvent ev) {
            bool shift = false, alt = false;
            // shift and alt are still false here, so meta starts false and only the checks below
            // can set it.
            bool meta = shift | alt;
            chkMeta(ref meta, 4096, ev);
            chkMeta(ref shift, MetaKeyStates.ShiftOn, ev);
            chkMeta(ref alt, MetaKeyStates.AltOn, ev);
            chkMeta(ref alt, MetaKeyStates.AltLeftOn, ev);
            chkMeta(ref alt, MetaKeyStates.AltRightOn, ev);
            chkMeta(ref alt, 65536, ev);
            chkMeta(ref alt, 196608, ev);
            // Only key codes below 256 are handled, and the shift keys and left control produce no
            // press of their own.
            if ((int)k < 256) {
                if ((k != Keycode.ShiftLeft) && (k != Keycode.ShiftRight) && (k != Keycode.CtrlLeft)) {
                    // DisplayLabel, the character printed on the key, serves as the index into
                    // KeyPressed. Zero means no label, and then nothing is pressed unless a
                    // control key below sets an index.
                    int disp = ev.DisplayLabel;
                    int code = (int)k;
                    // reverse ASCII map
                    if (!OriginalKeys && !alt) {
                        switch (disp) {
                            case '\'': if (shift) { disp = '2'; } else { disp = '7'; shift = true; } break;
                            case '#': disp = '3'; shift = true; break;
                            case '*': disp = '`'; shift = true; break;
                            case '+': disp = '='; shift = true; break;
                            case ';': if(!shift) { disp = '='; } else { disp = '`'; shift = false; } break;
                            case '/': if(alt) { disp = '/'; } else { disp = 8; } break;
                            case '@': disp = '\\'; shift = true; break;
                            case '=': if (!shift) { disp = '-'; shift = true; } break;
                            case '6': if (!shift) break; disp = '\\'; shift = false; break;
                            case '7': if (!shift) break; disp = '6'; shift = true; break;
                            case '9': if (!shift) break; disp = '8'; shift = true; break;
                            case '0': if (!shift) break; disp = '9'; shift = true; break;
                        }
                    } else {
                        switch (disp) {
                            case '+': disp = '='; shift = true; break;
                        }                   
                    }
                    // reverse control keys
                    switch (code) {
                        case (int)Keycode.Del: if (OriginalKeys && !alt) { disp = 8; } else { disp = 72; meta = true; } break;
                        case (int)Keycode.Enter: disp = 28; break;
                        case (int)Keycode.Space: disp = 32; break;
                        case (int)Keycode.DpadLeft: disp = code; break;
                        case (int)Keycode.DpadRight: disp = code; break;
                        case (int)Keycode.DpadUp: disp = code; break;
                        case (int)Keycode.DpadDown: disp = code; break;
                        case (int)Keycode.F1: disp = code; break;
                        case (int)Keycode.F2: disp = code; break;
                        case (int)Keycode.F3: disp = code; break;
                        case (int)Keycode.F4: disp = code; break;
                    }
                    // Each press also writes the shift and meta states into entries 17 and 29, so
                    // a key remapped above carries its own shift state.
                    if (disp != 0) {
                        setVK(disp, true);
                        setVK(17, shift);
                        setVK(29, meta);
                    }
                }
            }
            return base.OnKeyDown(k, ev);
        }
        public override bool OnKeyUp(Keycode k, KeyEvent ev) {
            return base.OnKeyUp(k, ev);
        }

        /// <summary>
        /// Copies size bytes of an asset straight into emulated memory at addr, as readPreferences
        /// does for the ROM images.
        /// </summary>
        public void LoadFromResource(string resName, ushort addr, ushort size) {
            BinaryReader binReader = new BinaryReader(activity.Assets.Open(resName));
            orao.Processor.LoadBytes(binReader.ReadBytes(size), 0, addr, size);
            binReader.Close();
        }

        /// <summary>
        /// A dump is a 32-byte header followed by 32768 bytes of RAM from address 0, 32800 bytes in
        /// all. The header holds A, P, X, Y and S in bytes 0 to 4, skips byte 5 and keeps PC
        /// little-endian in bytes 6 and 7, so bytes 0x00 and 0xC0 give PC 0xC000. Shorter input is
        /// rejected, the load is refused if the loops do not stop within 3 seconds, and a
        /// successful load restarts the machine.
        /// </summary>
        public bool LoadRAMfromBytes(byte[] dump) {        // Load RAM dump
            if (dump.Length < 32800) return false;
            waitQuit(3000);
            if (!orao.isRunning) {
                int i = 0;
                // The reset comes before the registers are set, so it cannot overwrite the
                // restored values.
                orao.Processor.Reset();
                orao.Processor.A = dump[i++];
                orao.Processor.P = dump[i++];
                orao.Processor.X = dump[i++];
                orao.Processor.Y = dump[i++];
                orao.Processor.S = dump[i++];
                i++;
                orao.Processor.PC = (ushort)(dump[i] + 256 * dump[i + 1]);
                orao.Processor.LoadBytes(dump, 32, 0, 32768);
                this.RunOrao();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Hands the bytes to the processor's tape loader and shows how to start the program from
        /// the emulator prompt; always returns true.
        /// </summary>
        public bool LoadTAPEfromBytes(byte[] dump) {        // Load TAPE dump
            orao.Processor.LoadTape(dump);
            myUtils.htmlMsg(
				activity, "Load TAPE", "*.TAP extension is for TAPE", "To start loaded program, type in Orao:<br>" +
				 "<b>   * BC  (CR)(CR)<br>"+
				 "<b>   LMEM \"\" (CR)<br>" +
				 "<br><b>Alternative</b> is to load RAM save (*.dmp),<br>in which case program will auto start."
				 );
            return true;
        }

        public bool LoadRAMfromResource(string resName) {
            try {
                BinaryReader binReader = new BinaryReader(activity.Assets.Open(resName));
                // At most 32800 bytes are read, and LoadRAMfromBytes then rejects a shorter asset.
                // Any exception, such as a missing asset, gives false.
                byte[] dump = binReader.ReadBytes(32800);
                binReader.Close();
                return LoadRAMfromBytes(dump);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Reads up to 32800 bytes and dispatches on the extension: .tap in any letter case goes to
        /// the tape loader, and anything else is treated as a RAM dump. An exception's message is
        /// kept in errorText, which onDraw shows under the screen.
        /// </summary>
        public bool LoadRAMfromFile(string fileName) {
            try {
                FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                BinaryReader binReader = new BinaryReader(fileStream);
                byte[] dump = binReader.ReadBytes(32800);
                binReader.Close();
                String ext = System.IO.Path.GetExtension(fileName).ToLower();
                if (ext == ".tap") {
                    return LoadTAPEfromBytes(dump);
                } else {
                    return LoadRAMfromBytes(dump);
                }
            } catch(Exception ex){
            	errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads the snapshot that SaveRAMtoInternal writes to app-private storage. If opening or
        /// reading throws, a dialog explains Quick Save; a short file returns false without that
        /// dialog.
        /// </summary>
        public bool LoadRAMfromInternal() {
            try {
                string fn = "RAMsnapshot.dmp";            
                System.IO.Stream inStream = Context.OpenFileInput(fn);
                BinaryReader binReader = new BinaryReader(inStream);
                byte[] dump = binReader.ReadBytes(32800);
                binReader.Close();
                return LoadRAMfromBytes(dump);
            } catch {
                myUtils.htmlMsg(
    				activity, "Quick Load Error", "No RAM snapshot found!",
    				" Use <b>'Quick Save'</b> option to save current state.<br>"+
    				" It is useful for mid-game saves/loads.<br>"
    				);
                return false;
            }
        }


        /// <summary>
        /// An empty name loads the embedded MMiner.dmp asset. Any other name is a path relative to
        /// the external storage root, so "games/x.dmp" becomes that root plus /games/x.dmp.
        /// </summary>
        public bool LoadRAM(string resName) {
            if (resName == "") {
                return LoadRAMfromResource("MMiner.dmp");
            } else {
                string fileName = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;                
                fileName = System.IO.Path.Combine(fileName, resName);                
                return LoadRAMfromFile(fileName);
            }
        }

        /// <summary>
        /// Stops the loops first, so registers and memory do not change while they are written.
        /// </summary>
        public bool SaveRAMtoInternal() { 
            waitQuit(3000);
            try {
                string fn = "RAMsnapshot.dmp";
                using System.IO.Stream outStream = Context.OpenFileOutput(fn, FileCreationMode.Private);
                using BinaryWriter binWriter = new BinaryWriter(outStream);
                // The header uses the layout LoadRAMfromBytes reads; only its first 32 bytes are
                // written, followed by all 32768 bytes of RAM.
                byte[] header = new byte[64];
                int i = 0;
                header[i++] = orao.Processor.A;
                header[i++] = orao.Processor.P;
                header[i++] = orao.Processor.X;
                header[i++] = orao.Processor.Y;
                header[i++] = orao.Processor.S;
                i++;
                header[i++] = (byte)(orao.Processor.PC & 255);
                header[i++] = (byte)(orao.Processor.PC >> 8);
                binWriter.Write(header, 0, 32);
                binWriter.Write(orao.Processor.M, 0, 32768);
                binWriter.Close();
            } catch (Exception ex) {
            	errorText = ex.Message;
                return false;
            }
            // The machine is restarted after the file has been written.
            this.RunOrao();
            return true;
            
        }
        
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh) {
            canvWidth = w;
            canvHeight = h;
            base.OnSizeChanged(w, h, oldw, oldh);
            // Portrait shows a square screen as wide as the view at the top, with the soft
            // keyboard and no buttons. Landscape leaves a 128-pixel strip on the left and the
            // bottom 12 pixels free, hides the keyboard and sizes the buttons; at 800x480 the
            // screen rect runs from 128,0 to 800,468.
            inPortrait = h > w;
            if (inPortrait) {
                scrArea = new RectF(0, 0, w, w);
                showButtons = false;
                scrButtons.clearButtons();
                myUtils.ShowKeyboard(this);
            } else {
                scrArea = new RectF(128, 0, w, h - 12);

                myUtils.HideKeyboard(this);
                scrButtons.resetButtonSize(w,h);
                showButtons = true;
            }

        }

        /// <summary>
        /// Sets quit, then busy-waits until both the emulator and DrawLoop report they have stopped
        /// or ms milliseconds have passed. It does not clear quit and returns no result, so a
        /// timeout shows only through isRunning or inLoop.
        /// </summary>
        public void waitQuit(int ms = 1000) {
            orao.quit = true;
            long msec = orao.getMsec();
            do {
                if (!orao.isRunning && !inLoop) break;                
            } while (orao.getMsec() - msec < ms);
        }

        /// <summary>
        /// Restarts DrawLoop's pacing period and sets doResetTimers for the emulator to act on.
        /// </summary>
        public void resetTimers() {
            dspT0 = orao.getMsec();
            dspCounter = 0;
			orao.doResetTimers = true;
        }

        public void readPreferences(ISharedPreferences prefs) {
            scrButtons.readPreferences(prefs);
            bool requestReset = false;
            // FPS_speed defaults to 50 frames per second, and the colors are read as hex ARGB
            // strings.
            dspHz = myUtils.prefsFloat("FPS_speed", 50.0f, prefs);
            ScreenColor = myUtils.prefsHex("Foreground_color", "FF00FF00", prefs);
            BackColor = new Color((int)myUtils.prefsHex("Background_color", "FF000000", prefs));
            if (prefs.GetBoolean("Background_limited", false)) {
                BackOnlyOrao = new Paint();
                BackOnlyOrao.Color = BackColor;
            } else {
                BackOnlyOrao = null;
            }
            orao.Processor.SoundEnabled = prefs.GetBoolean("Enable_sound", true);
            OriginalKeys = prefs.GetBoolean("Original_keys", false);
            showMHz = prefs.GetBoolean("show_speed", false);
            // CPU_speed is in MHz and changeSpeed takes kHz, so 1.0 gives 1000; isCPUmax treats 0
            // as unlimited.
            int speed = (int)(1000.0f * myUtils.prefsFloat("CPU_speed", 1f, prefs));
            orao.changeSpeed(speed);
            bool old = useOldROM;
            useOldROM = prefs.GetBoolean("Old_ROM", false);
            // The ROM images are loaded on the first call and whenever the ROM choice flips: BASIC
            // at 49152 and the CRT ROM at 57344, 8192 bytes each, from either the BAS12/CRT12 or
            // the BAS13/CRT13 assets.
            if (useOldROM != old || !firstPrefsDone) {
                string roms = useOldROM ? "12" : "13";
                LoadFromResource("BAS" + roms + ".ROM", 49152, 8192);
                LoadFromResource("CRT" + roms + ".ROM", 57344, 8192);
                requestReset = true;
            }
            firstPrefsDone = true;

            resetTimers();
            
            // After a ROM load, a running emulator is asked to reset; a stopped one is left as it
            // is.
            if (requestReset)
                if (orao.isRunning)
                    orao.doReset = true;
        }

        /// <summary>
        /// Not an override of View.OnDraw; DrawLoop calls it with the locked surface canvas after
        /// clearing that canvas.
        /// </summary>
        protected void onDraw(Canvas canvas) {
            string text = "";
            if (orao.isRunning) {
                oraoBitmap.SetPixels(OV, 0, 256, 0, 0, 256, 256);
                canvas.DrawBitmap(oraoBitmap, null, scrArea, paint);

                if (showMHz) // speed [MHz]
                    text += orao.realCPUspeed.ToString("F") + " MHz / " + string.Format("{0:0}", realDspHz) + " Hz ";
            }
            text += errorText;
            // The status text sits 25 pixels under the screen rect and moves up to 20 pixels above
            // the view's bottom when it would fall off the view.
            float textY = scrArea.Bottom + 25;
            if (textY > canvHeight) textY = canvHeight - 20;
            canvas.DrawText(text, 10, textY, paint);
            if (showButtons) {
                scrButtons.drawButtons(canvas);
            }

        }
        /// <summary>
        /// Video memory is 256 rows of 32 bytes starting at 0x6000, 8192 bytes in all. Bits go left
        /// to right from the lowest bit, so a byte 0x05 lights the first and third pixels of its
        /// group of eight. Unset pixels get 0, which is fully transparent, so the cleared
        /// background shows through.
        /// </summary>
        protected void FillOV() {
            for (int Y = 0; Y < 256; Y++) {
                int row = 0x6000 + Y * 32;
                int pixel = Y * 256;
                for (int X = 0; X < 32; X++) {
                    byte bits = orao.Processor.M[row + X];
                    for (int N = 0; N < 8; N++) {
                        if ((bits & 1) != 0) OV[pixel] = (int)ScreenColor;
                        else OV[pixel] = 0;
                        pixel++;
                        bits = (byte)(bits >> 1);
                    }
                }
            }
        }
        /// <summary>
        /// True while DrawLoop runs; waitQuit and RunOrao wait on it as well as on orao.isRunning.
        /// </summary>
        public bool inLoop=false;
        protected void DrawLoop() {
            dspT0 = orao.getMsec();
            dspCounter = 0;
            inLoop = true;
            // Runs until quit or pause is set; clearing inLoop at the end tells waitQuit that the
            // drawing thread is done.
            while (!orao.quit && !orao.pause) {
                if (orao.isRunning) FillOV();
                // LockCanvas can return null, for example when no surface exists; that frame is
                // not drawn but is still counted for pacing.
                Canvas canvas = surface_holder.LockCanvas();
                if (canvas != null) {
                    if (BackOnlyOrao != null) {
                        canvas.DrawColor(Color.Black);
                        canvas.DrawRect(scrArea, BackOnlyOrao);
                    } else {
                        canvas.DrawColor(BackColor);
                    }
                    onDraw(canvas);
                    surface_holder.UnlockCanvasAndPost(canvas);
                }
                dspCounter++;
                if (dspHz > 0) {
                    long t = orao.getMsec();
                    // At 50 Hz, frame 100 is due 2000 ms after dspT0, and the loop sleeps for
                    // whatever is left of that. Being more than 1 s ahead or behind resets the
                    // baseline instead of sleeping that long or trying to catch up.
                    long req = (long)(dspCounter / dspHz * 1000.0f);
                    long del = req - (t - dspT0);
                    if (del > 1000 || del < -1000) {
                        dspT0 = orao.getMsec();
                        dspCounter = 0;
                    } else if (del > 0) Thread.Sleep((int)del);
                }
                long t2 = orao.getMsec();
                // The measured rate is frames drawn divided by seconds since dspT0; for example,
                // 100 frames in 2.5 s gives 40 Hz.
                if (t2 > dspT0) realDspHz = dspCounter / ((t2 - dspT0) / 1000.0f); else realDspHz = 0;
            }
            inLoop = false;
        }

        public void RunOrao() {
            while (orao.isRunning || inLoop) waitQuit();
            orao.quit = false;
            // Both loops count as running from here, so a call before they begin waits for them.
            orao.isRunning = inLoop = true;
            ThreadPool.QueueUserWorkItem(o => orao.Run());
            ThreadPool.QueueUserWorkItem(o => DrawLoop());
        }
    }
}
