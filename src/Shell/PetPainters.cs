/*
 * Paints a single resting pet onto a Skia canvas for static views such as the activation screen's
 * sprites.
 */
using DeskPet.Linux;
using SkiaSharp;

namespace DeskPet.Shell;

/// Painters for Skia views: draw a pet straight onto an `SKCanvas`.
public static class PetPainters
{
    /// One still pet, sitting, with its feet on the bottom edge of the view.
    public static void still(SKCanvas canvas, Avalonia.Size size, PetProfile profile, double zoom)
    {
        var state = new CatRenderState { pose = CatPose.sit, time = 0.6, look = new(0.3, 0.1) };
        // Every breed is drawn at size 1 and scaled by its own shape, so side-by-side pets share one
        // comparable box.
        var p = profile; p.size = 1;
        // Dividing by the breed's shape scale, floored at 1, evens out large breeds. For example,
        // zoom 1.15 gives k = 1.6675 at shape scale 1 and about 1.28 at 1.3, and shapes below 1
        // are not enlarged.
        var k = 1.45 * zoom / Math.Max(1, profile.breed.shape.scale);
        var cg = new CGContext(canvas);
        cg.translateBy(size.Width / 2 + 4, size.Height - 6);   // feet rest on the bottom edge
        cg.scaleBy(k, -k);                                     // then the painter's own y-up
        CatRenderer.draw(cg, p, state);
    }
}
