/*
 * Lets SkiaSharp drawing code paint an Avalonia control. Render queues a custom draw operation
 * that carries the current size and the painter. The renderer later runs that operation on a
 * leased Skia canvas.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace DeskPet.Shell;

/// A control painted by `painter` on Avalonia's own Skia canvas; `animated` repaints it every frame
/// while it is on screen.
public class SkiaView : Control
{
    public Action<SKCanvas, Size>? painter;
    public bool animated;

    public override void Render(DrawingContext context)
    {
        context.Custom(new Operation(new Rect(Bounds.Size), painter));
        // The frame callback invalidates the control, which runs Render again and requests the
        // next frame; the loop lasts until animated is cleared or the control leaves its top
        // level.
        if (animated) TopLevel.GetTopLevel(this)?.RequestAnimationFrame(_ => InvalidateVisual());
    }

    private sealed class Operation(Rect bounds, Action<SKCanvas, Size>? painter) : ICustomDrawOperation
    {
        public Rect Bounds => bounds;
        public bool HitTest(Point p) => false;
        /// <summary>
        /// Never equal to another operation, so the renderer always redraws instead of reusing the
        /// last frame.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose() { }

        public void Render(ImmediateDrawingContext context)
        {
            // Draws nothing when no painter is set or the rendering backend is not Skia.
            if (painter == null || context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } feature) return;
            using var lease = feature.Lease();
            var canvas = lease.SkCanvas;
            // Save, clip and Restore keep the painter inside the control's bounds and undo any
            // transform or clip it leaves on the shared canvas.
            canvas.Save();
            canvas.ClipRect(new SKRect(0, 0, (float)bounds.Width, (float)bounds.Height));
            painter(canvas, bounds.Size);
            canvas.Restore();
        }
    }
}
