namespace DeskPet;

/// The desktop as the pet walks it: the screens' floors and the other windows' top edges. Asking
/// the desktop for every window costs round trips, so it is read at a pace: at once when the pet
/// needs live windows, every half second otherwise, every two when the pet has settled.
public sealed class World
{
    /// Something to stand on: a work area's bottom (window null) or the part of a window's top edge
    /// that no window in front of it covers.
    public readonly record struct Ledge(uint? window, double y, double minX, double maxX)
    {
        public bool spans(double x, double slack = 0) => x >= minX - slack && x <= maxX + slack;
    }

    private readonly IDesktop desktop;
    private List<ScreenInfo> screenList = [];
    private List<Ledge> ledgeList = [];
    private Dictionary<uint, CGRect> frames = [];
    private double windowsAt = double.NegativeInfinity, screensAt = double.NegativeInfinity;
    private (uint id, CGRect frame)? perchSeen;

    /// A top edge this close under the work area's top leaves the pet no room to stand on it.
    private const double headroom = 48;
    /// Shorter stretches than this are no place for a pet.
    private const double shortest = 36;

    public World(IDesktop desktop) => this.desktop = desktop;

    public IReadOnlyList<ScreenInfo> screens => screenList;
    /// Floors first, then the windows' ledges front to back.
    public IReadOnlyList<Ledge> ledges => ledgeList;
    /// When the window under the pet last moved (seconds, on update's clock).
    public double lastPerchMove { get; private set; } = double.NegativeInfinity;

    /// All the screens together, for walls and ceiling.
    public CGRect bounds { get; private set; } = new(0, 0, 1280, 800);

    public void update(double now, bool forceFresh, uint? keepPerch = null, bool stable = false)
    {
        var pace = stable ? 2.0 : 0.5;
        if (now - screensAt >= Math.Max(pace, 1) || screenList.Count == 0)
        {
            screenList = [.. desktop.screens()];
            screensAt = now;
            if (screenList.Count > 0)
            {
                double x0 = screenList.Min(s => s.frame.minX), y0 = screenList.Min(s => s.frame.minY);
                bounds = new(x0, y0, screenList.Max(s => s.frame.maxX) - x0, screenList.Max(s => s.frame.maxY) - y0);
            }
            windowsAt = double.NegativeInfinity;
        }
        if (forceFresh || now - windowsAt >= pace)
        {
            windowsAt = now;
            readWindows(desktop.windows());
        }
        else if (keepPerch is { } id) follow(id, desktop.windowFrame(id));
        if (keepPerch is { } p && frameOf(p) is { } f)
        {
            if (perchSeen is { } seen && seen.id == p && seen.frame != f) lastPerchMove = now;
            perchSeen = (p, f);
        }
        else perchSeen = null;
    }

    public CGRect? frameOf(uint id) => frames.TryGetValue(id, out var f) ? f : null;

    /// The ledge of that window (or floor, when null) the point stands on.
    public Ledge? support(CGPoint p, uint? window, double slack) =>
        ledgeList.Where(l => l.window == window && Math.Abs(l.y - p.y) < 1.5 && l.spans(p.x, slack))
                 .Select(l => (Ledge?)l).FirstOrDefault();

    /// The highest ledge crossed on the way down from `from` to `to`.
    public Ledge? landing(CGPoint from, CGPoint to, double slack) =>
        ledgeList.Where(l => l.y <= from.y + 0.01 && l.y >= to.y && l.spans(to.x, slack))
                 .OrderByDescending(l => l.y).Select(l => (Ledge?)l).FirstOrDefault();

    /// The floor under x, or the nearest one when x falls between screens.
    public Ledge floorAt(double x) => ledgeList.Where(l => l.window == null)
        .OrderBy(l => l.spans(x) ? 0 : Math.Min(Math.Abs(l.minX - x), Math.Abs(l.maxX - x)))
        .FirstOrDefault(new Ledge(null, 0, -1e6, 1e6));

    private void readWindows(IReadOnlyList<TrackedWindow> windows)
    {
        // Side-by-side screens at one height make one floor, so the pet can walk across.
        var list = screenList.GroupBy(s => s.workArea.minY)
            .SelectMany(g => join(g.Select(s => (s.workArea.minX, s.workArea.maxX))).Select(p => new Ledge(null, g.Key, p.a, p.b))).ToList();
        var front = new List<CGRect>();
        frames = [];
        foreach (var w in windows)
        {
            if (w.pid == desktop.myPID) continue;
            var f = w.frame;
            frames[w.id] = f;
            var pieces = join(screenList.Where(s => f.maxY > s.workArea.minY + 8 && f.maxY <= s.workArea.maxY - headroom)
                .Select(s => (Math.Max(f.minX, s.workArea.minX), Math.Min(f.maxX, s.workArea.maxX))));
            // A window in front hides the edge where it crosses it (or sits right on it).
            foreach (var c in front.Where(c => c.minY <= f.maxY + 2 && c.maxY > f.maxY))
                pieces = [.. pieces.SelectMany(p => (IEnumerable<(double a, double b)>)[(p.a, Math.Min(p.b, c.minX)), (Math.Max(p.a, c.maxX), p.b)])];
            list.AddRange(pieces.Where(p => p.b - p.a >= shortest).Select(p => new Ledge(w.id, f.maxY, p.a, p.b)));
            front.Add(f);
        }
        ledgeList = list;
    }

    /// Overlapping or touching stretches as one.
    private static List<(double a, double b)> join(IEnumerable<(double a, double b)> spans)
    {
        var list = new List<(double a, double b)>();
        foreach (var p in spans.Where(p => p.b > p.a).OrderBy(p => p.a))
            if (list.Count > 0 && p.a <= list[^1].b + 1) list[^1] = (list[^1].a, Math.Max(list[^1].b, p.b));
            else list.Add(p);
        return list;
    }

    /// Between full reads the perch alone is asked for, and its ledges move with it.
    private void follow(uint id, CGRect? now)
    {
        if (frameOf(id) is not { } old) return;
        if (now is not { } f) { frames.Remove(id); ledgeList.RemoveAll(l => l.window == id); return; }
        if (f == old) return;
        frames[id] = f;
        double dx = f.minX - old.minX, dy = f.maxY - old.maxY;
        ledgeList = [.. ledgeList.Select(l => l.window != id ? l
            : l with { y = l.y + dy, minX = Math.Max(f.minX, l.minX + dx), maxX = Math.Min(f.maxX, l.maxX + dx) })
            .Where(l => l.maxX - l.minX >= shortest)];
    }
}
