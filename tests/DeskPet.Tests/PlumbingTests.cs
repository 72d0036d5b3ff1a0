using System.Diagnostics;
using Avalonia.Headless.XUnit;
using DeskPet.Linux;

namespace DeskPet.Tests;

/// The platform plumbing: the single-instance socket, the launcher files, links, and the X server's
/// monitors, work areas, scale and windows.
public class PlumbingTests
{
    [Fact]
    public void secondClaimAsksTheFirstToShow()
    {
        using var home = new TempHome();
        home.applyToProcess();
        // The first claim in a fresh home wins and the second is refused; listen must then receive
        // the show request left by that second claim within five seconds.
        Assert.True(SingleInstance.claim());
        Assert.False(SingleInstance.claim());
        using var shown = new ManualResetEventSlim();
        SingleInstance.listen(shown.Set);
        Assert.True(shown.Wait(5000));
    }

    [Fact]
    public void appImageRunWritesLauncherAndFollowsLaunchAtLogin()
    {
        using var home = new TempHome();
        home.applyToProcess();
        // The path contains a space, so the menu entry's Exec line has to quote it.
        Environment.SetEnvironmentVariable("APPIMAGE", "/opt/My Apps/Deskfloof.AppImage");
        try
        {
            DesktopIntegration.install();
            var menu = File.ReadAllText(Path.Combine(home.data, "applications", "deskfloof.desktop"));
            Assert.Contains("Exec=\"/opt/My Apps/Deskfloof.AppImage\"", menu);
            var icon = File.ReadAllBytes(Path.Combine(home.data, "icons", "hicolor", "256x256", "apps", "deskfloof.png"));
            // The first four bytes must be the PNG signature.
            Assert.Equal("\x89PNG", System.Text.Encoding.Latin1.GetString(icon, 0, 4));
            // In a PNG the IHDR width sits at byte 16 as a big-endian integer, so this checks the
            // icon really is 256 pixels wide.
            Assert.Equal(256, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(icon.AsSpan(16)));
            var autostart = Path.Combine(home.config, "autostart", "deskfloof.desktop");
            // No autostart entry exists until launch at login is switched on, and switching it off
            // removes the file again.
            Assert.False(File.Exists(autostart));
            OS.launchAtLogin = true;
            Assert.True(OS.launchAtLogin);
            Assert.Contains("X-GNOME-Autostart-enabled=true", File.ReadAllText(autostart));
            OS.launchAtLogin = false;
            Assert.False(File.Exists(autostart));
        }
        finally { Environment.SetEnvironmentVariable("APPIMAGE", null); }
    }

    [Fact]
    public void linksOpenThroughXdgOpenWithoutTheBundlesEnvironment()
    {
        using var home = new TempHome();
        var bin = Directory.CreateDirectory(Path.Combine(home.root, "bin")).FullName;
        var said = Path.Combine(home.root, "said");
        // The stub shell script writes its first argument and then its whole environment to a
        // temporary file and renames it, so the file appears all at once rather than half written.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\n{{ echo \"$1\"; env; }} > {said}.tmp; mv {said}.tmp {said}\n");
        // Mode 755 (rwxr-xr-x) makes the stub executable.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub directory is put first on PATH so it shadows any real xdg-open.
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");
        Environment.SetEnvironmentVariable("APPDIR", "/tmp/.mount_X");
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", "/tmp/.mount_X/usr/share:/usr/share");
        try
        {
            OS.openURL("https://example.com/a");
            // The link opens in another process, so this polls for up to 100 × 50 ms = 5 s.
            for (var i = 0; i < 100 && !File.Exists(said); i++) Thread.Sleep(50);
            var lines = File.ReadAllLines(said);
            Assert.Equal("https://example.com/a", lines[0]);
            // APPDIR must not reach the opened program, and XDG_DATA_DIRS must lose the entries
            // under the bundle mount while keeping /usr/share.
            Assert.DoesNotContain(lines, l => l.StartsWith("APPDIR="));
            Assert.Contains("XDG_DATA_DIRS=/usr/share", lines);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("APPDIR", null);
            Environment.SetEnvironmentVariable("XDG_DATA_DIRS", null);
        }
    }

    [Fact]
    public void scaleFollowsDpiInQuarterStepsUnlessOverridden()
    {
        // A DPI of 0 gives 1; 120/96 gives 1.25; 108/96 = 1.125 still gives 1; 20 gives 0.5.
        Assert.Equal(1, Coords.scaleFromDPI(0));
        Assert.Equal(1.25, Coords.scaleFromDPI(120));
        Assert.Equal(1, Coords.scaleFromDPI(108));
        Assert.Equal(0.5, Coords.scaleFromDPI(20));
        // DESKFLOOF_SCALE wins over the DPI: 96 would give 1, but the override gives 1.5.
        Environment.SetEnvironmentVariable("DESKFLOOF_SCALE", "1.5");
        try { Assert.Equal(1.5, Coords.scaleFromDPI(96)); }
        finally { Environment.SetEnvironmentVariable("DESKFLOOF_SCALE", null); }
    }

    [AvaloniaFact]
    public void coordsFollowTheMonitorAndXftDpi()
    {
        Assert.True(XDisplay.open());
        var m = XDisplay.monitors()[0];
        // The test X server's first monitor is 1280×800 at the origin.
        Assert.Equal((0, 0, 1280, 800), (m.x, m.y, m.width, m.height));
        // Sets Xft.dpi to 144 on the root window's resource database, which is 144/96 = 1.5.
        xprop("-f", "RESOURCE_MANAGER", "8s", "-set", "RESOURCE_MANAGER", "Xft.dpi:\t144\n");
        try
        {
            var coords = new Coords();
            coords.refresh();
            Assert.Equal(1.5, coords.scale);
            // X pixel (0, 800), the bottom-left corner, maps to world (0, 0), so world y runs
            // upward from the bottom of the screen.
            Assert.Equal(new CGPoint(0, 0), coords.toWorld(0, 800));
        }
        finally { xprop("-remove", "RESOURCE_MANAGER"); }
    }

    [AvaloniaFact]
    public void workAreasPreferGtkThenStrutsThenWorkarea()
    {
        Assert.True(XDisplay.open());
        var mons = new List<XDisplay.Monitor> { new(0, 0, 1280, 800, true) };
        var dock = new LayeredWindow(10, 10);
        try
        {
            set(XDisplay.root, "_NET_WORKAREA", [0, 0, 1280, 770]);
            // With only _NET_WORKAREA set, its height of 770 is used as it stands.
            Assert.Equal(new WorkAreas.Rect(0, 0, 1280, 770), WorkAreas.compute(mons)[0]);
            set(dock.handle, "_NET_WM_STRUT_PARTIAL", [0, 0, 0, 40, 0, 0, 0, 0, 0, 0, 0, 1279]);
            set(XDisplay.root, "_NET_CLIENT_LIST", [dock.handle]);
            // A dock strut reserving 40 pixels at the bottom across x 0..1279 gives 800 − 40 =
            // 760, which beats _NET_WORKAREA.
            Assert.Equal(new WorkAreas.Rect(0, 0, 1280, 760), WorkAreas.compute(mons)[0]);
            set(XDisplay.root, "_GTK_WORKAREAS_D0", [0, 30, 1280, 770]);
            // GTK's per-desktop work area wins over both the strut and _NET_WORKAREA.
            Assert.Equal(new WorkAreas.Rect(0, 30, 1280, 770), WorkAreas.compute(mons)[0]);
        }
        finally
        {
            // The root properties are set to zero length and the dock window is closed, so later
            // tests on the same server see no leftovers.
            foreach (var p in new[] { "_NET_WORKAREA", "_NET_CLIENT_LIST", "_GTK_WORKAREAS_D0" }) set(XDisplay.root, p, []);
            dock.Dispose();
        }
    }

    [AvaloniaFact]
    public void layeredWindowShowsWhereItIsPut()
    {
        Assert.True(XDisplay.open());
        using var w = new LayeredWindow(50, 40);
        w.moveTo(100, 120);
        w.draw(c => c.Clear(SkiaSharp.SKColors.Red));
        w.show();
        Assert.NotEqual(0, X11.XGetWindowAttributes(XDisplay.dpy, w.handle, out var a));
        Assert.Equal((int)X11.MapState.IsViewable, a.map_state);
        // The server must report the window viewable at the position and size it was given.
        Assert.Equal((100, 120, 50, 40), (a.x, a.y, a.width, a.height));
        w.hide();
    }

    /// <summary>
    /// Replaces a whole property (mode 0) with 32-bit CARDINAL values.
    /// </summary>
    private static void set(nint window, string property, nint[] values) =>
        X11.XChangeProperty(XDisplay.dpy, window, XDisplay.atom(property), XDisplay.atom("CARDINAL"), 32, 0, values, values.Length);

    /// <summary>
    /// Every call targets the root window, with the caller's arguments following -root.
    /// </summary>
    private static void xprop(params string[] args)
    {
        var info = new ProcessStartInfo("xprop") { ArgumentList = { "-root" } };
        foreach (var a in args) info.ArgumentList.Add(a);
        Process.Start(info)!.WaitForExit();
    }
}
