namespace DeskPet.Shell;

/// The release notes' clips: a few seconds of the pet doing one thing on a little stage (a wall,
/// a desk edge, sometimes a window), drawn through the pet's own renderer so the clip shows the
/// user's own pet.
public static class Clips
{
    /// The window's accent; the clips' highlights (the ring's bubbles, the bowl, clicks) use it.
    public static CGColor accentColor = new(0.88, 0.42, 0.18, 1);

    public static double duration(ClipKind kind) => kind switch
    {
        ClipKind.toy => 5.5,
        ClipKind.ring or ClipKind.hide or ClipKind.walk => 5,
        _ => 4.5,
    };

    /// Draws the clip `at` seconds in, into a y-down canvas of `size` points.
    public static void draw(ClipKind kind, CGContext ctx, CGSize size, double at, PetProfile profile)
    {
        ctx.saveGState();
        ctx.yUp(size.height);
        var s = new Stage(ctx, size, profile, at);
        s.backdrop(kind == ClipKind.sleep ? 0.65 * ease(ramp(at, 1, 2)) : 0);
        switch (kind)
        {
            case ClipKind.ring: ring(s); break;
            case ClipKind.toy: toy(s); break;
            case ClipKind.hearts: hearts(s); break;
            case ClipKind.feed: feed(s); break;
            case ClipKind.sleep: sleep(s); break;
            case ClipKind.hide: hide(s); break;
            case ClipKind.walk: walk(s); break;
            case ClipKind.carry: carry(s); break;
        }
        ctx.restoreGState();
    }

    private static readonly string[] ringLabels = ["Chill", "Play", "Pet", "Feed", "Sleep", "Hide"];

    /// A click opens the ring around the sitting pet; the pointer then runs over its six actions.
    private static void ring(Stage s)
    {
        var (t, u) = (s.t, s.u);
        var feet = new CGPoint(s.w / 2, s.floor);
        var centre = new CGPoint(feet.x, feet.y + 62 * u);
        // Clockwise from the top, as the ring lays them out.
        CGPoint spot(int i, double reach) => new(centre.x + Math.Sin(i * Math.PI / 3) * 76 * u * reach, centre.y + Math.Cos(i * Math.PI / 3) * 76 * u * reach);
        var step = Math.Clamp((t - 1.4) / 0.48, 0, 5.99);
        var hovered = t is >= 1.4 and <= 4.3 ? (int)step : -1;
        var look = hovered < 0 ? new CGVector(0.3, 0) : new CGVector(Math.Sin(hovered * Math.PI / 3), Math.Cos(hovered * Math.PI / 3));
        s.pet(feet, CatPose.sit, look: look);
        var closing = 1 - ease(ramp(t, 4.3, 4.7));
        for (var i = 0; i < 6; i++)
        {
            var pop = ease(ramp(t, 0.7 + i * 0.06, 1 + i * 0.06)) * closing;
            if (pop <= 0) continue;
            var p = spot(i, 0.6 + 0.4 * pop);
            var on = i == hovered;
            s.circle(p, 21 * u * pop, on ? accentColor : CGColor.gray(1, 0.97), accentColor with { a = 0.5 });
            if (pop > 0.6) s.label(ringLabels[i], p, 9.5 * u, on ? CGColor.gray(1, 1) : CGColor.gray(0.2, 1));
        }
        // The pointer comes in and clicks the pet, then glides from action to action.
        var click = new CGPoint(feet.x + 6 * u, feet.y + 30 * u);
        CGPoint over(int i) => new(spot(i, 1).x + 6 * u, spot(i, 1).y - 8 * u);
        var h = (int)step;
        var pointer = t < 0.7 ? lerp(new CGPoint(s.w * 0.85, s.floor + 30 * u), click, ease(ramp(t, 0, 0.5)))
            : t < 1.4 ? lerp(click, over(0), ease(ramp(t, 1, 1.4)))
            : lerp(over(Math.Max(0, h - 1)), over(h), ease(Math.Min(1, (step - h) / 0.4)));
        s.ripple(click, t - 0.6);
        s.cursor(pointer, t is > 0.55 and < 0.7);
    }

    /// The toy is thrown in, bounces, and the pet runs to it, bats it on and follows.
    private static void toy(Stage s)
    {
        var (t, u, w) = (s.t, s.u, s.w);
        var r = 6.5 * s.k;
        var hold = new CGPoint(w * 0.88, s.floor + 140 * u);
        var land = w * 0.6;
        var rest = land + w * 0.03;
        var end = w * 0.8;
        CGPoint ball;
        if (t < 0.5) ball = hold with { y = hold.y + Math.Sin(t * 18) * 2 * u };
        else if (t < 1.3) { var q = (t - 0.5) / 0.8; ball = new(lerp(hold.x, land, q), s.floor + r + (hold.y - s.floor - r) * (1 - q * q)); }
        else if (t < 1.7) { var q = (t - 1.3) / 0.4; ball = new(lerp(land, rest, q), s.floor + r + 96 * u * q * (1 - q)); }
        else ball = new(lerp(rest, end, 1 - Math.Pow(1 - ramp(t, 3, 3.8), 2)), s.floor + r);
        var start = w * 0.2;
        var batAt = rest - 24 * s.pk;
        var by = end - 34 * s.pk;
        if (t < 1.7) s.pet(new(start, s.floor), CatPose.crouch, look: new(1, Math.Clamp((ball.y - s.floor) / (150 * u), 0, 1)));
        else if (t < 2.8) s.pet(new(lerp(start, batAt, ease(ramp(t, 1.7, 2.8))), s.floor), CatPose.run);
        else if (t < 3.4) s.pet(new(batAt, s.floor), CatPose.bat, look: new(1, -0.4));
        else if (t < 4.3) s.pet(new(lerp(batAt, by, ease(ramp(t, 3.4, 4.3))), s.floor), CatPose.walk);
        else s.pet(new(by, s.floor), CatPose.sit, look: new(-0.3, 0));
        CatRenderer.drawToy(s.ctx, new CGRect(ball.x - 2 * r, ball.y - 2 * r, 4 * r, 4 * r), ball, s.k);
        if (t < 0.6) s.cursor(new CGPoint(ball.x + 2 * u, ball.y - 2 * u), t < 0.5);
    }

    /// The pointer strokes the pet's head and hearts float up.
    private static void hearts(Stage s)
    {
        var (t, u) = (s.t, s.u);
        var feet = new CGPoint(s.w / 2, s.floor);
        var head = new CGPoint(feet.x + 12 * s.pk, feet.y + 34 * s.pk);
        var stroking = t is > 0.3 and < 3.6;
        s.pet(feet, CatPose.sit, look: stroking ? new(0.1, 0.7) : new(-0.2, 0));
        for (var n = 0; n < 6; n++)
        {
            var life = (t - 0.5 - n * 0.5) / 1.6;
            if (life is <= 0 or >= 1) continue;
            var at = new CGPoint(head.x + Math.Sin(n * 2.3) * 16 * u + Math.Sin(life * 5 + n) * 4 * u, head.y + 12 * u + life * 70 * u);
            CatRenderer.drawHeart(s.ctx, at, 1.3 * u * (0.7 + 0.5 * life), Math.Sin(life * Math.PI));
        }
        if (stroking) s.cursor(new CGPoint(head.x + Math.Sin((t - 0.3) * 5) * 14 * u, head.y + 8 * s.pk), true);
    }

    /// The pet walks to its bowl, empties it, and washes up.
    private static void feed(Stage s)
    {
        var (t, u) = (s.t, s.u);
        var bowl = s.w * 0.62;
        var eatAt = bowl - 22 * s.pk;
        var left = 1 - ramp(t, 1.7, 3.6);
        if (left > 0) s.fill(new CGRect(bowl - 15 * u, s.floor + 10 * u, 30 * u, 12 * u * left + 2 * u), new CGColor(0.55, 0.36, 0.2, 1), 4 * u);
        if (t < 1.5) s.pet(new(lerp(s.w * 0.2, eatAt, ease(ramp(t, 0, 1.5))), s.floor), CatPose.walk);
        else s.pet(new(eatAt, s.floor), t < 3.7 ? CatPose.eat : CatPose.groom);
        // The bowl is drawn over the pet, so the head dips into it.
        var body = new CGMutablePath();
        body.move(new(bowl - 23 * u, s.floor + 14 * u));
        body.addLine(new(bowl + 23 * u, s.floor + 14 * u));
        body.addLine(new(bowl + 15 * u, s.floor));
        body.addLine(new(bowl - 15 * u, s.floor));
        body.closeSubpath();
        s.ctx.setFillColor(accentColor);
        s.ctx.addPath(body);
        s.ctx.fillPath();
        s.fill(new CGRect(bowl - 24 * u, s.floor + 12 * u, 48 * u, 4 * u), CGColor.gray(1, 0.35), 2 * u);
    }

    /// A wash, then a curl into a loaf as the room goes dark, and the Z's.
    private static void sleep(Stage s)
    {
        var t = s.t;
        var feet = new CGPoint(s.w / 2, s.floor);
        var night = ease(ramp(t, 1, 2));
        if (night > 0) s.circle(new CGPoint(s.w * 0.8, 175 * s.u), 14 * s.u, new CGColor(1, 0.95, 0.7, night), null);
        s.pet(feet, t < 1.1 ? CatPose.groom : t < 1.5 ? CatPose.crouch : CatPose.asleep);
        if (t > 1.7) PetController.drawZzz(s.ctx, new CGPoint(feet.x + 14 * s.pk, feet.y + 14 * s.pk), t - 1.7, right: true);
    }

    /// The pet says it will keep out of the way and fades out; later it is back.
    private static void hide(Stage s)
    {
        var (t, u) = (s.t, s.u);
        var feet = new CGPoint(s.w / 2, s.floor);
        if (t < 2.35 || t >= 3.6) s.pet(feet, CatPose.sit, look: t < 2 ? new(0.2, 0.1) : new(-0.3, 0));
        // The pet's window fades as a whole; here the wall is laid over it, which looks the same.
        if (t is > 2 and < 2.35) s.fill(new CGRect(feet.x - 45 * s.pk, s.floor + 0.5, 90 * s.pk, 60 * s.pk), s.wall with { a = ramp(t, 2, 2.35) });
        if (t is > 0.2 and < 2)
            PetController.drawBubble(s.ctx, "Okay, I'll stay out of your way. Back in 30 minutes!", s.profile.displayName,
                new CGPoint(feet.x + 12 * s.pk, feet.y + 34 * s.pk), s.size);
        if (t is > 2.5 and < 3.6)
        {
            var later = TextLayout.make("30 minutes later…", 13 * u, TextWeight.Medium);
            later.draw(s.ctx, new CGPoint(0, 130 * u), s.w, TextAlign.Center, CGColor.gray(0.35, 1), alpha: Math.Sin(Math.PI * ramp(t, 2.5, 3.6)));
        }
    }

    /// The pet walks along a window's top edge and hops down beside it.
    private static void walk(Stage s)
    {
        var (t, u, w) = (s.t, s.u, s.w);
        var top = s.floor + 100 * u;
        var frame = new CGRect(w * 0.3, s.floor, w * 0.44, top - s.floor);
        s.ctx.saveGState();
        s.ctx.setShadow(new CGSize(0, -2 * u), 10 * u, CGColor.gray(0, 0.22));
        s.fill(frame, CGColor.gray(1, 1), 6 * u);
        s.ctx.restoreGState();
        s.fill(new CGRect(frame.minX, top - 18 * u, frame.width, 18 * u), CGColor.gray(0.9, 1), 6 * u);
        s.fill(new CGRect(frame.minX, top - 18 * u, frame.width, 8 * u), CGColor.gray(0.9, 1));
        for (var i = 0; i < 3; i++) s.circle(new CGPoint(frame.maxX - (10 + 12 * i) * u, top - 9 * u), 3.5 * u, CGColor.gray(0.72, 1), null);
        for (var i = 0; i < 3; i++) s.fill(new CGRect(frame.minX + 14 * u, top - (38 + 16 * i) * u, frame.width * (0.7 - 0.15 * i), 6 * u), CGColor.gray(0.88, 1), 3 * u);
        var (from, to, down) = (w * 0.33, w * 0.72, w * 0.86);
        if (t < 3) s.pet(new(lerp(from, to, t / 3), top), CatPose.walk);
        else if (t < 3.8)
        {
            var q = (t - 3) / 0.8;
            s.pet(new(lerp(to, down, q), lerp(top, s.floor, q * q) + 40 * u * q * (1 - q)), q < 0.45 ? CatPose.jump : CatPose.fall);
        }
        else s.pet(new(down, s.floor), CatPose.sit, right: false, look: new(0.5, 0.4));
    }

    /// The pointer picks the pet up by the scruff, carries it over and lets go.
    private static void carry(Stage s)
    {
        var (t, u, w) = (s.t, s.u, s.w);
        var seat = new CGPoint(w * 0.3, s.floor);
        var scruff = new CGPoint(seat.x + 4 * s.pk, seat.y + 44 * s.pk);
        var drop = new CGPoint(w * 0.66, s.floor + 50 * u);
        // The held pose hangs below its feet point, so the pointer holds it 48 points above.
        CGPoint held(double q) => new(lerp(seat.x, drop.x, q) + Math.Sin((t - 0.8) * 6) * 4 * u * (1 - ramp(t, 2.5, 2.9)), lerp(seat.y + 4 * u, drop.y, q));
        if (t < 0.8)
        {
            s.pet(seat, CatPose.sit, look: new(0.6, 0.6));
            s.cursor(lerp(new CGPoint(w * 0.55, s.floor + 160 * u), scruff, ease(ramp(t, 0, 0.65))), t > 0.65);
        }
        else if (t < 2.9)
        {
            var feet = held(ease(ramp(t, 0.8, 2.5)));
            s.pet(feet, CatPose.held);
            s.cursor(new CGPoint(feet.x, feet.y + 48 * s.pk), true);
        }
        else
        {
            var q = ramp(t, 2.9, 3.35);
            var pose = q < 1 ? CatPose.fall : t < 3.55 ? CatPose.crouch : CatPose.sit;
            s.pet(new(drop.x, lerp(drop.y, s.floor, q * q)), pose, look: new(-0.4, 0));
            s.cursor(new CGPoint(drop.x + 30 * u * ramp(t, 2.9, 4), drop.y + 48 * s.pk + 30 * u * ramp(t, 2.9, 4)), false);
        }
        s.ripple(scruff, t - 0.65);
    }

    private static double ramp(double t, double from, double to) => Math.Clamp((t - from) / (to - from), 0, 1);
    private static double ease(double x) => x * x * (3 - 2 * x);
    private static double lerp(double a, double b, double q) => a + (b - a) * q;
    private static CGPoint lerp(CGPoint a, CGPoint b, double q) => new(lerp(a.x, b.x, q), lerp(a.y, b.y, q));

    /// One frame's stage: its size and the units everything is laid out in.
    private sealed class Stage(CGContext ctx, CGSize size, PetProfile profile, double t)
    {
        public readonly CGContext ctx = ctx;
        public readonly CGSize size = size;
        public readonly PetProfile profile = profile;
        public readonly double t = t;
        public double w => size.width;
        /// Layout points per point of the 230-point-high stage the clips were laid out for.
        public double u => size.height / 230;
        public double floor => 40 * u;
        /// The scale the pet is drawn at.
        public double k => 1.7 * u;
        /// The same with the pet's own size, for the contract's head and body positions.
        public double pk => k * profile.size * profile.breed.shape.scale;
        public CGColor wall { get; private set; }

        public void backdrop(double night)
        {
            wall = mix(new(0.95, 0.94, 0.92, 1), new(0.55, 0.6, 0.78, 1), night);
            fill(new CGRect(0, 0, w, size.height), wall);
            fill(new CGRect(0, 0, w, floor), mix(new(0.87, 0.83, 0.77, 1), new(0.45, 0.47, 0.6, 1), night));
            fill(new CGRect(0, floor - 1, w, 1), CGColor.gray(0, 0.12));
        }

        public void pet(CGPoint feet, CatPose pose, bool right = true, CGVector look = default)
        {
            ctx.saveGState();
            ctx.translateBy(feet.x, feet.y);
            ctx.scaleBy(k, k);
            CatRenderer.draw(ctx, profile, new CatRenderState { pose = pose, time = t, look = look, facingRight = right });
            ctx.restoreGState();
        }

        public void fill(CGRect r, CGColor color, double radius = 0)
        {
            ctx.setFillColor(color);
            ctx.addPath(CGMutablePath.roundedRect(r, radius, radius));
            ctx.fillPath();
        }

        public void circle(CGPoint c, double r, CGColor color, CGColor? edge)
        {
            var box = new CGRect(c.x - r, c.y - r, 2 * r, 2 * r);
            fill(box, color, r);
            if (edge is not { } e) return;
            ctx.setStrokeColor(e);
            ctx.setLineWidth(1.2 * u);
            ctx.addPath(CGMutablePath.roundedRect(box, r, r));
            ctx.strokePath();
        }

        public void label(string text, CGPoint centre, double points, CGColor color)
        {
            var layout = TextLayout.make(text, points, TextWeight.Semibold);
            layout.draw(ctx, new CGPoint(centre.x - layout.width / 2, centre.y + layout.height / 2), layout.width, TextAlign.Left, color);
        }

        /// An arrow pointer with its tip at `tip`, a touch smaller while pressed.
        public void cursor(CGPoint tip, bool pressed)
        {
            var m = u * (pressed ? 0.9 : 1);
            var arrow = new CGMutablePath();
            arrow.move(tip);
            foreach (var (x, y) in new[] { (0.0, -17.0), (4.0, -13.0), (7.0, -19.5), (9.5, -18.5), (6.5, -12.0), (12.0, -12.0) })
                arrow.addLine(new(tip.x + x * m, tip.y + y * m));
            arrow.closeSubpath();
            ctx.setStrokeColor(CGColor.gray(1, 1));
            ctx.setLineWidth(2.4 * m);
            ctx.addPath(arrow);
            ctx.strokePath();
            ctx.setFillColor(CGColor.gray(0.1, 1));
            ctx.addPath(arrow);
            ctx.fillPath();
        }

        /// A click's ring in the accent, spreading and fading over 0.4 seconds of `age`.
        public void ripple(CGPoint at, double age)
        {
            if (age is < 0 or > 0.4) return;
            var r = (4 + age * 60) * u;
            var box = new CGRect(at.x - r, at.y - r, 2 * r, 2 * r);
            ctx.setStrokeColor(accentColor with { a = 1 - age / 0.4 });
            ctx.setLineWidth(2 * u);
            ctx.addPath(CGMutablePath.roundedRect(box, r, r));
            ctx.strokePath();
        }

        private static CGColor mix(CGColor a, CGColor b, double q) => new(lerp(a.r, b.r, q), lerp(a.g, b.g, q), lerp(a.b, b.b, q), 1);
    }
}
