using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Avalonia.Threading;
using DeskPet.Shell;

namespace DeskPet.Linux;

// The X11 connection. Xwayland holds one for the current desktop session too,
// so the same code reads EWMH and places windows in Wayland sessions as well.
internal static class XDisplay
{
    private static readonly Dictionary<nint, Action<X11.XEvent>> handlers = new();
    private static readonly Dictionary<string, nint> atoms = new();
    private static readonly AutoResetEvent drained = new(false);
    private static nint previousErrorHandler;
    private static int errorCount;
    public static X11.XVisualInfo argb;

    public static nint dpy { get; private set; }
    public static int screen { get; private set; }
    public static nint root { get; private set; }
    public static bool hasShape { get; private set; }
    public static bool hasArgb { get; private set; }
    public static nint argbColormap { get; private set; }

    private static readonly object openGate = new();
    private static bool openTried;

    /// <summary>
    /// Opens the display once, from whichever thread asks first; later calls only report whether
    /// that worked, so a session without X is not asked again every frame.
    /// </summary>
    public static unsafe bool open()
    {
        if (dpy != 0) return true;
        lock (openGate)
        {
            if (dpy != 0 || openTried) return dpy != 0;
            openTried = true;
            nint d;
            try { d = X11.XOpenDisplay(null); }
            catch (DllNotFoundException) { return false; }
            if (d == 0) return false;
            screen = X11.XDefaultScreen(d);
            root = X11.XRootWindow(d, screen);
            previousErrorHandler = X11.XSetErrorHandler(&onError);
            try { hasShape = X11.XShapeQueryExtension(d, out _, out _); }
            catch (Exception err) when (err is DllNotFoundException or EntryPointNotFoundException) { hasShape = false; }
            // A 32-bit TrueColor visual gives windows a real alpha channel under a compositor.
            if (X11.XMatchVisualInfo(d, screen, 32, X11.TrueColor, out var info) != 0)
            {
                argb = info;
                argbColormap = X11.XCreateColormap(d, root, info.visual, 0);
                hasArgb = true;
            }
            dpy = d;
            new Thread(pumpLoop) { IsBackground = true, Name = "Deskfloof.X11" }.Start();
            return true;
        }
    }

    /// <summary>
    /// Xlib's default handler ends the process; a window that vanished between two calls is
    /// normal on a desktop, so errors on this display are counted and logged instead. Errors
    /// on other connections (Avalonia's) go to the handler that was there before.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int onError(nint display, X11.XErrorEvent* e)
    {
        if (display != dpy && previousErrorHandler != 0)
            return ((delegate* unmanaged<nint, X11.XErrorEvent*, int>)previousErrorHandler)(display, e);
        // The first 20 are logged, so a misbehaving loop cannot flood the log.
        if (Interlocked.Increment(ref errorCount) <= 20)
            Log.info($"x11 error {e->error_code} (request {e->request_code}.{e->minor_code}) on 0x{e->resourceid:x}");
        return 0;
    }

    /// <summary>
    /// Replaces any earlier handler for the same window.
    /// </summary>
    public static void listen(nint window, Action<X11.XEvent> handler) => handlers[window] = handler;
    public static void forget(nint window) => handlers.Remove(window);

    // A blocking pump thread: avalonia cannot watch an X fd itself, and polling
    // on the UI thread would wake the app for nothing every interval.
    private static void pumpLoop()
    {
        // poll() only wakes this thread when the server really sent something.
        int xfd = X11.XConnectionNumber(dpy);
        for (;;)
        {
            // Built fresh each pass so revents starts cleared.
            var pfd = new X11.PollFd { fd = xfd, events = 1 /* POLLIN */ };
            // The return value is ignored; revents alone tells whether data arrived within 50 ms.
            X11.poll(ref pfd, 1, 50);
            // Mode 0 counts events Xlib has already buffered. Those never make the fd readable, so
            // they are checked here as well.
            if ((pfd.revents & 1) == 0 && X11.XEventsQueued(dpy, 0) <= 0)
                continue; // nothing to read
            // One posted drain at a time; wait for it before polling again.
            Dispatcher.UIThread.Post(drain, DispatcherPriority.Input);
            // The 500 ms cap keeps the pump alive when the UI thread is busy. Another drain may
            // then be posted while one is still queued.
            drained.WaitOne(500);
        }
    }

    public static void drain()
    {
        // Signalled even when a handler throws, so the pump thread never waits
        // the full timeout.
        try
        {
            while (X11.XPending(dpy) > 0)
            {
                X11.XNextEvent(dpy, out var ev);
                // Events for windows with no handler are read and dropped.
                if (handlers.TryGetValue(ev.window, out var handler))
                    try { handler(ev); }
                    catch (Exception err) { Log.error("x11 event " + ev.type, err); }
            }
        }
        finally { drained.Set(); }
    }

    public static nint atom(string name)
    {
        if (!atoms.TryGetValue(name, out var a))
        {
            // false asks the server to create the atom if it does not exist. Each name costs one
            // round trip, then comes from the cache.
            a = X11.XInternAtom(dpy, name, false);
            atoms[name] = a;
        }
        return a;
    }

    // EWMH properties are 32-bit arrays; under native Xlib a format-32 item is a
    // C long, so they must be unpacked with the platform long width.
    public static long[]? longs(nint window, string property, int max = 4096)
    {
        // Type 0 (AnyPropertyType) accepts any type. max counts 32-bit units read from offset 0,
        // and the property is not deleted.
        int status = X11.XGetWindowProperty(dpy, window, atom(property), 0, max, false,
            new nint(0), out _, out var format, out var count, out _, out var data);
        if (status != 0) return null;
        try
        {
            // A missing property or the wrong format gives null; the buffer is still freed below.
            if (data == 0 || format != 32) return null;
            int n = (int)count;
            var values = new long[n];
            for (int i = 0; i < n; i++)
                values[i] = Marshal.ReadInt64(data, i * 8) & 0xffffffffL;
            return values;
        }
        finally { if (data != 0) X11.XFree(data); }
    }

    public static long? long1(nint window, string property)
    {
        var values = longs(window, property, max: 1);
        // Null when the property is missing or empty.
        return values is { Length: > 0 } ? values[0] : null;
    }

    public static byte[]? bytes(nint window, string property, int maxLongs = 65536)
    {
        int status = X11.XGetWindowProperty(dpy, window, atom(property), 0, maxLongs, false,
            new nint(0), out _, out var format, out var count, out _, out var data);
        if (status != 0) return null;
        try
        {
            // For format 8, count is the byte count.
            if (data == 0 || format != 8) return null;
            var buffer = new byte[(int)count];
            Marshal.Copy(data, buffer, 0, buffer.Length);
            return buffer;
        }
        finally { if (data != 0) X11.XFree(data); }
    }

    public static string[] strings(nint window, string property)
    {
        // 64 longs caps the read at 256 bytes.
        var buffer = bytes(window, property, maxLongs: 64);
        if (buffer == null) return [];
        // RemoveEmptyEntries drops the trailing NUL and any empty items.
        return Encoding.UTF8.GetString(buffer)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Mode 0 replaces the whole property with exactly these atoms.
    /// </summary>
    public static void setAtoms(nint window, string property, params string[] values) =>
        X11.XChangeProperty(dpy, window, atom(property), atom("ATOM"), 32, 0,
            values.Select(atom).ToArray(), values.Length);

    private static double compositorCheckedAt = -100;
    private static bool compositorCached;

    // GetSelectionOwner is a round trip, so the answer is cached for 3 seconds.
    public static bool compositing
    {
        get
        {
            // Under Wayland a compositor is assumed and no X query is made.
            if (Session.isWayland) return true;
            double now = Clock.now();
            if (now - compositorCheckedAt > 3)
            {
                compositorCheckedAt = now;
                // The selection is per screen: _NET_WM_CM_S0 for screen 0.
                compositorCached = X11.XGetSelectionOwner(dpy, atom("_NET_WM_CM_S" + screen)) != 0;
            }
            return compositorCached;
        }
    }

    public readonly record struct Monitor(int x, int y, int width, int height, bool primary);
    private static double monitorsAt = -100;
    private static List<Monitor>? monitorsCache;

    // XRRGetMonitors is a round trip; the layout is cached for a second.
    public static List<Monitor> monitors()
    {
        double now = Clock.now();
        // Within a second every caller gets the same List instance.
        if (monitorsCache != null && now - monitorsAt < 1)
            return monitorsCache;
        monitorsCache = readMonitors();
        monitorsAt = now;
        return monitorsCache;
    }

    private static unsafe List<Monitor> readMonitors()
    {
        var result = new List<Monitor>();
        try
        {
            // true asks for active monitors only.
            nint list = X11.XRRGetMonitors(dpy, root, true, out int count);
            if (list != 0)
            {
                var mons = (X11.XRRMonitorInfo*)list;
                for (int i = 0; i < count; i++)
                    if (mons[i].width > 0 && mons[i].height > 0)
                        result.Add(new Monitor(mons[i].x, mons[i].y, mons[i].width, mons[i].height, mons[i].primary != 0));
                X11.XRRFreeMonitors(list);
            }
        }
        catch (Exception err) when (err is DllNotFoundException or EntryPointNotFoundException) { }
        // With no RandR or no usable monitor, one primary monitor covering the whole screen stands
        // in.
        if (result.Count == 0)
            result.Add(new Monitor(0, 0, X11.XDisplayWidth(dpy, screen), X11.XDisplayHeight(dpy, screen), true));
        // The primary monitor goes first.
        int primary = result.FindIndex(m => m.primary);
        // [A, B, P] becomes [P, A, B]; the others keep their order.
        if (primary > 0) { var p = result[primary]; result.RemoveAt(primary); result.Insert(0, p); }
        return result;
    }

    // Xft.dpi from the root window's resource database; 0 when unset.
    public static double xftDPI()
    {
        var buffer = bytes(root, "RESOURCE_MANAGER", maxLongs: 65536);
        if (buffer == null) return 0;
        // The first Xft.dpi line wins: "Xft.dpi: 96" gives 96. The invariant culture keeps '.' as
        // the decimal point in any locale.
        foreach (string line in Encoding.UTF8.GetString(buffer).Split('\n'))
            if (line.StartsWith("Xft.dpi:", StringComparison.Ordinal) &&
                double.TryParse(line["Xft.dpi:".Length..].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double dpi))
                return dpi;
        return 0;
    }

    public static (int x, int y, uint mask, bool overWindow) pointer()
    {
        // XQueryPointer returns false when the pointer is on another screen; that is reported as
        // over no window.
        if (!X11.XQueryPointer(dpy, root, out _, out nint child, out int rx, out int ry, out _, out _, out uint mask))
            return (0, 0, 0, false);
        return (rx, ry, mask, child != 0); // child != 0: the pointer is over a window
    }
}
