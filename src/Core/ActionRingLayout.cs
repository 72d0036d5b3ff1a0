namespace DeskPet;

/// The action ring's geometry and its clock: the items on an arc around the pet, outside the hole
/// the pet shows through, turned (and, in a corner, shifted) so every item stays on its screen.
public sealed class ActionRingLayout
{
    /// Each bubble's radius (glyph and label both inside it) and the gap between it and the hole.
    public const double bubble = 27, gap = 22;
    /// The degrees between neighbours: six items make an arc of 160°, their bubbles just apart.
    public const double step = 32;
    public const double openDuration = 0.2, closeDuration = 0.25, stagger = 0.012;

    public sealed class Model
    {
        public List<RingItem> items = [];
        /// Each item's bubble centre from the ring's centre, in points, y up.
        public List<CGPoint> spots = [];
        public double hole = 58;

        /// The item whose bubble is at a window point (y down, as RingWindow's pixels go) around
        /// the ring's centre; null in the hole or outside every bubble.
        public int? index(CGPoint point, CGPoint center)
        {
            var d = new CGPoint(point.x - center.x, center.y - point.y);
            if (d.dist(CGPoint.zero) < hole) return null;
            for (var i = 0; i < spots.Count && i < items.Count; i++)
                if (d.dist(spots[i]) <= bubble) return i;
            return null;
        }
    }

    public Model model { get; } = new();
    public bool isOpen { get; private set; }
    /// How far the ring's centre sits from the pet's, non-zero only where no turn of the arc fits.
    public CGVector offset { get; private set; }
    public double orbit => model.hole + bubble + gap;
    /// The window's side: a whole number of points holding every bubble at any turn, with a little
    /// room for the shadows.
    public double side => 2 * Math.Ceiling(orbit + bubble + 5);

    private double openedAt = double.NegativeInfinity, closedAt = double.NegativeInfinity;

    public void open(CGPoint center, double inner, List<RingItem> items, IReadOnlyList<ScreenInfo> screens, double now)
    {
        model.items = items;
        model.hole = inner;
        (model.spots, offset) = place(center, items.Count, screens);
        isOpen = true;
        openedAt = now;
        closedAt = double.NegativeInfinity;
    }

    /// The arc points up when it can; otherwise it turns in 15° steps, nearer ones first, and the
    /// first turn that needs no shift wins. With none (a corner), the turn needing the least
    /// shift is taken and the ring's centre moves by that much.
    private (List<CGPoint>, CGVector) place(CGPoint center, int count, IReadOnlyList<ScreenInfo> screens)
    {
        if (count == 0 || screens.Count == 0) return (arc(90, count), CGVector.zero);
        var area = (screens.FirstOrDefault(s => s.frame.contains(center)) ?? screens.MinBy(s => distance(s.frame, center))!).workArea;
        (List<CGPoint> spots, CGVector shift)? best = null;
        for (var k = 0; k <= 12; k++)
            foreach (var turn in new[] { 90 - 15.0 * k, 90 + 15.0 * k }.Distinct())
            {
                var spots = arc(turn, count);
                var shift = shiftInto(spots, center, area);
                if (best == null || length(shift) < length(best.Value.shift)) best = (spots, shift);
                if (length(shift) == 0) return best.Value;
            }
        return best!.Value;
    }

    /// Item 0 on the left as seen along the arc's direction, then clockwise.
    private List<CGPoint> arc(double turn, int count) =>
        Enumerable.Range(0, count).Select(i =>
        {
            var a = (turn + (count - 1) / 2.0 * step - i * step) * Math.PI / 180;
            return new CGPoint(orbit * Math.Cos(a), orbit * Math.Sin(a));
        }).ToList();

    private static CGVector shiftInto(List<CGPoint> spots, CGPoint center, CGRect area)
    {
        double minX = center.x + spots.Min(s => s.x) - bubble, maxX = center.x + spots.Max(s => s.x) + bubble;
        double minY = center.y + spots.Min(s => s.y) - bubble, maxY = center.y + spots.Max(s => s.y) + bubble;
        static double fit(double lo, double hi, double min, double max) =>
            lo < min ? min - lo : hi > max ? max - hi : 0;
        return new(fit(minX, maxX, area.minX, area.maxX), fit(minY, maxY, area.minY, area.maxY));
    }

    private static double length(CGVector v) => Math.Sqrt(v.dx * v.dx + v.dy * v.dy);

    private static double distance(CGRect r, CGPoint p) =>
        length(new(Math.Max(0, Math.Max(r.minX - p.x, p.x - r.maxX)), Math.Max(0, Math.Max(r.minY - p.y, p.y - r.maxY))));

    /// The window's square, centred on the ring's centre (the pet's, unless shifted).
    public CGRect frame(CGPoint center) =>
        new(center.x + offset.dx - side / 2, center.y + offset.dy - side / 2, side, side);

    public void close(double now)
    {
        if (!isOpen) return;
        isOpen = false;
        closedAt = now;
    }

    public bool isOnScreen(double now) => isOpen || now < closedAt + closeDuration;
    public bool isAnimating(double now) => isOpen ? now < openedAt + openDuration : isOnScreen(now);

    /// How far item i has flown out, 0..1: each starts a little after the one before, and all
    /// are out by openDuration.
    public double opening(int i, double now)
    {
        var t = (isOpen ? now : Math.Min(now, closedAt)) - openedAt - stagger * i;
        return Math.Clamp(t / (openDuration - stagger * 5), 0, 1);
    }

    /// How far the spin shut has gone, 0..1; 0 while open.
    public double closing(double now) => isOpen ? 0 : Math.Clamp((now - closedAt) / closeDuration, 0, 1);
}
