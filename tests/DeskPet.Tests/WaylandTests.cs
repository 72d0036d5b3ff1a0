/*
 * Tests the KWin bridge used on Wayland: it loads its script and maps KWin's reported windows and
 * cursor into X pixels and world frames, it fails cleanly when KWin is missing or refuses scripts,
 * and it ignores a malformed report. The Desk helper supplies the session and records the calls
 * made to it.
 */
using DeskPet.Linux;

namespace DeskPet.Tests;

public class WaylandTests
{
    /// <summary>
    /// Builds a report holding one window at (x, 20) sized 100×50 and one screen; x is inserted
    /// raw, so a quoted value makes it a JSON string.
    /// </summary>
    static string report(string id, string x, int sw = 640, int sh = 400) => $$"""
        {"windows":[{"id":"{{id}}","x":{{x}},"y":20,"w":100,"h":50,"pid":0,"cls":"kate","active":true}],"screens":[[0,0,{{sw}},{{sh}}]]}
        """;

    [Fact]
    public void bridgeJoinsOnKDE()
    {
        if (Desk.run<WaylandTests>("wayland", "KDE")) return;
        Assert.True(XDisplay.open());
        KWinBridge.start();
        Assert.True(Desk.waitFor(() => Desk.calls.Contains("/0 org.kde.kwin.Script.run")), Desk.calls);
        Assert.Matches(@"loadScript \S+/deskfloof-kwin\.js deskfloof", Desk.calls);
        // KWin's logical pixels are half the X ones here, as on a 200% screen.
        var m = XDisplay.monitors()[0];
        // The screen is reported at half the monitor size, so KWin's window at (10, 20, 100, 50)
        // becomes (20, 40, 200, 100) in X pixels, and cursor (5, 6) becomes (10, 12).
        Assert.True(Desk.bridge("windows", report("a1", "10", m.width / 2, m.height / 2)));
        Assert.True(Desk.bridge("cursor", "[5,6]"));
        var coords = new Coords();
        coords.refresh();
        var w = Assert.Single(new LinuxDesktop(coords).windows());
        Assert.Equal(coords.toWorld(m.x + 20, m.y + 40, 200, 100), w.frame);
        Assert.Equal((m.x + 10, m.y + 12), KWinBridge.cursorPixels());
        // A working bridge leaves no note saying following windows is unavailable; a failed one
        // gives a note.
        Assert.Null(OS.followUnavailableNote("cat"));
        KWinBridge.stop();
        Assert.EndsWith("unloadScript deskfloof\n", Desk.calls);
    }

    [Theory]
    [InlineData("--no-kwin")]
    [InlineData("--refuse-scripts")]
    public void bridgeFailsToTheBottomOfTheScreen(string stub)
    {
        if (Desk.run<WaylandTests>("wayland", "KDE", stub)) return;
        KWinBridge.start();
        Assert.True(Desk.waitFor(() => KWinBridge.failed));
        Assert.DoesNotContain("Script.run", Desk.calls);
        Assert.Empty(new LinuxDesktop(new Coords()).windows());
        Assert.NotNull(OS.followUnavailableNote("cat"));
    }

    [Fact]
    public void badReportKeepsTheLastOne()
    {
        using var home = new TempHome();
        home.applyToProcess();
        KWinBridge.receiveWindows(report("good", "10"));
        // A non-numeric x makes the report unusable, so the earlier good snapshot stays.
        KWinBridge.receiveWindows(report("bad", "\"ten\""));
        Assert.Equal("good", Assert.Single(KWinBridge.snapshot.windows).key);
    }
}
