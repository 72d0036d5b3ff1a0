/*
 * Runs the pet on the desktop. A frame clock calls tick, which updates the world and the brain,
 * then places and repaints three override-redirect panels (pet, thrown toy, censor box) and the
 * action ring, and sets where each accepts clicks. Pointer events from the panels are turned into
 * world points through the shared coords and fed to the brain. Drags end either on release or when
 * a move finds the button already up. The tick rate adapts to activity, battery saver, screen lock
 * and user idle time, and position() must run before redrawPet() because it leaves the sub-pixel
 * residue the redraw shifts by.
 */
using DeskPet.Linux;
using SkiaSharp;

namespace DeskPet.Shell;

/// Drives the pet on the Linux desktop: the pet, toy and censor overlay windows, the action ring and
/// the right-click menu.
public sealed partial class PetController : IDisposable
{
    public readonly ProfileStore store;
    public readonly IDesktop desktop;
    public readonly World world;
    public readonly PetBrain brain;
    private readonly LayeredWindow panel;
    public readonly RingWindow ring;
    private readonly LayeredWindow toyPanel;
    private readonly LayeredWindow censorPanel;
    public Action? onOpenSettings, onQuit;
    /// Converts between world points and screen pixels.
    public readonly Coords coords = new();

    private double lastTick = Clock.now();
    private readonly FrameClock timer;
    /// The tick rate while the pet is hidden or the screen is locked.
    private const double idleFps = 2;
    /// Sub-pixel residue of the pet anchor (points). The panel moves in whole pixels; the remainder
    /// is drawn as a canvas shift instead, so slow movement stays smooth.
    private CGPoint subpixel = CGPoint.zero;
    /// <summary>
    /// The scale the panels were last sized for; tick compares it to spot a screen change.
    /// </summary>
    private double lastScale;
    /// <summary>
    /// Counts ticks for the every-third-frame redraw.
    /// </summary>
    private int frameCount;
    /// The pending hide-for-a-while job; canceled when the pet is shown or hidden directly.
    private CancellationTokenSource? hideTask;
    /// Keeps the pet's override-redirect layers above regular app windows without a per-tick stack
    /// request to the X server.
    private double lastRaise;
    /// <summary>
    /// draggingPet and draggingToy track drags started on each panel; screenLocked and batterySaver
    /// are refreshed by the once-a-second poll in tick.
    /// </summary>
    private bool draggingPet, draggingToy, screenLocked, batterySaver;
    /// Time since the last real input event, for the power policy.
    private double userIdle;

    public PetController(ProfileStore store)
    {
        this.store = store;
        this.desktop = OS.makeDesktop(coords);
        world = new World(this.desktop);
        brain = new PetBrain(world, store);
        brain.cursorProvider = () => coords.cursor();
        brain.idleProvider = OS.idleSeconds;
        // Measure the screen before sizing the panels.
        coords.refresh();
        panel = new LayeredWindow(px(DeskPet.PetController.viewSize.width),
                                  px(DeskPet.PetController.viewSize.height));
        toyPanel = new LayeredWindow(px(toySize.width), px(toySize.height));
        // The censor panel starts at a token 40×40 pixels; positionCensor resizes it to its box
        // every frame it is shown.
        censorPanel = new LayeredWindow(40, 40);
        ring = new RingWindow(coords);
        // ── wiring ────────────────────────────────────────────────────────
        brain.onTap = () => toggleMenu();
        ring.onDismiss = () => brain.setMenuOpen(false);
        ring.isOverPet = () => brain.hitRect().contains(coords.cursor());

        // Reads the cursor from the event, not the device; a release that never arrived ends the drag.
        panel.onLeftDown = (x, y) => { wake(); draggingPet = true; panel.captureMouse(); brain.mouseDown(coords.toWorld(x, y)); };
        panel.onMouseMove = (x, y) =>
        {
            if (!draggingPet) return;
            if (!Mouse.leftDown) { endPetDrag(x, y); return; }   // the release was swallowed (menu, WM)
            brain.mouseDragged(coords.toWorld(x, y));
        };
        panel.onLeftUp = endPetDrag;

        panel.onRightDown = (_, _) => showContextMenu();
        toyPanel.onLeftDown = (x, y) =>
        {
            var p = coords.toWorld(x, y);
            draggingToy = true; toyPanel.captureMouse();
            // A press starts a fresh sample window holding only the grab point, so an earlier
            // drag's samples never feed this throw.
            samples.Clear(); samples.Add((Clock.now(), p));
            brain.grabToy(p);
        };
        toyPanel.onMouseMove = (x, y) =>
        {
            if (!draggingToy) return;
            if (!Mouse.leftDown) { endToyDrag(x, y); return; }
            var p = coords.toWorld(x, y);
            var now = Clock.now();
            samples.Add((now, p));
            // Only samples from the last 0.1 s are kept; at 60 moves a second that is about six
            // points to measure a throw over.
            samples.RemoveAll(s => now - s.t > 0.1);
            brain.dragToy(p);
        };
        toyPanel.onLeftUp = endToyDrag;

        // The world is refreshed, the panel placed and drawn before it is shown, so the first
        // visible frame is already right; the timer starts last, once every field tick reads
        // exists.
        world.update(Clock.now(), forceFresh: true);
        position();
        redrawPet();
        panel.show();
        lastScale = coords.scale;
        timer = new FrameClock(60, tick);
    }

    /// <summary>
    /// Rounds up so a panel never comes out smaller than its size in points: 110 points at scale
    /// 1.25 is 137.5, giving 138 pixels.
    /// </summary>
    private int px(double points) => (int)Math.Ceiling(points * coords.scale);

    /// A world rect as a pixel rect relative to the given window.
    private PixelRect localRect(LayeredWindow w, CGRect r)
    {
        // World space is y-up, so the top-left pixel comes from (minX, maxY) and the bottom-right
        // from (maxX, minY); subtracting the window origin makes the rect window-relative.
        var (x0, y0) = coords.toPixels(new CGPoint(r.minX, r.maxY));
        var (x1, y1) = coords.toPixels(new CGPoint(r.maxX, r.minY));
        return new PixelRect(x0 - w.x, y0 - w.y, x1 - x0, y1 - y0);
    }

    private void endPetDrag(int x, int y)
    {
        // Both the release event and a move that finds the button already up call this; the guard
        // keeps the second call from ending the drag twice.
        if (!draggingPet) return;
        draggingPet = false;
        panel.releaseMouse();
        brain.mouseUp(coords.toWorld(x, y));
    }

    /// Throws the toy with the velocity across the recent samples, unless the pointer had come to
    /// rest before the release.
    private void endToyDrag(int x, int y)
    {
        if (!draggingToy) return;
        draggingToy = false;
        toyPanel.releaseMouse();
        var p = coords.toWorld(x, y);
        var now = Clock.now();
        var velocity = CGVector.zero;
        // The toy is thrown only if a sample arrived within 0.08 s, so a pointer that paused
        // longer drops it with zero velocity. The span is floored at 0.016 s: with the oldest
        // sample 0.05 s old at x 100 and release at x 150, velocity is 50 / 0.05 = 1000 points a
        // second, while a sample only 0.005 s old divides by 0.016, giving 3125 instead of 10000.
        if (samples.Count > 0 && now - samples[^1].t < 0.08)
        {
            var first = samples[0];
            var span = Math.Max(0.016, now - first.t);
            velocity = new CGVector((p.x - first.p.x) / span, (p.y - first.p.y) / span);
        }
        samples.Clear();
        brain.releaseToy(p, velocity);
    }

    /// The toy's recent drag samples (the last 0.1 s) — a window rather than only the newest pair.
    /// The release delta alone flings along wherever a twitch happened to land mid-drag.
    private readonly List<(double t, CGPoint p)> samples = [];

    /// When battery, lock and idle state were last polled (once a second).
    private double lastPowerCheck = -10;
    private CGPoint lastMouse = CGPoint.zero;

    /// Tick rates: fast while something is happening, calm once the pet has settled; both slower on
    /// battery saver. `wake()` runs on real events and holds the fast rate a little longer.
    private double fastFps => batterySaver ? 30 : 60;
    /// <summary>
    /// Asleep gives 10 and awake 15, and more than 60 s without user input overrides both with 5.
    /// Battery saver then takes two thirds, so an awake pet on saver runs at 10 and an idle one at
    /// about 3.3.
    /// </summary>
    private double calmFps { get { var f = brain.isAsleep ? 10.0 : 15.0; if (userIdle > 60) f = 5.0; return batterySaver ? f * (2.0 / 3) : f; } }
    private double busyUntil;

    private static readonly CGSize toySize = new(110, 70);

    private void wake()
    {
        // Max keeps any later deadline canRest already set; the hidden check leaves the idle rate
        // alone until show() restores the fast one.
        busyUntil = Math.Max(busyUntil, Clock.now() + 0.6);
        if (!isHidden) timer.setFps(fastFps);
    }

    /// Whether the tick may ease to `calmFps`: not while a button is down, the pointer moves near the
    /// pet, the pet is held or dragged, or the ring is open.
    private bool canRest(double now, CGPoint mouse)
    {
        // A held button resets the deadline every tick, so the fast rate lasts until 0.6 s after
        // release.
        if (Mouse.leftDown || Mouse.rightDown) busyUntil = now + 0.6;
        // 0.5: a stationary pointer on a HiDPI display can wobble by a fraction of a point.
        if (mouse.dist(lastMouse) > 0.5 && mouse.dist(brain.visualPos) < 320) busyUntil = now + 0.6;
        lastMouse = mouse;
        // A perch that moved in the last second keeps the fast tick, so the pet follows it smoothly.
        if (now - world.lastPerchMove < 1) busyUntil = Math.Max(busyUntil, world.lastPerchMove + 1);
        return brain.isCalm && !brain.isHeld && !draggingPet && !ring.isOpen && now >= busyUntil;
    }

    private void tick()
    {
        // While hidden nothing is updated or drawn and lastTick goes stale, which is why show()
        // resets it.
        if (isHidden) { timer.setFps(idleFps); return; }
        var wall = Clock.now();
        // Battery, lock and idle state are polled at most once a second rather than every frame.
        if (wall - lastPowerCheck > 1) { lastPowerCheck = wall; screenLocked = OS.isScreenLocked(); batterySaver = OS.isBatterySaverOn(); userIdle = OS.idleSeconds(); }
        if (screenLocked) { lastTick = wall; timer.setFps(idleFps); return; }   // nobody can see it; don't burn the CPU rendering
        try
        {
        var now = Clock.now();
        // The real elapsed time is clamped between 0.001 s and the larger of 0.05 s and one and a
        // half intervals, so a stall doesn't make the pet jump: at a calm 5 fps an interval of 0.2
        // allows 0.3, and a 2 s pause at 60 fps still counts as 0.05.
        var dt = Math.Min(Math.Max(0.05, timer.interval * 1.5), Math.Max(0.001, now - lastTick));
        lastTick = now;
        // A fresh window scan is forced while the brain needs live window data or the ring is
        // open.
        world.update(now, forceFresh: brain.needsLiveWindows || ring.isOpen,
            keepPerch: brain.perchWindowID, stable: brain.isCalm);
        // Newly connected or resolution changed — re-measure before the position math.
        if (coords.scale != lastScale) { lastScale = coords.scale; screensChanged(); }
        brain.update(dt, now);
        position();
        positionFallingToy();
        positionCensor();
        // The ring tracks the pet's menu point while the pet stands, and is closed once the pet
        // leaves the ground.
        if (ring.isOpen)
        {
            if (brain.isGrounded) ring.follow(brain.menuCenter);
            else closeMenu();
        }
        ring.tick(now);

        var cursor = coords.cursor();
        // Same click-through criterion as hitRect; dragging forces opaque.
        var overCat = brain.isHeld || draggingPet || brain.hitRect().contains(cursor);
        // Click-through is off only while the pointer is over the pet's hit rect or the pet is
        // held or dragged, so clicks anywhere else reach the windows underneath.
        panel.setClickThrough(!overCat);
        // Keep the hit area consistent with the click-through state so the two paths agree.
        panel.setHitArea(brain.isHeld || draggingPet ? null : localRect(panel, brain.hitRect()));
        // The toy is only grabbable within its own radius around its center.
        bool toyTakesClicks(double radius)
        {
            if (draggingToy || brain.toyIsGrabbed) return true;
            if (brain.toyGrabbable && brain.toyCenter is { } c && c.dist(cursor) < radius) return true;
            return false;
        }
        // The grab radius grows with the pet but never drops below 18 points: 18 at scale 1, 31.2
        // at scale 2.
        var toyRadius = Math.Max(18, 15.6 * brain.scale);
        var toyClickable = toyTakesClicks(toyRadius);
        toyPanel.setClickThrough(!toyClickable);
        // During a grab the hit area is cleared to null, as for the pet panel. Otherwise it is the
        // square of side 2 × radius around the toy's center, or empty when the toy can't be
        // grabbed.
        toyPanel.setHitArea(draggingToy || brain.toyIsGrabbed
            ? null
            : brain.toyGrabbable && brain.toyCenter is CGPoint pt
                ? localRect(toyPanel, new CGRect(pt.x - toyRadius, pt.y - toyRadius, 2 * toyRadius, 2 * toyRadius)) : PixelRect.empty);

        frameCount++;
        var resting = canRest(now, cursor);
        // A resting pet redraws on every slower tick and an uncalm one on every tick. A calm pet
        // not yet resting redraws every third tick, 20 times a second at 60 fps, while position()
        // still moves the panel each tick.
        if (resting || !brain.isCalm || frameCount % 3 == 0) redrawPet();
        timer.setFps(resting ? calmFps : fastFps);
        // Stacking is re-asserted every 2 s instead of every tick; the ring is raised first, then
        // the pet, toy and censor panels after it.
        if (now - lastRaise > 2)
        {
            lastRaise = now;
            if (ring.isOpen) ring.bringToTop();
            panel.bringToTop();
            if (toyPanel.isVisible) toyPanel.bringToTop();
            if (censorPanel.isVisible) censorPanel.bringToTop();
        }
        }
        catch (Exception e) { Log.error("tick", e); }
    }

    private void position()
    {
        var v = brain.visualPos;
        // Panel top-left in world points: the anchor is where visualPos falls inside the view, and
        // adding the view height moves from the view's bottom edge to its top, since the world is
        // y-up.
        var o = new CGPoint(v.x - DeskPet.PetController.anchor.x, v.y - DeskPet.PetController.anchor.y + DeskPet.PetController.viewSize.height);
        var (dx, dy) = coords.toPixelsExact(o);
        // Example at scale 2: dx 100.6 puts the panel at x 100 and leaves 0.3 points, and dy 50.4
        // gives 50 and -0.2, negated because pixel y grows downward.
        int panelX = (int)Math.Floor(dx), panelY = (int)Math.Floor(dy);
        // The residue back in points: the cached surface is a `scale`-times-larger pixel bitmap.
        subpixel = new CGPoint((dx - panelX) / coords.scale, -(dy - panelY) / coords.scale);
        panel.moveTo(panelX, panelY);
    }

    /// The world toy gets its own override-redirect panel, so it isn't clipped to the pet's window.
    private void positionFallingToy()
    {
        // With no toy in the world the panel is hidden and nothing else is done.
        if (brain.toyInWorld is not { } ft) { if (toyPanel.isVisible) toyPanel.hide(); return; }
        var r = 6.5 * brain.scale;
        // The toy's center sits one radius (6.5 × pet scale) above its bottom point, and the panel
        // is centered on it.
        var p = new CGPoint(ft.bottom.x, ft.bottom.y + r);
        var (px, py) = coords.toPixels(p);
        toyPanel.moveTo(px - toyPanel.width / 2, py - toyPanel.height / 2);
        var scale = brain.scale;
        toyPanel.draw(c =>
        {
            c.Scale((float)coords.scale);
            var ctx = new CGContext(c);
            ctx.yUp(toySize.height);
            CatRenderer.drawToy(ctx, new CGRect(0, 0, toySize.width, toySize.height), p, scale);
        });
        // Shown and raised only on the change to visible; later frames just move and redraw it.
        if (!toyPanel.isVisible) { toyPanel.show(); toyPanel.bringToTop(); }
    }

    private void positionCensor()
    {
        if (brain.censorBox is not { } cb) { if (censorPanel.isVisible) censorPanel.hide(); return; }
        // The box is snapped to whole points and kept at least 4×4 points, so a tiny or zero-size
        // box still yields a drawable panel.
        var f = new CGRect(G.round(cb.rect.minX), G.round(cb.rect.minY), Math.Max(4, G.round(cb.rect.width)), Math.Max(4, G.round(cb.rect.height)));
        var width = (int)Math.Ceiling(f.width * coords.scale);
        var height = (int)Math.Ceiling(f.height * coords.scale);
        censorPanel.resize(width, height);
        var (ox, oy) = coords.toPixels(new CGPoint(f.minX, f.maxY));
        censorPanel.moveTo(ox, oy);
        var snap = brain.snapshot();
        // Feet are given relative to the box's bottom-left so the pet can be drawn inside the box
        // at the same 1.25 zoom redrawPet uses.
        var feet = new CGPoint(brain.visualPos.x - f.minX, brain.visualPos.y - f.minY);
        censorPanel.draw(canvas =>
        {
            canvas.Scale((float)coords.scale);
            var ctx = new CGContext(canvas);
            ctx.yUp(f.height);
            // (int)(time × 5) is a step that changes five times a second.
            CatRenderer.drawCensor(ctx, new CGRect(0, 0, f.width, f.height), 4.2 * brain.scale / 1.25, cb.alpha, cb.did, (int)(snap.time * 5), (store.profile, snap.cat, feet, 1.25));
        });
        if (!censorPanel.isVisible) { censorPanel.show(); censorPanel.bringToTop(); }
    }

    private void redrawPet()
    {
        // One snapshot per frame, so the pet, marks, hearts and bubble all come from the same
        // brain state.
        var snap = brain.snapshot();
        var profile = store.profile;
        var size = DeskPet.PetController.viewSize;
        panel.draw(canvas =>
        {
            // Points to pixels, then the painters' y-up context.
            canvas.Scale((float)coords.scale);
            var ctx = new CGContext(canvas);
            ctx.yUp(size.height);
            // The drawing origin is the anchor plus the residue left by position(), which is why
            // position() has to run first.
            var o = new CGPoint(DeskPet.PetController.anchor.x + subpixel.x, DeskPet.PetController.anchor.y + subpixel.y);
            ctx.saveGState();
            ctx.translateBy(o.x, o.y);
            ctx.scaleBy(1.25, 1.25);
            CatRenderer.draw(ctx, profile, snap.cat);
            ctx.restoreGState();
            // The head point is mirrored by facing direction, and the Z's, marks and bubble are
            // all placed relative to it.
            var head = new CGPoint(o.x + (snap.cat.facingRight ? snap.headX : -snap.headX), o.y + snap.headHeight);
            // head-relative, like the other marks
            if (snap.cat.pose == CatPose.asleep) drawZzz(ctx, head, snap.time, right: snap.cat.facingRight);
            if (snap.mark is { } gag)
            {
                var side = snap.cat.facingRight ? 1.0 : -1;
                var scale = snap.scale;
                // An exclamation goes just ahead of and well above the head, while other marks sit
                // behind it and a little higher; all offsets scale with the pet.
                var pos = gag == GagMark.exclaim
                    ? new CGPoint(head.x + side * 2 * scale, head.y + 20 * scale)
                    : new CGPoint(head.x - side * 14 * scale, head.y + 6 * scale);
                CatRenderer.drawMark(ctx, gag, pos, scale, snap.time % 1000);
            }
            // The heart bursts use each heart's own scale.
            foreach (var h in snap.hearts) CatRenderer.drawHeart(ctx, new CGPoint(o.x + h.dx, o.y + h.dy), h.scale, h.alpha);
            if (snap.bubble is { } text) drawBubble(ctx, text, profile.displayName, head, size);
        });
    }

    /// After a scale change: panels sized for the new pixels per point, and the world measured
    /// again at once.
    public void screensChanged()
    {
        // Only the pet and toy panels are resized here because the censor panel is resized every
        // frame it is shown.
        coords.refresh();
        panel.resize(px(DeskPet.PetController.viewSize.width), px(DeskPet.PetController.viewSize.height));
        toyPanel.resize(px(toySize.width), px(toySize.height));
        world.update(Clock.now(), forceFresh: true);
        redrawPet();
    }

    private static double frac(double x) => x - Math.Floor(x);

    /// The sleeping Z's — three drifting up and outward on their own clock.
    public static void drawZzz(CGContext ctx, CGPoint p, double time, bool right)
    {
        var side = right ? 1.0 : -1;
        for (var k = 0; k < 3; k++)
        {
            // Each Z runs its own phase a third apart, and life cycles from 0 to 1 every 1 / 0.35
            // ≈ 2.86 s. At life 0.5 a Z is 13 pt high, fully opaque and drawn at 13/17 ≈ 0.76 of
            // the laid-out glyph.
            var life = frac(time * 0.35 + k / 3.0);
            var size = 9 + life * 8;
            var alpha = Math.Sin(life * Math.PI);
            // The glyph is laid out at 17 pt and scaled to its current size.
            var s = size / 17;
            // Over one life a Z drifts 4 to 22 points outward on the facing side and 4 to 34
            // points up; the size / 3 shift keeps the glyph roughly centered on its path.
            var q = new CGPoint(p.x + side * (4 + life * 18) - size / 3, p.y + 4 + life * 30);
            ctx.saveGState();
            ctx.translateBy(q.x, q.y);
            ctx.scaleBy(s, s);
            zLayout.draw(ctx, new CGPoint(0, zLayout.height), zLayout.width, TextAlign.Left,
                new CGColor(0.36, 0.42, 0.68, 1), antialias: true, alpha: alpha);
            ctx.restoreGState();
        }
    }

    private static readonly TextLayout zLayout = TextLayout.make("z", 17, TextWeight.Heavy);

    /// The talk bubble — rounded rect + tail, both as paths.
    public static void drawBubble(CGContext ctx, string text, string title, CGPoint p, CGSize bounds)
    {
        var t = TextLayout.make(title, 10, TextWeight.Semibold, 220);
        var msg = TextLayout.make(text, 12.5, TextWeight.Medium, 220);
        // Both texts wrap at 220 points. The bubble adds 11 points of padding at each side and 7
        // at top and bottom, matching the inset used for the text below.
        double w = G.ceil(Math.Max(t.width, msg.width)) + 22;
        double h = G.ceil(t.height + msg.height) + 14;
        // Clamped to keep a 4-point margin inside the view at both sides and the top. The bubble's
        // bottom edge sits 14 points above the head unless the top clamp pulls it lower.
        double x = Math.Min(Math.Max(4, p.x - w / 2), bounds.width - w - 4);
        double top = Math.Min(p.y + 14, bounds.height - h - 4);
        var rect = new CGRect(x, top, w, h);
        // The tail stays at least 14 points from each end, so it never meets the 11-point rounded
        // corners.
        var anchorX = Math.Min(Math.Max(p.x, rect.minX + 14), rect.maxX - 14);
        var bubble = CGMutablePath.roundedRect(rect, 11, 11);
        // Tail pointing down at the pet's head
        var tail = new CGMutablePath();
        // The tail's base starts 1 point inside the bubble and its tip reaches 8 below, so the
        // later fill covers the bubble's outline where the two join.
        tail.move(new CGPoint(anchorX - 7, rect.minY + 1));
        tail.addLine(new CGPoint(anchorX, rect.minY - 8));
        tail.addLine(new CGPoint(anchorX + 7, rect.minY + 1));
        tail.closeSubpath();
        // Strokes are drawn with the shadow inside saved state, then the fills go on top without
        // it, hiding the inner half of the outline and the seam.
        ctx.saveGState();
        ctx.setShadow(new CGSize(0, -1), 4, CGColor.gray(0, 0.25));
        ctx.setStrokeColor(CGColor.gray(0.3, 0.9));
        ctx.setLineWidth(1.2);
        ctx.addPath(bubble); ctx.strokePath();
        ctx.addPath(tail); ctx.strokePath();
        ctx.restoreGState();
        ctx.setFillColor(CGColor.gray(1, 0.98));
        ctx.addPath(bubble); ctx.fillPath();
        ctx.addPath(tail); ctx.fillPath();
        var inner = rect.insetBy(11, 7);
        // The title goes on top and the message below it by the title's height, both centered in
        // the padded rect.
        t.draw(ctx, new CGPoint(inner.minX, inner.maxY), inner.width, TextAlign.Center, CGColor.gray(0.45, 1));
        msg.draw(ctx, new CGPoint(inner.minX, inner.maxY - t.height), inner.width, TextAlign.Center, CGColor.gray(0.1, 1));
    }

    // ---- The wheel of actions -----------------------------------------------------------------
    public void toggleMenu() { if (ring.isOpen) closeMenu(); else openMenu(); }

    private void openMenu()
    {
        // The ring opens only while the pet is on the ground; an airborne tap does nothing.
        if (!brain.isGrounded) return;
        brain.setMenuOpen(true);
        // The inner radius scales with the pet but has a floor: 58 points at scale 1, 92 at scale
        // 2.
        ring.open(center: brain.menuCenter, inner: Math.Max(58, 46 * brain.scale),
                  items: menuItems(), screens: world.screens, below: panel);
    }

    public void closeMenu() { ring.close(); brain.setMenuOpen(false); }

    private List<RingItem> menuItems()
    {
        var mode = brain.mode;
        var labels = BrainSupport.menuLabels(mode, brain.isAsleep, brain.isHungry);
        // Actions are matched to labels by index, so this order must follow
        // BrainSupport.menuLabels. The second entry reads mode as it was when the menu was built:
        // playful chills, anything else plays.
        var actions = new Action[]
        {
            () => brain.chill(),
            () => { if (mode == PetBrain.Mode.playful) brain.chill(); else brain.play(); },
            () => brain.startPetting(),
            () => brain.feed(),
            () => brain.toggleSleep(),
            () => hideTemporarily(30),
        };
        // The ring closes before the chosen action runs.
        return labels.Select((l, i) => new RingItem(i, l.glyph, l.label, () => { closeMenu(); actions[i](); })).ToList();
    }

    /// The right-click menu. Closes the ring first and holds the pet still until the menu closes.
    private void showContextMenu()
    {
        closeMenu();
        // The brain stays in menu-open state until the popup reports it has closed.
        brain.setMenuOpen(true);
        OS.popupMenu(panel, contextEntries(), () => brain.setMenuOpen(false));
    }

    /// The right-click menu's shape, in the order it's shown: header, separator, Show when hidden,
    /// settings, separator, quit.
    public List<MenuEntry> contextEntries()
    {
        var entries = new List<MenuEntry>
        {
            new(AppInfo.name, null), new(null, null),
        };
        if (isHidden) entries.Add(new(store.profile.species == Species.Dog ? "Show Dog" : "Show Cat", () => setHidden(false)));
        entries.Add(new("Pet Settings…", () => onOpenSettings?.Invoke()));
        entries.Add(new(null, null));
        entries.Add(new("Quit", () => onQuit?.Invoke()));
        return entries;
    }

    // ---- Hide for a while ---------------------------------------------------------------------

    /// Say so, fade the pet out, then bring it back after the chosen minutes.
    public void hideTemporarily(double minutes)
    {
        brain.say($"Okay, I'll stay out of your way. Back in {(int)minutes} minutes 👋", 2.0);
        // A newer request cancels any pending one, so only the latest schedule runs.
        hideTask?.Cancel();
        var cts = new CancellationTokenSource();
        hideTask = cts;
        _ = hideLater(minutes, cts.Token);
    }

    private async Task hideLater(double minutes, CancellationToken token)
    {
        // Cancellation at any stage lands in the catch, which restores full opacity; a cancel
        // during the long wait doesn't show the pet by itself.
        try
        {
            // The 1.8 s wait leaves the farewell line on screen before the fade. The fade then
            // steps opacity from 1 to 0 over 0.35 s in about 16 ms steps.
            await Task.Delay(TimeSpan.FromSeconds(1.8), token);
            var start = Clock.now();
            while (Clock.now() - start < 0.35)
            {
                token.ThrowIfCancellationRequested();
                panel.setOpacity(1 - (Clock.now() - start) / 0.35);
                await Task.Delay(16, token);
            }
            // hide() restores full opacity on the hidden panel, so the later show() needs no
            // fade-in.
            hide();
            await Task.Delay(TimeSpan.FromMinutes(minutes), token);
            show();
        }
        catch (OperationCanceledException) { panel.setOpacity(1); }
    }

    /// Shows or hides the pet directly; cancels any pending hide-for-a-while.
    public void setHidden(bool h) { hideTask?.Cancel(); hideTask = null; if (h) hide(); else show(); }

    public bool isHidden { get; private set; }

    private void hide()
    {
        // Closing the ring first also clears the brain's menu-open state.
        closeMenu();
        isHidden = true;
        panel.hide();
        toyPanel.hide();
        censorPanel.hide();
        panel.setOpacity(1);   // undo the fade-out so the next show is opaque
    }

    private void show()
    {
        isHidden = false;
        panel.setOpacity(1);
        // Back to the fast rate; the hidden tick left it at idleFps.
        lastTick = Clock.now();
        timer.setFps(fastFps);
        panel.show();
        panel.bringToTop();
    }

    public void Dispose()
    {
        // The timer is disposed before the panels it draws on.
        timer.Dispose();
        hideTask?.Cancel();
        ring.Dispose();
        censorPanel.Dispose();
        toyPanel.Dispose();
        panel.Dispose();
    }

    /// <summary>
    /// True whenever the variable is set to any value.
    /// </summary>
    public static readonly bool debug = Environment.GetEnvironmentVariable("DESKPET_DEBUG") != null;
}
