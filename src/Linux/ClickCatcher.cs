namespace DeskPet.Linux;

/// <summary>An invisible window over every screen that hears the next button press outside the
/// app's own windows and then hides itself. Override-redirect, so no window manager decorates
/// or focuses it.</summary>
internal sealed class ClickCatcher {
    public static readonly ClickCatcher shared = new();

    private nint window;
    private Action? onClick;
    private bool visible;

    /// <summary>Covers the union of all screens; given a window, the catcher is restacked
    /// directly below it.</summary>
    public void show(nint above, Action? onClick) {
        // Without a display nothing is shown, and onClick never fires.
        if (!XDisplay.open()) return;
        this.onClick = onClick;
        ensureWindow();
        var monitors = XDisplay.monitors();
        var x = monitors.Min(m => m.x);
        var y = monitors.Min(m => m.y);
        // The union of every screen, not just the first.
        var right = monitors.Max(m => m.x + m.width);
        var bottom = monitors.Max(m => m.y + m.height);
        X11.XMoveResizeWindow(XDisplay.dpy, window, x, y, (uint)(right - x), (uint)(bottom - y));
        // The window is mapped only when hidden; showing it again just resizes and restacks it.
        if (!visible) X11.XMapRaised(XDisplay.dpy, window);
        visible = true;
        // XRestackWindows places the second window directly below the first.
        if (above != 0) X11.XRestackWindows(XDisplay.dpy, new[] { above, window }, 2);
        X11.XFlush(XDisplay.dpy);
    }

    public void hide() {
        if (!visible) return;
        visible = false;
        // The handler is dropped so that an event arriving after hiding cannot call it.
        onClick = null;
        X11.XUnmapWindow(XDisplay.dpy, window);
        X11.XFlush(XDisplay.dpy);
    }

    /// <summary>Created once, on first use: a transparent 32-bit window under Wayland when one
    /// is available, an input-only window otherwise.</summary>
    private void ensureWindow() {
        if (window != 0) return;
        var dpy = XDisplay.dpy;
        var a = new X11.XSetWindowAttributes { override_redirect = 1, event_mask = X11.ButtonPressMask };
        // A 32-bit window with a zero background is transparent. Class 2 below is InputOnly, which
        // needs no colormap or background.
        if (Session.isWayland && XDisplay.hasArgb) {
            a.colormap = XDisplay.argbColormap;
            a.background_pixel = 0;
            a.border_pixel = 0;
            window = X11.XCreateWindow(dpy, XDisplay.root, 0, 0, 1, 1, 0, 32, X11.InputOutput,
                                       XDisplay.argb.visual, X11.CWOverrideRedirect | X11.CWColormap |
                                                             X11.CWBackPixel | X11.CWBorderPixel |
                                                             X11.CWEventMask, ref a);
        } else {
            window = X11.XCreateWindow(dpy, XDisplay.root, 0, 0, 1, 1, 0, X11.CopyFromParent, 2,
                                       IntPtr.Zero, X11.CWOverrideRedirect | X11.CWEventMask, ref a);
        }
        XDisplay.listen(window, ev => {
            if (ev.type != X11.ButtonPress) return;
            // The handler is copied first because hide clears it. Hiding before the call lets the
            // handler show the catcher again.
            var handler = onClick;
            hide();
            handler?.Invoke();
        });
    }
}
