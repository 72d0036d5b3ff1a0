namespace DeskPet;

/// Paints the action ring into its square window: a bubble with a glyph over a label per item, flying out from the centre as it opens and spinning inward as it shuts.
public static class ActionRingView
{
    /// The app's accent (Ui.accent), here as the core cannot reach Avalonia's colours.
    public static readonly CGColor accent = new(0xE0 / 255.0, 0x6C / 255.0, 0x2E / 255.0, 1);

    /// Labels are laid out once: TextLayout finds a face each time, too slow for every frame.
    private static readonly Dictionary<string, TextLayout> labels = [];

    /// Draws in the window's points, y down as RingWindow hands it over; flipped here to match the
    /// model's y-up spots.
    public static void draw(CGContext ctx, ActionRingLayout ring, int? hovered, bool dark, double now)
    {
        var side = ring.side;
        ctx.yUp(side);
        var center = new CGPoint(side / 2, side / 2);
        var closing = ring.closing(now);
        for (var i = 0; i < ring.model.items.Count && i < ring.model.spots.Count; i++)
        {
            var p = ring.opening(i, now);
            var alpha = p * (1 - closing);
            if (alpha <= 0) continue;
            var spot = ring.model.spots[i];
            // Out of the centre with a little overshoot; shutting, pulled in as they spin on by a
            // third of a turn.
            var reach = easeOutBack(p) * (1 - closing * closing);
            var (sin, cos) = Math.SinCos((-(1 - p) * 25 + closing * 120) * Math.PI / 180);
            var at = new CGPoint(center.x + reach * (spot.x * cos - spot.y * sin),
                                 center.y + reach * (spot.x * sin + spot.y * cos));
            var hot = i == hovered && ring.isOpen;
            var scale = (0.5 + 0.5 * p) * (1 - 0.4 * closing) * (hot ? 1.08 : 1);
            drawItem(ctx, ring.model.items[i], at, scale, alpha, hot, dark);
        }
    }

    private static void drawItem(CGContext ctx, RingItem item, CGPoint at, double scale, double alpha, bool hot, bool dark)
    {
        const double r = ActionRingLayout.bubble;
        var face = hot ? accent : dark ? CGColor.gray(0.17, 0.96) : CGColor.gray(0.99, 0.97);
        var ink = hot ? CGColor.gray(1, 1) : dark ? CGColor.gray(0.92, 1) : CGColor.gray(0.15, 1);
        ctx.saveGState();
        ctx.translateBy(at.x, at.y);
        ctx.scaleBy(scale, scale);

        var disc = new CGMutablePath();
        disc.addEllipse(CGPoint.zero, r, r);
        // The desktop's own picture is behind, so a soft shadow sets the bubble apart from it.
        ctx.saveGState();
        ctx.setShadow(new(0, -1.5), 6, CGColor.gray(0, 0.35 * alpha));
        ctx.setFillColor(face with { a = face.a * alpha });
        ctx.addPath(disc); ctx.fillPath();
        ctx.restoreGState();
        ctx.setStrokeColor(dark ? CGColor.gray(1, 0.14 * alpha) : CGColor.gray(0, 0.1 * alpha));
        ctx.setLineWidth(0.75);
        ctx.addPath(disc); ctx.strokePath();

        ctx.drawGlyph(item.glyph, new(0, 5), 17, ink, alpha);
        var label = labels.TryGetValue(item.label, out var l) ? l : labels[item.label] = TextLayout.make(item.label, 9.5, TextWeight.Semibold);
        label.draw(ctx, new(-r, label.height / 2 - 12), 2 * r, TextAlign.Center, ink, alpha: alpha);
        ctx.restoreGState();
    }

    private static double easeOutBack(double t)
    {
        const double s = 1.2;
        var u = t - 1;
        return 1 + u * u * ((s + 1) * u + s);
    }
}
