/*
 * Draws the pet as vector shapes on a CGContext, along with its toy, floating marks, hearts and a
 * mosaic that hides it. rig turns a pose and a time into body, head, hip, paw and tail points,
 * animated by sines of time. draw builds Part lists from them and hands them to paint in
 * back-to-front groups: far legs, tail and body, then the near side, then the head from drawHead,
 * then a raised paw. paint outlines a whole group before filling it, so overlapping parts merge
 * into one silhouette. drawCensor draws the pet offscreen and averages its pixels into cells.
 */
namespace DeskPet;

/// Draws the pet, its toy, hearts and marks as soft vector shapes. One parametric rig per pose
/// places body, head, legs and tail (facing right, feet at the origin, size 1); cat and dog share
/// it and differ in head, ears, tail and colours.
public static class CatRenderer
{
    /// A filled region, or (width > 0) a round-capped stroke such as a leg or tail. Bare parts
    /// (markings, whiskers) get no outline, so they read as painted on; an `edge` is outlined in the
    /// path's stead, so a near leg shows its outline only below the body.
    private record struct Part(CGMutablePath path, CGColor color, double width = 0, bool bare = false, CGMutablePath? edge = null);

    /// Legs are far back, far front, near back, near front; the tail is a cubic from its base.
    private sealed record Rig(CGPoint body, double brx, double bry, double tilt, CGPoint head, double headTilt,
        CGPoint[] hips, CGPoint[] paws, CGPoint[] tail)
    {
        public bool sitting { get; init; }
        public bool eyesClosed { get; init; }
        public bool tailFront { get; init; }
        public bool airborne { get; init; }
        /// The near front paw is raised before the face, so it is drawn after the head.
        public bool pawUp { get; init; }
        public double swing { get; init; }
    }

    /// <summary>
    /// mix uses ink to darken outlines and far legs, and ink also fills the eyes; pink colours the
    /// inner ears, nose and blush.
    /// </summary>
    private static readonly CGColor ink = new(0.2, 0.13, 0.1, 1), pink = new(0.96, 0.56, 0.6, 1);
    /// <summary>
    /// Added to the stroke width under every non-bare part, so the outline shows 1.1 points beyond
    /// each edge.
    /// </summary>
    private const double outline = 2.2;

    private static CGPoint p(double x, double y) => new(x, y);

    /// <summary>
    /// Builds the skeleton for a pose at time t. Stand and sit are built first because most poses
    /// copy one of them with `with` and change only the points they need. Poses not listed fall
    /// back to stand.
    /// </summary>
    private static Rig rig(CatPose pose, double t)
    {
        CGPoint[] standHips = [p(-10, 14), p(11, 14), p(-14, 14), p(7, 14)];
        CGPoint[] standTail = [p(-17, 20), p(-25, 22), p(-28, 32), p(-22, 36)];
        // Standing paws rest straight under their hips at height 2.
        var stand = new Rig(p(-2, 17), 17, 9, 0, p(20, 28), 0, standHips, standHips.Select(h => p(h.x, 2)).ToArray(), standTail);
        CGPoint[] sitHips = [p(-4, 3), p(10, 18), p(-1, 4), p(6, 18)];
        var sit = new Rig(p(-2, 15), 12, 15, -0.35, p(12, 34), 0, sitHips, [p(-2, 2.6), p(10.5, 2.6), p(1.5, 2), p(6, 2)],
            [p(-14, 4), p(-23, 2), p(-25, 11), p(-21, 18)]) { sitting = true };
        switch (pose)
        {
            case CatPose.walk or CatPose.run:
                var run = pose == CatPose.run;
                // The phase in radians advances 1.4 strides a second when walking and 2.6 when
                // running.
                var phase = t * 2 * Math.PI * (run ? 2.6 : 1.4);
                // Per-leg offsets are fractions of a stride, in the order far back, far front,
                // near back, near front. Walking puts each leg a quarter stride after another.
                // Running keeps the back pair 0.1 apart and starts the front pair half a stride
                // later.
                double[] offsets = run ? [0.1, 0.6, 0, 0.5] : [0.5, 0.75, 0, 0.25];
                var paws = standHips.Select((h, i) =>
                {
                    var a = phase + 2 * Math.PI * offsets[i];
                    // The paw swings ±4.5 points about its hip when walking (±8 when running). It
                    // lifts only while the cosine is positive, so it rests at height 2 for half
                    // the stride; at a = 0 a walking paw is at hip x, at height 4.5.
                    return p(h.x + (run ? 8 : 4.5) * Math.Sin(a), 2 + (run ? 4 : 2.5) * Math.Max(0, Math.Cos(a)));
                }).ToArray();
                // Using 2·phase bobs the body twice per stride; the head follows at 60% of the
                // bob.
                var bob = (run ? 1.2 : 0.5) * Math.Sin(2 * phase);
                return stand with
                {
                    body = p(-2, 17 + bob), brx = run ? 18 : 17, tilt = run ? 0.06 * Math.Sin(phase) : 0, head = p(20, 28 + bob * 0.6), paws = paws,
                    hips = standHips.Select(h => p(h.x, h.y + bob)).ToArray(),
                    tail = run ? [p(-18, 19), p(-24, 21), p(-29, 24), p(-33, 27)] : standTail,
                };
            case CatPose.sit: return sit;
            case CatPose.bat:
                // Leg 3, the near front, becomes a paw swatting around (18, 25); pawUp makes draw
                // paint it after the head.
                var swat = Math.Sin(t * 9);
                return sit with { hips = [.. sitHips[..3], p(7, 20)], paws = [.. sit.paws[..3], p(18 + 2.5 * swat, 25 + 3 * swat)], pawUp = true };
            case CatPose.groom:
                return sit with
                {
                    head = p(6, 26), headTilt = -0.25, eyesClosed = true,
                    hips = [.. sitHips[..3], p(6, 16)], paws = [.. sit.paws[..3], p(14, 19 + 1.2 * Math.Sin(t * 10))], pawUp = true,
                };
            case CatPose.eat:
                // The head drops to height 10 and nods a little at 12 radians a second, tilted
                // down with the eyes closed.
                return stand with { head = p(22, 10 + 0.6 * Math.Sin(t * 12)), headTilt = -0.4, eyesClosed = true };
            case CatPose.crouch:
                // While crouched before a leap, the body shuffles ±0.7 points and the tail tip
                // flicks; sitting is set so that draw adds the haunch.
                var wiggle = 0.7 * Math.Sin(t * 14);
                return new Rig(p(-3 + wiggle, 10), 17, 9, -0.06, p(14, 14), 0, [p(-9, 4), p(10, 8), p(-6, 4), p(7, 8)],
                    [p(-7, 2.4), p(16, 2.4), p(-3, 2), p(13, 2)], [p(-18, 7), p(-26, 5), p(-32, 4), p(-36, 5 + 2 * Math.Sin(t * 12))]) { sitting = true };
            case CatPose.asleep:
                // The body's vertical radius breathes by ±3% at 1.8 radians a second. tailFront
                // paints the tail, curled forward, over the body.
                return new Rig(p(-1, 9.5), 18, 9.5 * (1 + 0.03 * Math.Sin(t * 1.8)), 0, p(14, 14), -0.15, [p(-6, 4), p(14, 6), p(-3, 4), p(17, 5)],
                    [p(-6, 2.5), p(19, 2.6), p(12, 2), p(23, 2.2)], [p(-17, 4), p(-10, -1), p(2, 0), p(10, 2.5)]) { eyesClosed = true, tailFront = true };
            case CatPose.held:
                // Hangs upright with the head at (0, 40). swing is an angle of at most 0.07
                // radians, which draw applies about a pivot at height 44.
                return new Rig(p(0, 18), 9, 13.5, 0, p(0, 40), 0, [p(3, 9), p(6, 27), p(-2, 9), p(2, 27)],
                    [p(3.5, 2), p(8, 18), p(-2.5, 1.6), p(4, 17)], [p(-3, 7), p(-10, 3), p(-13, 9), p(-12, 17)])
                { airborne = true, swing = 0.07 * Math.Sin(t * 2.4) };
            case CatPose.jump:
                // Jump and fall set airborne, so no shadow is drawn; apart from the tail sway and
                // blinks they hold still.
                return new Rig(p(0, 16), 17, 8, 0.3, p(18, 26), 0.1, [p(-9, 11), p(9, 20), p(-11, 12), p(7, 19)],
                    [p(-20, 4), p(25, 15), p(-23, 2.5), p(22, 12)], [p(-14, 11), p(-22, 9), p(-28, 9), p(-34, 12)]) { airborne = true };
            case CatPose.fall:
                return new Rig(p(0, 16), 16, 8.5, -0.05, p(18, 26), 0, [p(-8, 13), p(10, 13), p(-11, 13), p(7, 13)],
                    [p(-13, 3.5), p(16, 3), p(-17, 2), p(12, 2)], [p(-15, 19), p(-22, 24), p(-22, 32), p(-18, 36)]) { airborne = true };
            default: return stand;
        }
    }

    /// <summary>
    /// Draws at the context's current origin, taken as the pet's feet. The rig is scaled by profile
    /// size times breed scale, and a negative x scale mirrors it for a pet facing left. The
    /// graphics state is saved around everything, including the swing rotation.
    /// </summary>
    public static void draw(CGContext ctx, PetProfile profile, CatRenderState state)
    {
        var shape = profile.breed.shape;
        var dog = profile.species == Species.Dog;
        var t = state.time;
        var r = rig(state.pose, t);
        var s = profile.size * shape.scale;
        ctx.saveGState();
        ctx.scaleBy(state.facingRight ? s : -s, s);
        // The ground shadow sits under the body centre, 4 points wider than the body's x radius,
        // and is drawn only for poses touching the ground.
        if (!r.airborne) ctx.fill(ellipse(p(r.body.x, 0.4), r.brx + 4, 2.4), CGColor.gray(0, 0.12));
        // Rotates about (0, 44) instead of the origin, so a held pet swings like a pendulum
        // beneath that point.
        if (r.swing != 0) { ctx.translateBy(0, 44); ctx.rotateBy(r.swing); ctx.translateBy(0, -44); }
        var fur = shape.fur;
        // Far legs are mixed 18% toward ink so they read as further away; outlines are 62% toward
        // ink. Both come from the breed's fur.
        var far = mix(fur, ink, 0.18);
        var line = mix(fur, ink, 0.62);
        var legWidth = dog ? 6.4 : 5.4;
        var parts = new List<Part>();
        // Adds one leg as a round-capped stroke from hip to paw, plus a paw ellipse 0.8 ahead of
        // the paw point. For near legs (index 2 and 3) only the lower 60% is outlined: a leg from
        // y 14 to y 2 is outlined from y 9.2 down, so no line crosses the body where the leg joins
        // it.
        void leg(int i, CGColor c, CGColor paw)
        {
            CGPoint hip = r.hips[i], to = r.paws[i];
            var path = new CGMutablePath();
            path.move(hip); path.addLine(to);
            var edge = new CGMutablePath();
            edge.move(p(hip.x + (to.x - hip.x) * 0.4, hip.y + (to.y - hip.y) * 0.4)); edge.addLine(to);
            parts.Add(new(path, c, legWidth, edge: i > 1 ? edge : null));
            parts.Add(new(ellipse(p(r.paws[i].x + 0.8, r.paws[i].y), legWidth * 0.62, legWidth * 0.42), paw));
        }
        // The tail sways about its base; a dog's is a hook, without the curl's end, and wags faster.
        var sway = state.pose is CatPose.asleep or CatPose.held ? 0.04 * Math.Sin(t * 1.3)
            : dog ? 0.22 * Math.Sin(t * 11) : 0.1 * Math.Sin(t * 1.7);
        var b = r.tail[0];
        // Sway rotates the tail about its base by ±0.04 radians (slow) when asleep or held, ±0.22
        // (fast) for a dog, and ±0.1 otherwise. A dog's tail ends at the midpoint of the last two
        // control points, and each point is pulled 10% toward the base before turning.
        CGPoint[] shaft = dog ? [b, r.tail[1], r.tail[2], p((r.tail[2].x + r.tail[3].x) / 2, (r.tail[2].y + r.tail[3].y) / 2)] : r.tail;
        var tp = shaft.Select(q => turn(p(b.x + (q.x - b.x) * (dog ? 0.9 : 1), b.y + (q.y - b.y) * (dog ? 0.9 : 1)), b, sway)).ToArray();
        var tail = new CGMutablePath();
        tail.move(tp[0]); tail.addCurve(tp[1], tp[2], tp[3]);
        var tailPart = new Part(tail, fur, dog ? 5.2 : 4.4);
        // Group one is painted as one silhouette: far legs, the tail unless it lies in front, the
        // body and the bare bib. The body's fill covers the far legs' outlines where they overlap.
        leg(0, far, mix(shape.light, ink, 0.15));
        leg(1, far, mix(shape.light, ink, 0.15));
        if (!r.tailFront) parts.Add(tailPart);
        parts.Add(new(ellipse(r.body, r.brx, r.bry, r.tilt), fur));
        // A bib under the chin, toward the head end of the body.
        var bib = r.sitting ? p(0.4, 0.3) : p(0.58, -0.05);
        // The bib's offset is a fraction of the body radii, turned with the body's tilt. Standing,
        // with the body at (−2, 17), brx 17 and bry 9, it lands at about (7.9, 16.6).
        parts.Add(new(ellipse(turn(p(r.body.x + r.brx * bib.x, r.body.y + r.bry * bib.y), r.body, r.tilt), r.brx * 0.32, r.bry * 0.5, r.tilt), shape.light, bare: true));
        paint(ctx, parts, line);
        // The near side is its own group, outlined over the body.
        parts.Clear();
        // A sitting pet gets a haunch 6.5 behind and 5 above the near back hip. It belongs to the
        // near group, so it is outlined over the body.
        if (r.sitting) parts.Add(new(ellipse(p(r.hips[2].x - 6.5, r.hips[2].y + 5), 9.5, 8), fur));
        leg(2, fur, shape.light);
        if (!r.pawUp) leg(3, fur, shape.light);
        if (r.tailFront) parts.Add(tailPart);
        paint(ctx, parts, line);
        ctx.saveGState();
        // The head gets its own translated and rotated frame, so drawHead can place features
        // around (0, 0).
        ctx.translateBy(r.head.x, r.head.y);
        ctx.rotateBy(r.headTilt);
        drawHead(ctx, shape, dog, state, r.eyesClosed, line);
        ctx.restoreGState();
        parts.Clear();
        // A raised paw is painted last so it covers the face; parts was cleared, so only this leg
        // is drawn.
        if (r.pawUp) { leg(3, fur, shape.light); paint(ctx, parts, line); }
        // The bowl shares the mirrored frame and lies in front of the head.
        if (state.pose == CatPose.eat) drawBowl(ctx);
        ctx.restoreGState();
    }

    /// The head about its centre, the face turned toward `look` in a three-quarter view.
    private static void drawHead(CGContext ctx, BreedShape shape, bool dog, CatRenderState state, bool eyesClosed, CGColor line)
    {
        var t = state.time;
        // fx is the face's sideways offset, 1.0 to 4.2 as look.dx runs from −1 to 1. Features, ear
        // tips and stripes shift by fx or a fraction of it to suggest a turned head; fy moves the
        // features up to 1.2 points up or down.
        var fx = 2.6 + 1.6 * Math.Clamp(state.look.dx, -1, 1);
        var fy = 1.2 * Math.Clamp(state.look.dy, -1, 1);
        var parts = new List<Part>();
        // Cat ears come first so the head covers their bases. Each ear is an outer fur ear plus an
        // inner pink one with no outline.
        if (!dog)
        {
            parts.Add(new(ear(p(-11, 3), p(-10.5 + fx * 0.3, 21), p(-2, 9.5)), shape.fur));
            parts.Add(new(ear(p(2, 9.5), p(10 + fx * 0.4, 21), p(11.5, 3)), shape.fur));
            parts.Add(new(ear(p(-8.8, 5.5), p(-9 + fx * 0.3, 16.5), p(-3.8, 8.5)), pink, bare: true));
            parts.Add(new(ear(p(3.8, 8.5), p(8.5 + fx * 0.4, 16.5), p(9.3, 5.5)), pink, bare: true));
        }
        parts.Add(new(ellipse(p(0, 0), dog ? 11 : 12, dog ? 10 : 10.3), shape.fur));
        // The dog's muzzle juts past its head, so only that part shows an outline.
        parts.Add(new(ellipse(p(fx + (dog ? 2.6 : 0.4), fy - (dog ? 4.2 : 3.6)), dog ? 7 : 5.6, dog ? 4.9 : 3.8), shape.light, bare: !dog));
        if (!dog)
            foreach (var dx in new[] { -2.2, 0.0, 2.2 })
            {
                var stripe = new CGMutablePath();
                // Three forehead stripes run down from y 10; the outer two stop higher, at 7.7
                // instead of 6.6.
                stripe.move(p(fx * 0.5 + dx * 1.1, 10)); stripe.addLine(p(fx * 0.6 + dx, 6.6 + Math.Abs(dx) * 0.5));
                parts.Add(new(stripe, shape.accent, 1.4, bare: true));
            }
        // Ears, head, muzzle and stripes form one outlined group.
        paint(ctx, parts, line);
        // A dog's ears are a second group, tilted ±0.28 radians and painted after the head so
        // their outlines lie over it.
        if (dog)
            paint(ctx, [new(ellipse(p(-10.6 + fx * 0.2, -0.4), 3.6, 7.6, -0.28), shape.accent), new(ellipse(p(10 + fx * 0.5, -0.2), 3.4, 7.2, 0.28), shape.accent)], line);
        // Blush, then the eyes, which blink now and then unless the pose keeps them shut.
        foreach (var side in new[] { -1.0, 1.0 })
            ctx.fill(ellipse(p(fx + side * 7.6, fy - 3.2), 2.2, 1.3), pink with { a = 0.45 });
        // The eyes blink for 0.13 s in every 4.1 s: at t = 2.1, (t + 2) % 4.1 is 0, so they are
        // shut.
        var shut = eyesClosed || (t + 2) % 4.1 < 0.13;
        // A falling pet's eyes are drawn 20% larger.
        var wide = state.pose == CatPose.fall ? 1.2 : 1;
        foreach (var side in new[] { -1.0, 1.0 })
        {
            // Each eye sits 4.6 points either side of the face offset and moves a further half
            // point with look, so the gaze also shifts inside the turned face.
            var e = p(fx + side * 4.6 + 0.5 * state.look.dx, fy + (dog ? 2.4 : 1.2) + 0.5 * state.look.dy);
            if (shut)
            {
                var lid = new CGMutablePath();
                // A closed eye is a downward arc 4.4 points wide, stroked in ink.
                lid.move(p(e.x - 2.2, e.y)); lid.addQuadCurve(p(e.x, e.y - 1.9), p(e.x + 2.2, e.y));
                stroke(ctx, lid, ink, 1.2);
                continue;
            }
            ctx.fill(ellipse(e, 2.2 * wide, 2.8 * wide), ink);
            // The highlight sits up and forward of the pupil and moves with look.
            ctx.fill(ellipse(p(e.x + 0.6 + 0.4 * state.look.dx, e.y + 1 + 0.4 * state.look.dy), 0.85, 0.85), CGColor.gray(1, 0.95));
        }
        // The nose point n anchors the tongue, mouth and whiskers.
        var n = p(fx + (dog ? 1.8 : 0.4), fy - (dog ? 1.6 : 2.2));
        if (dog)
        {
            ctx.fill(ellipse(n, 2.5, 1.7), ink);
            ctx.fill(ellipse(p(n.x - 0.7, n.y + 0.6), 0.8, 0.45), CGColor.gray(1, 0.6));
        }
        else
        {
            var nose = new CGMutablePath();
            nose.move(p(n.x - 1.5, n.y + 0.6)); nose.addLine(p(n.x + 1.5, n.y + 0.6)); nose.addLine(p(n.x, n.y - 0.9)); nose.closeSubpath();
            ctx.fill(nose, pink);
            stroke(ctx, nose, pink, 0.9);
        }
        // A tongue: licking the paw, or a dog panting.
        if (state.pose == CatPose.groom || dog && state.pose is CatPose.run or CatPose.walk or CatPose.stand)
            ctx.fill(ellipse(p(n.x + 0.3, n.y - 4.2), 1.6, 2.2), new(0.93, 0.42, 0.48, 1));
        var mouth = new CGMutablePath();
        var m = p(n.x, n.y - 1.6);
        // The mouth is two quadratic curves meeting at m, 1.6 below the nose, followed by a short
        // line back up toward the nose.
        mouth.move(p(m.x - 2.4, m.y - 0.6)); mouth.addQuadCurve(p(m.x - 1.2, m.y - 1.8), m);
        mouth.addQuadCurve(p(m.x + 1.2, m.y - 1.8), p(m.x + 2.4, m.y - 0.6));
        mouth.move(m); mouth.addLine(p(m.x, n.y - 0.5));
        stroke(ctx, mouth, line, 0.9);
        if (!dog)
            foreach (var side in new[] { -1.0, 1.0 })
                foreach (var k in new[] { 0.0, 1.0 })
                {
                    var w = new CGMutablePath();
                    // Two whiskers per side start 4.6 from the mouth and fan out to 11; the upper
                    // one rises slightly and the lower one falls.
                    w.move(p(m.x + side * 4.6, m.y + 1 - k * 1.2)); w.addLine(p(m.x + side * 11, m.y + 1.6 - k * 2.6));
                    stroke(ctx, w, CGColor.gray(0.35, 0.5), 0.55);
                }
    }

    /// <summary>
    /// The bowl sits on the ground in front of the eating head, from x 17.5 to 36.5. Five kibbles
    /// are filled first so the bowl covers their lower halves; the two at 24.5 and 28.5 sit higher
    /// as a back row. A faint gloss goes on last.
    /// </summary>
    private static void drawBowl(CGContext ctx)
    {
        var bowl = new CGMutablePath();
        bowl.move(p(17.5, 6.5)); bowl.addLine(p(36.5, 6.5));
        bowl.addQuadCurve(p(35, 0), p(31, 0)); bowl.addLine(p(23, 0)); bowl.addQuadCurve(p(19, 0), p(17.5, 6.5));
        bowl.closeSubpath();
        foreach (var x in new[] { 22.5, 26.5, 30.5, 28.5, 24.5 })
            ctx.fill(ellipse(p(x, x is 28.5 or 24.5 ? 8.2 : 7.2), 1.9, 1.4), new(0.6, 0.38, 0.2, 1));
        paint(ctx, [new(bowl, new(0.38, 0.6, 0.92, 1))], new(0.2, 0.32, 0.6, 1));
        ctx.fill(ellipse(p(27, 3.3), 6, 0.8), CGColor.gray(1, 0.35));
    }

    /// Outlines first, then fills, so a group reads as one silhouette with a soft edge.
    private static void paint(CGContext ctx, List<Part> parts, CGColor line)
    {
        // Fills have width 0, so their outline is a 2.2-point stroke along the path; a part with
        // an edge outlines only that edge, and a bare part gets no outline. Every outline goes
        // down before any fill, so outlines between overlapping parts of a group are hidden.
        foreach (var part in parts.Where(q => !q.bare)) stroke(ctx, part.edge ?? part.path, line, part.width + outline);
        foreach (var part in parts)
            if (part.width > 0) stroke(ctx, part.path, part.color, part.width);
            else ctx.fill(part.path, part.color);
    }

    /// <summary>
    /// Draws the ball centred in bounds and scaled by scale; only center.x is used, to spin it.
    /// </summary>
    public static void drawToy(CGContext ctx, CGRect bounds, CGPoint center, double scale)
    {
        ctx.saveGState();
        ctx.translateBy(bounds.minX + bounds.width / 2, bounds.minY + bounds.height / 2);
        ctx.scaleBy(scale, scale);
        // The spin happens in an inner saved state. Rolling turns the ball by distance over
        // radius, and 6.5·scale is its radius on screen, so moving π·6.5·scale to the right gives
        // half a turn.
        ctx.saveGState();
        // Rolling right turns it clockwise.
        ctx.rotateBy(-center.x / (6.5 * scale));
        paint(ctx, [new(ellipse(p(0, 0), 6.5, 6.5), new(0.95, 0.32, 0.4, 1))], new(0.6, 0.14, 0.2, 1));
        foreach (var y in new[] { -1.0, 1.0 })
        {
            var band = new CGMutablePath();
            band.move(p(-5.4, y * 2.4)); band.addQuadCurve(p(0, y * 5.4), p(5.4, y * 2.4));
            stroke(ctx, band, new(1, 0.85, 0.35, 1), 1.8);
        }
        ctx.restoreGState();
        // The highlight is drawn outside the rotated state, so it stays at the upper left while
        // the ball turns.
        ctx.fill(ellipse(p(-2.3, 2.8), 1.9, 1.2, 0.5), CGColor.gray(1, 0.7));
        ctx.restoreGState();
    }

    /// A mosaic of the pet: rendered offscreen at one pixel per point, then each cell painted with
    /// its average colour. Cell edges are whole points so neighbours meet without seams.
    public static void drawCensor(CGContext ctx, CGRect bounds, double cell, double alpha, string did, int seed,
        (PetProfile profile, CatRenderState state, CGPoint feet, double scale) pet)
    {
        // Sizes are in whole pixels. Empty bounds or cells under one point draw nothing, which
        // also keeps the cell loops finite.
        int w = (int)Math.Ceiling(bounds.width), h = (int)Math.Ceiling(bounds.height);
        if (w <= 0 || h <= 0 || cell < 1) return;
        // The pet is drawn offscreen with its feet placed relative to the corner of bounds, at the
        // caller's scale. Pixel (x, y) therefore lines up with (bounds.minX + x, bounds.minY + y).
        var px = CGContext.offscreen(w, h, c =>
        {
            c.translateBy(pet.feet.x - bounds.minX, pet.feet.y - bounds.minY);
            c.scaleBy(pet.scale, pet.scale);
            draw(c, pet.profile, pet.state);
        });
        var rng = new Random(seed);
        // The seed fixes a grid offset of up to 0.4 cell on each axis and the brightness jitter,
        // so the same seed gives the same mosaic every frame.
        double jx = rng.NextDouble() * cell * 0.4, jy = rng.NextDouble() * cell * 0.4;
        // Cell boundaries are clamped to 0..max, so the first and last cells are cut off at the
        // image edge. The loops stop at the first cell whose start reaches the edge.
        int edge(double k, double j, int max) => Math.Clamp((int)G.round(k * cell - j), 0, max);
        for (var i = 0; edge(i, jx, w) < w; i++)
            for (var j = 0; edge(j, jy, h) < h; j++)
            {
                int x0 = edge(i, jx, w), x1 = edge(i + 1, jx, w), y0 = edge(j, jy, h), y1 = edge(j + 1, jy, h);
                double r = 0, g = 0, b = 0, a = 0;
                for (var x = x0; x < x1; x++)
                    for (var y = y0; y < y1; y++)
                    {
                        var c = px[x, y];
                        // Colours are summed weighted by alpha so transparent pixels add nothing;
                        // a collects the coverage.
                        r += c.r * c.a; g += c.g * c.a; b += c.b * c.a; a += c.a;
                    }
                // This random value is drawn before the skip test, so every cell uses one value
                // and the jitter of later cells does not depend on which cells are empty. It
                // scales brightness by up to ±4%.
                var k = 1 + (rng.NextDouble() - 0.5) * 0.08;
                // Cells under 12% coverage are skipped. This also skips a zero alpha sum before it
                // would be divided by, and Max(1, …) keeps a zero-width cell's area from being
                // zero.
                if (a / Math.Max(1, (x1 - x0) * (y1 - y0)) < 0.12) continue;
                // A square-cornered rect filled with the averaged colour at the given alpha.
                ctx.fill(CGMutablePath.roundedRect(new(bounds.minX + x0, bounds.minY + y0, x1 - x0, y1 - y0), 0, 0),
                    new(r / a * k, g / a * k, b / a * k, alpha));
            }
    }

    /// <summary>
    /// The mark pulses ±7% in size and rocks ±0.12 radians. An exclamation is an upright bar above
    /// a dot; a question mark is a hook of two cubics above one. paint gives both a near-white
    /// outline.
    /// </summary>
    public static void drawMark(CGContext ctx, GagMark mark, CGPoint at, double scale, double time)
    {
        ctx.saveGState();
        ctx.translateBy(at.x, at.y);
        var pop = 1 + 0.07 * Math.Sin(time * 9);
        ctx.scaleBy(scale * pop, scale * pop);
        ctx.rotateBy(0.12 * Math.Sin(time * 5));
        var exclaim = mark == GagMark.exclaim;
        var color = exclaim ? new CGColor(0.96, 0.36, 0.16, 1) : new CGColor(0.36, 0.42, 0.68, 1);
        var stem = new CGMutablePath();
        if (exclaim) { stem.move(p(0, 5.4)); stem.addLine(p(0, 12.4)); }
        else { stem.move(p(-3.2, 9.8)); stem.addCurve(p(-3, 14), p(3.6, 14), p(3.4, 10)); stem.addCurve(p(3.3, 7.6), p(0, 7.8), p(0, 5.2)); }
        paint(ctx, [new(stem, color, exclaim ? 3.6 : 2.8), new(ellipse(p(0, 1.7), 1.8, 1.8), color)], CGColor.gray(1, 0.95));
        ctx.restoreGState();
    }

    /// <summary>
    /// Two lobes rise above a point at y −4.4. Alpha is applied to the fill, the white outline and
    /// the highlight alike, so the heart fades as one.
    /// </summary>
    public static void drawHeart(CGContext ctx, CGPoint at, double scale, double alpha)
    {
        ctx.saveGState();
        ctx.translateBy(at.x, at.y);
        ctx.scaleBy(scale, scale);
        var heart = new CGMutablePath();
        heart.move(p(0, -4.4));
        heart.addCurve(p(-3, -2), p(-5, -0.5), p(-5, 1.6));
        heart.addCurve(p(-5, 4.6), p(-1, 5.4), p(0, 2.6));
        heart.addCurve(p(1, 5.4), p(5, 4.6), p(5, 1.6));
        heart.addCurve(p(5, -0.5), p(3, -2), p(0, -4.4));
        heart.closeSubpath();
        paint(ctx, [new(heart, new(0.96, 0.33, 0.47, alpha))], CGColor.gray(1, 0.9 * alpha));
        ctx.fill(ellipse(p(-2.6, 2.4), 1.1, 0.7, 0.6), CGColor.gray(1, 0.6 * alpha));
        ctx.restoreGState();
    }

    private static CGMutablePath ellipse(CGPoint c, double rx, double ry, double angle = 0)
    {
        var e = new CGMutablePath();
        e.addEllipse(c, rx, ry, angle);
        return e;
    }

    /// A cat's ear: a soft point from the control beyond its tip.
    private static CGMutablePath ear(CGPoint a, CGPoint tip, CGPoint b)
    {
        var e = new CGMutablePath();
        e.move(a); e.addQuadCurve(tip, b); e.closeSubpath();
        return e;
    }

    /// <summary>
    /// Rotates q about `about` by a radians, counterclockwise in y-up coordinates; the tail sway
    /// and the bib's placement use it.
    /// </summary>
    private static CGPoint turn(CGPoint q, CGPoint about, double a) => p(
        about.x + (q.x - about.x) * Math.Cos(a) - (q.y - about.y) * Math.Sin(a),
        about.y + (q.x - about.x) * Math.Sin(a) + (q.y - about.y) * Math.Cos(a));

    /// <summary>
    /// Blends each component linearly, including alpha: t = 0 gives a and t = 1 gives b, so
    /// mix(fur, ink, 0.62) is mostly ink.
    /// </summary>
    private static CGColor mix(CGColor a, CGColor b, double t) =>
        new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

    /// <summary>
    /// Leaves the colour and width set on the context; each call sets both again before stroking.
    /// </summary>
    private static void stroke(CGContext ctx, CGMutablePath path, CGColor color, double width)
    {
        ctx.setStrokeColor(color);
        ctx.setLineWidth(width);
        ctx.addPath(path);
        ctx.strokePath();
    }
}
