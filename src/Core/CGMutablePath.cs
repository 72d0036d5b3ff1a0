using SkiaSharp;

namespace DeskPet;

/// A path in the painter's y-up coordinates, kept as a Skia path.
public sealed class CGMutablePath
{
    internal readonly SKPath path = new();

    public static CGMutablePath roundedRect(CGRect r, double rx, double ry)
    {
        var p = new CGMutablePath();
        p.path.AddRoundRect(new SKRect((float)r.minX, (float)r.minY, (float)r.maxX, (float)r.maxY), (float)rx, (float)ry);
        return p;
    }

    public void move(CGPoint p) => path.MoveTo((float)p.x, (float)p.y);
    public void addLine(CGPoint p) => path.LineTo((float)p.x, (float)p.y);
    public void closeSubpath() => path.Close();
    /// An ellipse filling the rect, as its own closed subpath.
    public void addEllipse(CGRect r) => path.AddOval(new SKRect((float)r.minX, (float)r.minY, (float)r.maxX, (float)r.maxY));
}
