using DeskPet.Shell;

namespace DeskPet.Linux;

public static class Mouse {
    /// <summary>
    /// These are the Button1 and Button3 bits of the X pointer state.
    /// </summary>
    private const uint button1Mask = 1 << 8, button3Mask = 1 << 10;

    private static (int x, int y, uint mask, bool overWindow) last;
    private static double lastAt = -1;

    private static (int x, int y, uint mask, bool overWindow) query() {
        var now = Clock.now();
        // X is asked at most once every 4 ms, and calls in between get the last answer. Before the
        // first read, the answer is (0, 0) with no buttons down.
        if (now - lastAt > 0.004 && XDisplay.open()) {
            last = XDisplay.pointer();
            lastAt = now;
        }
        return last;
    }

    /// <summary>Under Wayland X cannot report a pointer that is over a native window; the
    /// compositor's answer stands in for it when there is one.</summary>
    public static (int x, int y) position() {
        var p = query();
        // overWindow is false when the pointer is over no X window.
        if (Session.isWayland && !p.overWindow && KWinBridge.cursorPixels() is { } c) return c;
        return (p.x, p.y);
    }

    public static bool leftDown => (query().mask & button1Mask) != 0;
    public static bool rightDown => (query().mask & button3Mask) != 0;
}
