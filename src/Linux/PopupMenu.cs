/*
 * Shows one menu at a time at the pointer. show closes any previous menu and then builds a new
 * one, which sizes itself from its labels, places a shadowed LayeredWindow on the pointer's screen
 * and puts the full-screen click catcher behind it. A click on an actionable entry, or a click on
 * the catcher, goes through close. close tears down the catcher, the window and the alwaysAbove
 * slot, then reports back through onClosed exactly once.
 */
using DeskPet.Shell;

namespace DeskPet.Linux;

/// <summary>The pet's own menu: the Shell's entries drawn on a borderless window at the cursor,
/// with the click catcher behind it so a click elsewhere on the desktop closes it.</summary>
internal sealed partial class PopupMenu {
    private static PopupMenu? current;

    public static void show(IReadOnlyList<MenuEntry> entries, Action onClosed) {
        // The old menu's onClosed runs before the new menu exists.
        current?.close();
        try {
            current = new PopupMenu(entries, onClosed);
        } catch (Exception e) {
            Log.error("popup menu", e);
            // If building the menu throws, the caller still gets its close callback, just as if
            // the menu had opened and closed.
            onClosed();
        }
    }

    private const double itemHeight = 28, separatorHeight = 9, padding = 5;
    private const double sidePadding = 14, margin = 10, radius = 8, fontSize = 13;

    private readonly IReadOnlyList<MenuEntry> entries;
    private readonly Action onClosed;
    private readonly Coords coords = new();
    private readonly LayeredWindow win;
    private readonly List<TextLayout?> labels;
    private readonly CGSize body;
    private int? hovered;
    private bool closed;

    private PopupMenu(IReadOnlyList<MenuEntry> entries, Action onClosed) {
        this.entries = entries;
        this.onClosed = onClosed;
        coords.refresh();
        labels = entries.Select(e => e.title is { } s
            ? TextLayout.make(s, fontSize, e.action == null ? TextWeight.Semibold : TextWeight.Normal, double.MaxValue)
            : null
        ).ToList();
        // An entry without an action reads as a heading.
        var width = 170.0;
        // Height starts at the top margin, then adds 28 per item and 9 per separator. For example,
        // three items and one separator give 10+84+9 = 103 points.
        var height = margin;
        foreach (var (e, label) in entries.Zip(labels)) {
            height += e.title == null ? separatorHeight : itemHeight;
            // The width is the widest label plus one item height of room, but never less than 170.
            if (label != null) width = Math.Max(width, Math.Ceiling(label.width) + itemHeight);
        }
        body = new CGSize(width, height);

        // A shadow needs room past the rectangle, and the window is only as large as that.
        var pw = (int)Math.Ceiling((width + 20) * coords.scale);
        // The extra 20 points are a 10-point margin on each side. At scale 2, a 170×103 body
        // becomes a 380×246 pixel window.
        var ph = (int)Math.Ceiling((height + 20) * coords.scale);
        win = new LayeredWindow(pw, ph);
        var (cx, cy) = Mouse.position();
        var screen = XDisplay.monitors().FirstOrDefault(m =>
            cx >= m.x && cx < m.x + m.width && cy >= m.y && cy < m.y + m.height);
        // When the pointer is on no monitor, FirstOrDefault yields a zeroed entry, so the width
        // test picks the first monitor instead.
        if (screen.width == 0) screen = XDisplay.monitors()[0];
        var inset = (int)Math.Ceiling(margin * coords.scale);
        // The body's left edge lands 2 pixels right of the pointer. The clamp keeps the body,
        // though not the shadow margin, inside the screen horizontally.
        var x = Math.Clamp(cx - inset + 2, screen.x - inset, screen.x + screen.width - pw + inset);
        var y = cy - inset + 2;
        // If the body would run past the screen bottom, the menu flips above the pointer, ending
        // about 2 pixels above it.
        if (y + ph - inset > screen.y + screen.height) y = cy - ph + inset - 2;
        // The body is then kept from going above the screen's top edge.
        y = Math.Max(screen.y - inset, y);
        win.moveTo(x, y);
        // Only the body takes input, so clicks on the transparent shadow margin fall through.
        win.setHitArea(new PixelRect(inset, inset, (int)Math.Ceiling(width * coords.scale),
                                     (int)Math.Ceiling(height * coords.scale)));
        win.onMouseMove = (mx, my) => setHovered(indexAt(mx, my));
        win.onMouseLeave = () => setHovered(null);
        // A release on a heading or separator does nothing. For an action, the menu closes first,
        // so onClosed has run before the action starts.
        win.onLeftUp = (mx, my) => {
            if (indexAt(mx, my) is { } i && entries[i].action is { } action) {
                close();
                action();
            }
        };
        redraw();
        // The catcher first, then the menu kept above it.
        ClickCatcher.shared.show(IntPtr.Zero, close);
        win.show();
        LayeredWindow.alwaysAbove = win;
        win.bringToTop();
    }

    /// <summary>
    /// Rounds up, the same way the window and hit-area sizes are rounded.
    /// </summary>
    private int px(double points) => (int)Math.Ceiling(points * coords.scale);

    private void setHovered(int? i) {
        // This skips a redraw when nothing changed, and skips it entirely once the window has been
        // disposed.
        if (i == hovered || closed) return;
        hovered = i;
        redraw();
    }

    /// <summary>Closes the menu once; later calls do nothing.</summary>
    private void close() {
        if (closed) return;
        closed = true;
        // These two checks clear the static slots only if they still point at this menu.
        if (current == this) current = null;
        if (LayeredWindow.alwaysAbove == win) LayeredWindow.alwaysAbove = null;
        ClickCatcher.shared.hide();
        win.hide();
        win.Dispose();
        onClosed();
    }
}
