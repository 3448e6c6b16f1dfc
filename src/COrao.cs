namespace OraoX
{
  using System.Threading;
  using System.Diagnostics;
  using Android.App;
  using Android.Content;
  using Android.OS;
  using Android.Runtime;
  using Android.Views;
  using Android.Widget;
  using Android.Graphics;

  public delegate void PlayAudioDelegate();


  public class COrao
  {
    public const int waveLEN = 300; // The length of the audio buffer

    // Processor emulator
    public ulong CPUkHz = 1000;          // Init speed 1 Mhz
    C6502 processor;

    Stopwatch SWtimer;
    ulong totTicks;              // Ticks executed since last timer-reset
    long runT0;                  // Timer at beginning of current run

    public bool isRunning = false;

    public float realCPUspeed;  // The actual CPU speed

    // Status for the Run-loop
    public bool doResetTimers;
    public bool doReset;
    public bool pause;
    public bool quit;

    // Flag that indicates that the emulator is running (except when it is paused)
    public bool IsRunning {
      get { return isRunning; }
    }

    // Readonly properties
    public float RealCPUspeed {
      get { return realCPUspeed; }
    }
    public C6502 Processor
    {
      get { return processor; }
    }

    // initialize all components needed for the emulator
    public COrao()
    {
      // Initialize msec timer
      SWtimer = new Stopwatch();
      SWtimer.Start();

      // Initialize processor simulator
      processor = new C6502();
      processor.Reset();
    }

    // Returns the current timer value in msec
    public long getMsec()
    {
      return SWtimer.ElapsedMilliseconds;
    }

    public PlayAudioDelegate PlayAudioWave;

    // set new speed
    public void changeSpeed(int kHz)
    {
      // The new speed takes effect on the next slice, measured from a fresh time base.
      CPUkHz = (ulong)kHz;
      doResetTimers = true;
    }

    private void PlayWave()
    {
      if (processor.SoundEnabled)
      {
        try
        {
          if (processor.WavePtr > 0)
          {
            if (processor.WavePtr < waveLEN)
            {
              // fill remainder of buffer upfront with last value
              var lastValue = processor.WaveBuf[processor.WavePtr - 1];
              for (int i = processor.WavePtr; i < waveLEN; i++)
              {
                processor.WaveBuf[i] = lastValue;
              }
            }

            // Play the collected buffer short after it is full
            if (PlayAudioWave != null)
            {
              PlayAudioWave();
            }
          }
        }
        catch
        {
        }
      }
      // The wave pointer and the clock base are reset even when sound is off, so the next buffer
      // starts at the current clock.
      processor.lastWaveAdd = processor.Clock;
      processor.WavePtr = 0;
    }

    public void Run()
    {
      // initialize flags
      doResetTimers = true;
      doReset = false;

      // Flag start of emulator loop
      isRunning = true;

      // Setting pause or quit ends the loop after the current 20000-tick slice, and isRunning is
      // then cleared.
      while (!quit && !pause)
      {
        // A reset also restarts timing, because the tick count has to start over together with
        // runT0.
        if (doResetTimers || doReset)
        {
          totTicks = 0;
          runT0 = getMsec();
          doResetTimers = false;
        }

        if (doReset)
        {
          processor.Reset();
          doReset = false;
        }

        // Emulate CPU for 20 msec equivalent
        ulong ticks = processor.Run(20000);
        totTicks += ticks;

        // Every 20 msec, we clear the last key-code when not pressed anymore
        // We clear the key-codes that are still in the buffer but not pressed anymore...
        long lastKRnr = Processor.kbdReads - 20;
        for (int i = 0; i < 256; i++)
        {
          if (Processor.KeyPressed[i] &&
             Processor.kbdReadStamps[i] > 0 && Processor.kbdReadStamps[i] < lastKRnr)
          {
            Processor.KeyPressed[i] = false;
            Processor.kbdReadStamps[i] = 0;
          }
        }

        // Emulator paused to facilitate reading of the tape
        if (processor.readingTape)
        {
          // Time spent reading tape is not counted against real time. The timers restart so the
          // loop does not sleep to catch up on it.
          processor.readingTape = false;
          doResetTimers = true;
        }
        else if (CPUkHz > 0)
        {
          // Keep track of 'faster than real time'
          // If we are faster than 1MHz then we have to wait a bit, but this call to
          // sleep rarely returns right back.
          // Given that it returns back at least 1ms later, we just better not
          // call sleep but it may not be needed anyway,because the fixed-size keyboard
          // read buffer won't fill up for some time...

          // Play the collected audio buffer (if the audio buffer is full)
          PlayWave();

          // Determine time used so far
          long doneT = getMsec();
          // totTicks / CPUkHz gives the emulated milliseconds. At 1000 kHz, 20000 ticks is 20
          // msec, so if only 5 msec have passed since runT0 the loop sleeps 15 msec.
          long sleepTime = (long)(totTicks / CPUkHz) - (doneT - runT0);
          // A lead of more than a second restarts the timing base instead of sleeping that long.
          // This happens after a speed change lowers CPUkHz.
          if (sleepTime > 1000)
          {
            /* Timeout effect in case of changing modes (warp speed,
             * pause, sysreset, etc. Only visibly noticeable in sound of music.
             * By resetting the timer we avoid sleeping beyond the intended end date
             */
            doResetTimers = true;
          }
          else if (sleepTime > 0)
          {  /* wait (if sleepTime > 0) */
            System.Threading.Thread.Sleep((int)sleepTime);
          }
        }

        // Note that we take the time-check after the sleep
        // so that we measure actual net emulation
        long endTime = getMsec();
        if (endTime > runT0)
        {
          // This number indicates what ratio of real time the emulator actually achieves
          // in other words, a value of 0.3 indicates that 30% of the 1Mhz is achieved
          // if your CPU is too slow to handle all emulation at fall speed you can (crudely)
          // detect this by polling this variable:
          realCPUspeed = ((float)totTicks / 1000) / (endTime - runT0);
        }
      }

      // Flag end of emulator loop
      isRunning = false;
    }
  }
}
