namespace DeskPet;

/// A rectangle with a bottom-left origin, in the y-up world.
public readonly record struct CGRect(double minX, double minY, double width, double height)
{
    public double maxX => minX + width;
    public double maxY => minY + height;

    /// The max edges are outside, so rects that only touch never both contain a point.
    public bool contains(CGPoint p) => p.x >= minX && p.x < maxX && p.y >= minY && p.y < maxY;

    public CGRect insetBy(double dx, double dy) => new(minX + dx, minY + dy, width - 2 * dx, height - 2 * dy);
}
