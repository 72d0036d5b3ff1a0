using DeskPet.Linux;
using DeskPet.Shell;
using SkiaSharp;

namespace DeskPet.Tests;

public class RingTests
{
    private static readonly List<ScreenInfo> screens = [new(new(0, 0, 1280, 800), new(0, 0, 1280, 770))];

    private static ActionRingLayout opened(CGPoint pet)
    {
        var ring = new ActionRingLayout();
        ring.open(pet, 58, Enumerable.Range(0, 6).Select(i => new RingItem(i, "★", $"A{i}", () => { })).ToList(), screens, 0);
        return ring;
    }

    /// Item i's bubble centre as RingWindow sees it: window points, y down.
    private static CGPoint onItem(ActionRingLayout ring, int i, double dx = 0) =>
        new(ring.side / 2 + ring.model.spots[i].x + dx, ring.side / 2 - ring.model.spots[i].y);

    [Fact]
    public void eachItemIsHitWhereItIsDrawnAndTheHoleIsNot()
    {
        var ring = opened(new(640, 100));
        var center = new CGPoint(ring.side / 2, ring.side / 2);
        // Room all round: the arc stands over the pet.
        Assert.All(ring.model.spots, s => Assert.True(s.y > 0));
        for (var i = 0; i < 6; i++) Assert.Equal(i, ring.model.index(onItem(ring, i), center));
        Assert.Null(ring.model.index(new(center.x, center.y - 50), center));
        Assert.Null(ring.model.index(new(center.x, center.y + 100), center));

        // Drawn into the window as RingWindow does (y down, unflipped), the hovered bubble is
        // the accent where the hit test finds item 2, and the others are not.
        using var surface = SKSurface.Create(new SKImageInfo((int)ring.side, (int)ring.side));
        ActionRingView.draw(new CGContext(surface.Canvas), ring, 2, false, 1);
        using var image = surface.Snapshot();
        using var pixels = image.PeekPixels();
        SKColor at(CGPoint p) => pixels.GetPixelColor((int)p.x, (int)p.y);
        var hot = at(onItem(ring, 2, 16));
        Assert.True(hot.Red > 200 && hot.Green < 130 && hot.Blue < 80, hot.ToString());
        var cold = at(onItem(ring, 3, 16));
        Assert.True(cold.Red > 230 && cold.Green > 230, cold.ToString());
    }

    [Fact]
    public void theRingTurnsOrShiftsToStayInTheWorkArea()
    {
        // Under the top panel, against the left edge, and in the bottom-left corner.
        foreach (var pet in new CGPoint[] { new(640, 750), new(20, 400), new(25, 25) })
        {
            var ring = opened(pet);
            var f = ring.frame(pet);
            Assert.Equal(ring.side, f.width);
            const double r = ActionRingLayout.bubble - 1e-9;
            foreach (var s in ring.model.spots)
            {
                Assert.InRange(f.minX + f.width / 2 + s.x, r, 1280 - r);
                Assert.InRange(f.minY + f.height / 2 + s.y, r, 770 - r);
            }
        }
        // A turn is enough at an edge; only a corner moves the ring off the pet.
        Assert.Equal(default, opened(new(640, 750)).offset);
        Assert.NotEqual(default, opened(new(25, 25)).offset);
    }

    [Fact]
    public void closingSpinsShutAndThenLeavesTheScreen()
    {
        var ring = opened(new(640, 100));
        Assert.True(ring.isAnimating(0.1));
        Assert.False(ring.isAnimating(0.5));
        ring.close(1);
        Assert.False(ring.isOpen);
        Assert.True(ring.isOnScreen(1.2));
        Assert.True(ring.isAnimating(1.2));
        Assert.False(ring.isOnScreen(1.3));
        Assert.False(ring.isAnimating(1.3));
    }

    [Fact]
    public void popupRowsAreHitByTheirHeights()
    {
        // Padding 5, then a heading (28), a separator (9), two items (28 each), a separator, Quit.
        List<MenuEntry> entries = [new("Deskfloof", null), new(null, null), new("A", () => { }), new("B", () => { }), new(null, null), new("Quit", () => { })];
        Assert.Null(PopupMenu.rowAt(entries, 4));
        Assert.Equal(0, PopupMenu.rowAt(entries, 5));
        Assert.Equal(1, PopupMenu.rowAt(entries, 33));
        Assert.Equal(2, PopupMenu.rowAt(entries, 42));
        Assert.Equal(5, PopupMenu.rowAt(entries, 134));
        Assert.Null(PopupMenu.rowAt(entries, 135));
    }
}
