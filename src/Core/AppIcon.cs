/*
 * Renders the app icon as PNG bytes at any square size with SkiaSharp. A raster surface is wrapped
 * in a CGContext and flipped so y points up. It is then scaled so every shape can be laid out on a
 * fixed 64-unit grid. The tile, ears, head, eyes, pupils and nose are filled back to front, and
 * the surface's snapshot is encoded.
 */
using SkiaSharp;

namespace DeskPet;

/// The app's icon, drawn rather than shipped: a cat's face on a rounded tile.
public static class AppIcon
{
    public static byte[] png(int size)
    {
        using var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        var ctx = new CGContext(surface.Canvas);
        // Drawn on a 64-point grid, y up.
        ctx.yUp(size);
        // Grid units become pixels by size / 64: at size 128 the scale is 2, so the tile at (2, 2,
        // 60, 60) covers pixels 4 to 124.
        ctx.scaleBy(size / 64.0, size / 64.0);
        ctx.fill(CGMutablePath.roundedRect(new CGRect(2, 2, 60, 60), 14, 14), new CGColor(0.98, 0.62, 0.33, 1));
        var ear = new CGColor(0.36, 0.26, 0.2, 1);
        ctx.fill(triangle(new(14, 36), new(18, 54), new(30, 44)), ear);
        ctx.fill(triangle(new(50, 36), new(46, 54), new(34, 44)), ear);
        ctx.fill(CGMutablePath.roundedRect(new CGRect(12, 12, 40, 36), 18, 16), ear);
        var eye = new CGColor(1, 0.95, 0.75, 1);
        ctx.fill(CGMutablePath.roundedRect(new CGRect(20, 28, 8, 8), 4, 4), eye);
        ctx.fill(CGMutablePath.roundedRect(new CGRect(36, 28, 8, 8), 4, 4), eye);
        var pupil = new CGColor(0.16, 0.11, 0.08, 1);
        ctx.fill(CGMutablePath.roundedRect(new CGRect(23, 29, 4, 6), 2, 2), pupil);
        ctx.fill(CGMutablePath.roundedRect(new CGRect(39, 29, 4, 6), 2, 2), pupil);
        ctx.fill(triangle(new(29, 23), new(35, 23), new(32, 19)), new CGColor(0.95, 0.55, 0.6, 1));
        using var data = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static CGMutablePath triangle(CGPoint a, CGPoint b, CGPoint c)
    {
        var p = new CGMutablePath();
        p.move(a); p.addLine(b); p.addLine(c); p.closeSubpath();
        return p;
    }
}
