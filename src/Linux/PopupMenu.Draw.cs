/*
 * Maps pointer pixels to menu rows and paints the popup menu. indexAt turns a screen pixel into
 * points inside the body, then asks rowAt, which walks the rows downward from the top padding
 * using rowHeight. redraw paints in points on a scaled, y-up canvas: first the shadowed rounded
 * body and its border, then each row from the top, using the same heights so hits line up with
 * what shows. A null label marks a separator row, and the hovered row gets the accent highlight
 * unless it is a heading.
 */
using DeskPet.Shell;

namespace DeskPet.Linux;

internal sealed partial class PopupMenu {
    /// <summary>The entry under a screen pixel; null off the body.</summary>
    private int? indexAt(int x, int y) {
        // Example: window x 100, scale 2, margin 10: pixel x 140 gives 40 / 2 - 10 = 10 points
        // into the body.
        var bx = (x - win.x) / coords.scale - margin;
        var by = (y - win.y) / coords.scale - margin;
        // Only x is bounds-checked here; rowAt gives null for y above or below the rows.
        return bx < 0 || bx >= body.width ? null : rowAt(entries, by);
    }

    private static double rowHeight(MenuEntry e) => e.title == null ? separatorHeight : itemHeight;

    /// <summary>The row at a height below the body's top edge, in points; null in the padding
    /// above and below the rows. Drawing walks the rows the same way, so hits match what shows.</summary>
    internal static int? rowAt(IReadOnlyList<MenuEntry> entries, double y) {
        var top = padding;
        for (var i = 0; i < entries.Count; i++) {
            var h = rowHeight(entries[i]);
            // The range is half-open, so a y exactly on a boundary belongs to the next row.
            if (y >= top && y < top + h) return i;
            top += h;
        }
        return null;
    }

    private void redraw() {
        var dark = OS.isDarkTheme;
        var accent = new CGColor(Ui.accent.R / 255.0, Ui.accent.G / 255.0, Ui.accent.B / 255.0, 1);
        win.draw(canvas => {
            canvas.Scale((float)coords.scale);
            var ctx = new CGContext(canvas);
            var height = win.height / coords.scale;
            // Height is the window's height in points, so after this y counts up from its bottom
            // edge.
            ctx.yUp(height);
            // The body sits margin points in from the window's top-left, its shadow in the margin.
            var bodyTop = height - margin;
            var rect = new CGRect(margin, bodyTop - body.height, body.width, body.height);
            var shape = CGMutablePath.roundedRect(rect, radius, radius);
            ctx.saveGState();
            // The shadow is set inside the saved state, so only the body fill casts it, not the
            // border or rows.
            ctx.setShadow(new CGSize(0, -2), 12, CGColor.gray(0, dark ? 0.5 : 0.28));
            ctx.setFillColor(dark ? CGColor.gray(0.16, 0.98) : CGColor.gray(0.985, 0.98));
            ctx.addPath(shape);
            ctx.fillPath();
            ctx.restoreGState();
            ctx.setStrokeColor(dark ? CGColor.gray(1, 0.12) : CGColor.gray(0, 0.12));
            // One point divided by the scale gives one device pixel once the canvas is scaled.
            ctx.setLineWidth(1 / coords.scale);
            ctx.addPath(shape);
            ctx.strokePath();

            var top = bodyTop - padding;
            for (var i = 0; i < entries.Count; i++) {
                var h = rowHeight(entries[i]);
                if (labels[i] is not { } label) {
                    // A hairline across the middle of the separator's row.
                    var line = new CGMutablePath();
                    line.move(new CGPoint(margin + sidePadding / 2, top - h / 2));
                    line.addLine(new CGPoint(margin + body.width - sidePadding / 2, top - h / 2));
                    ctx.setStrokeColor(dark ? CGColor.gray(1, 0.14) : CGColor.gray(0, 0.12));
                    ctx.addPath(line);
                    ctx.strokePath();
                } else {
                    // Entries without an action are headings: muted ink and never highlighted.
                    var heading = entries[i].action == null;
                    var hot = i == hovered && !heading;
                    if (hot) {
                        var row = new CGRect(margin + padding, top - h, body.width - 2 * padding, h);
                        ctx.setFillColor(accent);
                        ctx.addPath(CGMutablePath.roundedRect(row, radius - padding + 2, radius - padding + 2));
                        ctx.fillPath();
                    }
                    var ink = hot ? CGColor.gray(1, 1)
                        : heading ? CGColor.gray(dark ? 0.62 : 0.45, 1)
                        : CGColor.gray(dark ? 0.93 : 0.1, 1);
                    // Vertically centres the label in its row: (h - label.height) / 2 below the
                    // row's top.
                    label.draw(ctx, new CGPoint(margin + sidePadding, top - (h - label.height) / 2),
                        body.width - 2 * sidePadding, TextAlign.Left, ink);
                }
                top -= h;
            }
        });
    }
}
