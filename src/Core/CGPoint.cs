namespace DeskPet;

/// A point in world units (points, y up).
public readonly record struct CGPoint(double x, double y)
{
    public static readonly CGPoint zero = new(0, 0);

    public double dist(CGPoint o) => Math.Sqrt((x - o.x) * (x - o.x) + (y - o.y) * (y - o.y));
}
