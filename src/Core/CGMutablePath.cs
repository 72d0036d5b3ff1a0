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
    public void addQuadCurve(CGPoint control, CGPoint to) => path.QuadTo((float)control.x, (float)control.y, (float)to.x, (float)to.y);
    public void addCurve(CGPoint c1, CGPoint c2, CGPoint to) => path.CubicTo((float)c1.x, (float)c1.y, (float)c2.x, (float)c2.y, (float)to.x, (float)to.y);

    /// An ellipse turned by `angle` radians about its centre: the pet's bodies and heads tilt.
    public void addEllipse(CGPoint center, double rx, double ry, double angle = 0)
    {
        using var oval = new SKPath();
        oval.AddOval(new SKRect((float)(center.x - rx), (float)(center.y - ry), (float)(center.x + rx), (float)(center.y + ry)));
        path.AddPath(oval, SKMatrix.CreateRotation((float)angle, (float)center.x, (float)center.y));
    }
}
