using System;
using System.Threading.Tasks;
using Avalonia.Platform;
using DeskPet.Shell;
using Tmds.DBus.Protocol;

namespace DeskPet.Linux;

// Sources for the Settings kill-switches, all over D-Bus:
//   lock state   → the screen-lock service (GNOME / freedesktop / Cinnamon /
//                  MATE / XFCE): asks once per service, then remembers which answered
//   power saver  → power-profiles-daemon (org.freedesktop / net.hadess)
//   idle seconds → on X11: the X server's XScreenSaver extension (direct)
//                  otherwise: Mutter's IdleMonitor or the freedesktop ScreenSaver
internal static class SystemState
{
    /// <summary>
    /// Probed in this order until one answers. The freedesktop name appears at two object paths,
    /// and each path is tried as its own entry.
    /// </summary>
    private static readonly (string Service, string Path, string Iface)[] lockServices =
    {
        ("org.gnome.ScreenSaver",       "/org/gnome/ScreenSaver",       "org.gnome.ScreenSaver"),
        ("org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver", "org.freedesktop.ScreenSaver"),
        ("org.freedesktop.ScreenSaver", "/ScreenSaver",                 "org.freedesktop.ScreenSaver"),
        ("org.cinnamon.ScreenSaver",    "/org/cinnamon/ScreenSaver",    "org.cinnamon.ScreenSaver"),
        ("org.mate.ScreenSaver",        "/org/mate/ScreenSaver",        "org.mate.ScreenSaver"),
        ("org.xfce.ScreenSaver",        "/org/xfce/ScreenSaver",        "org.xfce.ScreenSaver"),
    };

    private static bool started;
    private static int lockService = -1; // index of the screen-lock service that answered
    private static readonly object gate = new();
    // Times in Clock.now() seconds.
    private static double busIdleAt = -1, xssAt = -1;
    public static volatile bool screenLocked;
    public static volatile bool powerSaver;

    public static void start()
    {
        // A second call returns here, so only one polling loop ever runs.
        if (started) return;
        started = true;
        // Not awaited: the loop never ends, and its own catch keeps a failing query from stopping
        // it.
        _ = loop();
    }

    private static async Task loop()
    {
        // Each tick is one 1 s delay plus the time the queries took, so the 2 s and 15 s periods
        // are approximate.
        for (int tick = 0; ; tick++)
        {
            // An exception skips the rest of this tick's queries. Only the first three ticks log,
            // so a service that is always absent does not flood the log.
            try
            {
                if (tick % 2 == 0) screenLocked = await queryLocked().ConfigureAwait(false); // ~2 s
                if (tick % 15 == 0) powerSaver = await queryPowerSaver().ConfigureAwait(false); // ~15 s
                // Under Wayland the bus is always asked. On X11 it is asked until the extension is
                // known to work; xssWorks stays null until useXss is first read.
                if (Session.isWayland || xssWorks != true)
                    await queryBusIdle().ConfigureAwait(false);
            }
            catch (Exception err) { if (tick < 3) Log.error("system state", err); }
            await Task.Delay(1000).ConfigureAwait(false);
        }
    }

    private static async Task<bool> queryLocked()
    {
        int count = lockServices.Length;
        for (int k = 0; k < count; k++)
        {
            // After a service has answered, the search starts from it and wraps. With 6 services
            // and lockService 3, the order is 3,4,5,0,1,2.
            int i = lockService >= 0 ? (lockService + k) % count : k;
            var (svc, path, iface) = lockServices[i];
            bool? active = await DBus.call<bool?>(DBus.session, svc, path, iface, "GetActive", null, null,
                (m, _) => m.GetBodyReader().ReadBool()).ConfigureAwait(false);
            if (active != null) { lockService = i; return active.Value; }
            // The remembered service did not answer. This tick reports unlocked, and it is tried
            // first again next tick; the others are not probed.
            if (lockService >= 0) break; // it stopped answering
        }
        return false;
    }

    private static async Task<bool> queryPowerSaver()
    {
        // Newer releases use the freedesktop name; older ones kept hadess.
        VariantValue? v = await DBus.property(DBus.system, "org.freedesktop.UPower.PowerProfiles",
            "/org/freedesktop/UPower/PowerProfiles", "org.freedesktop.UPower.PowerProfiles",
            "ActiveProfile").ConfigureAwait(false) ?? await DBus.property(DBus.system, "net.hadess.PowerProfiles",
            "/net/hadess/PowerProfiles", "net.hadess.PowerProfiles", "ActiveProfile").ConfigureAwait(false);
        // Null means neither daemon answered. GetString throws on a non-string value, and that
        // counts as not power-saver.
        try { return v != null && v.Value.GetString() == "power-saver"; }
        catch { return false; }
    }

    // The XScreenSaver extension is read directly off the X display. Under
    // Wayland, DISPLAY is the compat server, so probing it there "works" yet
    // reports a clock that does not follow the real session.
    private static bool? xssWorks;
    private static nint xssInfo;
    private static bool useXss
    {
        get
        {
            // Returns before probing, so xssWorks stays null under Wayland.
            if (Session.isWayland) return false;
            if (xssWorks == null)
                try
                {
                    xssInfo = X11.XScreenSaverAllocInfo();
                    // Probed once; a missing library or entry point counts as not working.
                    xssWorks = xssInfo != nint.Zero && XDisplay.open();
                }
                catch (Exception err) when (err is DllNotFoundException
                    or EntryPointNotFoundException) { xssWorks = false; }
            return xssWorks.Value;
        }
    }
    private static double xssValue;

    /// <summary>
    /// Seconds since the user last touched mouse or keyboard. XScreenSaver is asked at most once
    /// a second; between answers, and for the bus's answer, the last value ages with the clock.
    /// </summary>
    public static double idleSeconds()
    {
        double now = Clock.now();
        if (useXss)
        {
            if (now - xssAt >= 1 && X11.XScreenSaverQueryInfo(XDisplay.dpy, XDisplay.root, xssInfo) != 0)
            {
                // idle is an unsigned long of milliseconds at offset 24 of XScreenSaverInfo.
                xssValue = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64(xssInfo, 24) / 1000.0;
                xssAt = now;
            }
            return xssAt < 0 ? 0 : xssValue + (now - xssAt);
        }
        lock (gate) return busIdleAt < 0 ? 0 : busIdle + (now - busIdleAt);
    }

    private static async Task queryBusIdle()
    {
        // Read before the bus calls, so the stamp marks when the query began.
        double now = Clock.now();
        ulong? mms = await DBus.call<ulong?>(DBus.session, "org.gnome.Mutter.IdleMonitor", "/org/gnome/Mutter/IdleMonitor/Core",
            "org.gnome.Mutter.IdleMonitor", "GetIdletime", null, null,
            (m, _) => m.GetBodyReader().ReadUInt64()).ConfigureAwait(false);
        if (mms != null)
        {
            // Mutter reports milliseconds: 90500 gives 90.5 s. Both fields are set under gate so
            // they always match.
            lock (gate) { busIdle = mms.Value / 1000.0; busIdleAt = now; }
            return;
        }
        // The freedesktop call returns seconds on some desktops, milliseconds on others.
        uint? secs = await DBus.call<uint?>(DBus.session, "org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver",
            "org.freedesktop.ScreenSaver", "GetSessionIdleTime", null, null,
            (m, _) => m.GetBodyReader().ReadUInt32()).ConfigureAwait(false);
        if (secs == null) return;
        lock (gate)
        {
            // The unit is decided once, from two rising samples at least 0.9 s apart. 5→6 over 1 s
            // is 1/s, so seconds; 5000→6000 is 1000/s, so milliseconds.
            if (lastRaw is double prev && secs > prev && now - lastRawAt >= 0.9 && rawIsMillis == null)
                // A seconds counter ticks ~1/s; a milliseconds one ~1000/s.
                rawIsMillis = (secs.Value - prev) / (now - lastRawAt) > 100;
            // Kept even while the unit is undecided, so the next tick has a sample to compare.
            lastRaw = secs.Value;
            lastRawAt = now;
            // 100000 s would be almost 28 hours of idle.
            if (rawIsMillis == null && secs > 100000) rawIsMillis = true; // too large for seconds
            // Until the unit is known, the previous busIdle and busIdleAt stay as they are.
            if (rawIsMillis is bool ms) { busIdle = ms ? secs.Value / 1000.0 : secs.Value; busIdleAt = now; }
        }
    }
    private static double busIdle;
    private static double? lastRaw;
    private static double lastRawAt;
    private static bool? rawIsMillis;
}
