using System.Diagnostics;
using Avalonia.Threading;
using DeskPet.Linux;

namespace DeskPet.Shell;

/// <summary>The animation heartbeat. Frames come from their own thread at above-normal priority,
/// which only marshals the actual drawing onto UI. Ticks are paced against an absolute clock (no
/// drift) and never queued twice on UI: one that is still pending soaks up the due deadline
/// instead of piling up frames.</summary>
public sealed class FrameClock : IDisposable
{
    private readonly Action onFrame;
    private readonly Thread thread;
    private readonly AutoResetEvent kick = new(false);
    private volatile bool running = true;
    private int pending; // Interlocked: a frame is already queued on UI
    private long intervalMicros;

    public FrameClock(double fps, Action onFrame)
    {
        this.onFrame = onFrame;
        // For example, 60 fps gives 16666 µs.
        intervalMicros = (long)(1_000_000 / fps);
        thread = new Thread(loop) { IsBackground = true, Name = "Deskfloof.FrameClock",
                                    Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    /// <summary>
    /// Read with Volatile because setFps writes from other threads.
    /// </summary>
    public double interval => Volatile.Read(ref intervalMicros) / 1_000_000.0;

    /// <summary>Changes the ticks' rate without restarting. Kicks only when the rate goes up, so a
    /// deadline already waiting out a slow tick can arrive early; going down lets the current wait
    /// finish rather than cutting it short.</summary>
    public void setFps(double fps)
    {
        var micros = (long)(1_000_000 / fps);
        // Exchange returns the old interval, so the loop is kicked only when the new one is
        // shorter.
        if (micros < Interlocked.Exchange(ref intervalMicros, micros)) kick.Set();
    }

    // Precise waits and the spin burn cycles, so they run only while the ticks are fast.
    private static bool isFast(double interval) => interval < 0.025;

    private void loop()
    {
        var stopwatch = Stopwatch.StartNew();
        var nextDue = interval;
        var precise = false;
        try
        {
            while (running)
            {
                // The interval is re-read every tick, so a rate change takes effect at once.
                var iv = interval;
                var fast = isFast(iv);
                if (fast != precise)
                {
                    // Precise timers only while the ticks are fast.
                    OS.setPreciseTimer(fast);
                    precise = fast;
                }
                var wait = nextDue - stopwatch.Elapsed.TotalSeconds;
                // Waits of 2 ms or less skip the blocking wait and go straight to the spin or the
                // tick.
                if (wait > 0.002)
                {
                    // Fast ticks wake a millisecond early and spin the rest.
                    if (kick.WaitOne(TimeSpan.FromSeconds(fast ? wait - 0.001 : wait)))
                    {
                        // Rate change: re-anchor on the new interval instead of firing the frame
                        // that was due under the old one a beat into its life.
                        iv = interval; fast = isFast(iv);
                        // With nextDue at now, the += below puts the next tick one new interval
                        // from now.
                        nextDue = stopwatch.Elapsed.TotalSeconds;
                    }
                }

                if (fast)
                    while (stopwatch.Elapsed.TotalSeconds < nextDue) Thread.SpinWait(50);

                nextDue += iv;
                // Fell far behind (suspend, debugger): resync rather than fire a burst of frames.
                if (stopwatch.Elapsed.TotalSeconds - nextDue > 0.1)
                    nextDue = stopwatch.Elapsed.TotalSeconds + iv;

                if (!running) break;
                // Only one frame can be queued on UI. A tick that finds one pending posts nothing.
                if (Interlocked.Exchange(ref pending, 1) == 0)
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Cleared before drawing, so a tick that arrives during a long frame can
                        // queue the next one.
                        Volatile.Write(ref pending, 0);
                        if (running) onFrame();
                    }, DispatcherPriority.Render);
            }
        }
        finally
        {
            // Don't leave precise timers on after the loop has ended.
            if (precise) OS.setPreciseTimer(false);
        }
    }

    public void Dispose()
    {
        // The kick wakes a waiting loop so it sees running is false and turns precise timers off
        // in its finally. A frame already posted skips onFrame.
        running = false;
        kick.Set();
    }
}
