/*
 * Renders pets into small offscreen bitmaps and compares them pixel by pixel: every pose facing
 * left must mirror the same pose facing right, a cat and a dog must differ, and the censor mosaic
 * must change colour only on a grid of cells. The near helper tolerates small colour noise, so
 * edge pixels do not fail these checks.
 */
namespace DeskPet.Tests;

public class RendererTests
{
    private const int w = 120, h = 90;

    /// <summary>
    /// The origin is moved to the horizontal centre and 6 pixels up, then scaled by 1.25, and the
    /// pose is drawn at a fixed time and gaze so both renders match.
    /// </summary>
    private static CGColor[,] pet(Species species, CatPose pose, bool right)
    {
        var profile = new PetProfile();
        profile.switchSpecies(species);
        return CGContext.offscreen(w, h, c =>
        {
            c.translateBy(w / 2, 6);
            c.scaleBy(1.25, 1.25);
            CatRenderer.draw(c, profile, new CatRenderState { pose = pose, time = 1.7, look = new(0.4, 0.2), facingRight = right });
        });
    }

    /// <summary>
    /// Two pixels match when their alpha differs by under 0.08 and, unless both are almost
    /// transparent, their summed RGB difference is under 0.15.
    /// </summary>
    private static bool near(CGColor a, CGColor b) =>
        Math.Abs(a.a - b.a) < 0.08 && (a.a < 0.1 || Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b) < 0.15);

    [Fact]
    public void everyPoseFacingLeftIsTheMirrorOfFacingRight()
    {
        foreach (var pose in Enum.GetValues<CatPose>())
        {
            var (right, left) = (pet(Species.Dog, pose, true), pet(Species.Dog, pose, false));
            var off = 0;
            for (var x = 0; x < w; x++)
                for (var y = 0; y < h; y++)
                    if (!near(right[x, y], left[w - 1 - x, y])) off++;
            // Out of 120 × 90 = 10800 pixels, fewer than 54 (one in 200) may break the mirror for
            // each pose.
            Assert.True(off < w * h / 200, $"{pose}: {off}");
        }
    }

    [Fact]
    public void catAndDogLookDifferent()
    {
        var (cat, dog) = (pet(Species.Cat, CatPose.sit, true), pet(Species.Dog, CatPose.sit, true));
        var differ = 0;
        for (var x = 0; x < w; x++)
            for (var y = 0; y < h; y++)
                if (!near(cat[x, y], dog[x, y])) differ++;
        // More than 1080 pixels, a tenth of the image, must differ between cat and dog.
        Assert.True(differ > w * h / 10, $"{differ}");
    }

    /// Colour changes only on the cell grid: a mosaic, not a copy.
    [Fact]
    public void censorPaintsWholeCellsOfOneColour()
    {
        var state = new CatRenderState { pose = CatPose.groom, facingRight = true };
        var px = CGContext.offscreen(w, h, c => CatRenderer.drawCensor(c, new(0, 0, w, h), 8, 1, "grooming", 7, (new PetProfile(), state, new(60, 6), 1.25)));
        var (cols, rows) = (new SortedSet<int>(), new SortedSet<int>());
        for (var x = 1; x < w; x++)
            for (var y = 1; y < h; y++)
            {
                // Records every column and row where the colour changes from the previous pixel.
                if (px[x, y] != px[x - 1, y]) cols.Add(x);
                if (px[x, y] != px[x, y - 1]) rows.Add(y);
            }
        // There must be several edges, and edges next to each other at least 7 pixels apart, so
        // colour changes only between whole cells.
        Assert.True(cols.Count > 3 && rows.Count > 3);
        foreach (var edges in new[] { cols, rows })
            Assert.All(edges.Zip(edges.Skip(1)), e => Assert.True(e.Second - e.First >= 7, $"{e}"));
    }
}
