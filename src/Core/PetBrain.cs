/*
 * Runs a desktop pet's behaviour frame by frame: update advances physics and choices, and snapshot
 * hands the renderer a pose, gaze, marks and hearts. The pet and its toy are both Body instances.
 * A Body either rides a ledge from World, following its window as it moves, or flies under gravity
 * until it lands. Mouse handlers turn presses into taps, carries and throws, and the care methods
 * set flags and timers that update reads. A grounded pet picks acts in live and think, and plans
 * jumps through jumps, aim and planJump before leaping on a computed arc.
 */
namespace DeskPet;

/// The pet's life: where it stands, what it does and how it feels. Time comes only from update's
/// `now` and chance only from its own Random, so a seeded brain lives the same life twice.
public sealed class PetBrain
{
    public enum Mode { chill, playful }
    public readonly record struct Heart(double dx, double dy, double scale, double alpha);
    /// <summary>
    /// headX and headHeight are head()'s scaled head centre, with headX not yet signed by facing.
    /// </summary>
    public readonly record struct Snapshot(double time, CatRenderState cat, double headX, double headHeight, GagMark? mark, double scale, IReadOnlyList<Heart> hearts, string? bubble);
    public readonly record struct Toy(CGPoint bottom);
    public readonly record struct Censor(CGRect rect, double alpha, string did);

    /// <summary>
    /// Callers replace these providers to supply the cursor position and the user's idle seconds;
    /// the defaults let the brain run without them.
    /// </summary>
    public Func<CGPoint> cursorProvider = () => CGPoint.zero;
    public Func<double> idleProvider = () => 0;
    /// <summary>
    /// Invoked from mouseUp when a press ended without becoming a carry.
    /// </summary>
    public Action? onTap;

    /// What the pet does while it stands on something.
    private enum Act { sit, stand, walk, run, crouch, land, groom, eat, bat }

    /// Something that stands on ledges, rides them and falls when they go: the pet and its toy.
    private sealed class Body
    {
        /// <summary>
        /// pos is the point that rests on a ledge. perch is the window stood on, or null for a
        /// screen floor, and perchFrame is the last frame seen for that window, kept so its motion
        /// can be followed.
        /// </summary>
        public CGPoint pos;
        public CGVector vel;
        public bool airborne;
        public uint? perch;
        public CGRect? perchFrame;

        /// Follows the perch window; false when nothing is under it any more.
        public bool ride(World world, double slack)
        {
            if (perch is { } id)
            {
                if (world.frameOf(id) is not { } f) return false;
                // A moved window carries the body by the change in its left edge and top: if the
                // window moves 50 right and 20 up, so does the body.
                if (perchFrame is { } old && old != f) pos = new(pos.x + f.minX - old.minX, pos.y + f.maxY - old.maxY);
                perchFrame = f;
            }
            // Then the body snaps to the height of the supporting ledge found within slack.
            if (world.support(pos, perch, slack) is { } l) { pos = pos with { y = l.y }; return true; }
            // A floor that rose (a panel appeared) lifts what stands on it.
            if (perch == null && world.floorAt(pos.x) is var fl && fl.spans(pos.x) && fl.y > pos.y) { pos = pos with { y = fl.y }; return true; }
            return false;
        }

        /// <summary>
        /// Lands on l with zero velocity. A window ledge records its frame at once, so ride tracks
        /// movement from this moment on.
        /// </summary>
        public void settle(World world, World.Ledge l)
        {
            airborne = false;
            vel = CGVector.zero;
            pos = pos with { y = l.y };
            perch = l.window;
            perchFrame = l.window is { } id ? world.frameOf(id) : null;
        }

        /// <summary>
        /// Clears the perch so the next landing picks a new one.
        /// </summary>
        public void launch(CGVector v) { airborne = true; vel = v; perch = null; perchFrame = null; }

        /// One step of flight under gravity; the ledge it came down on, if any.
        public World.Ledge? fly(World world, double dt, double slack, double top)
        {
            var from = pos;
            // Velocity is updated first, then position, so each step moves at the new speed.
            vel = new(vel.dx, vel.dy - gravity * dt);
            pos = new(pos.x + vel.dx * dt, pos.y + vel.dy * dt);
            var b = world.bounds;
            // Side walls clamp the body and reflect it at 40% speed. The ceiling, measured to the
            // body's top `top` above pos, reflects it downward at 30%.
            if (pos.x < b.minX || pos.x > b.maxX) { pos = pos with { x = Math.Clamp(pos.x, b.minX, b.maxX) }; vel = vel with { dx = -vel.dx * 0.4 }; }
            if (pos.y + top > b.maxY) { pos = pos with { y = b.maxY - top }; vel = vel with { dy = -Math.Abs(vel.dy) * 0.3 }; }
            // Only a falling body can land, so a rising jump passes up through ledges.
            if (vel.dy > 0) return null;
            // landing is given the whole segment from the previous position to the new one.
            if (world.landing(from, pos, slack) is { } l) return l;
            // Between screens (or below every floor) the nearest floor catches it.
            var floor = world.floorAt(pos.x);
            // Above the nearest floor the body keeps flying; at or below it, the body is moved
            // into the floor's span and lands there.
            if (pos.y > floor.y) return null;
            pos = pos with { x = Math.Clamp(pos.x, floor.minX, floor.maxX) };
            return floor;
        }
    }

    /// <summary>
    /// In points per second squared, the same units as positions.
    /// </summary>
    private const double gravity = 1500;
    /// <summary>
    /// Three hours, in seconds.
    /// </summary>
    private const double hungerAfter = 3 * 3600;
    /// The user's idle seconds before the pet dozes off, and below which it wakes again.
    private const double dozeAfter = 300, wakeBelow = 3;
    /// <summary>
    /// The words shown with the censor box.
    /// </summary>
    private static readonly string[] deeds = ["grooming", "licking a paw"];

    private readonly World world;
    private readonly ProfileStore store;
    private readonly Random random;
    private readonly Body pet = new();
    private Body? toy;
    /// <summary>
    /// placed: the first position is set. held: being carried. pressed: a press not yet released.
    /// dozed: asleep because the user was idle, so their return wakes it.
    /// </summary>
    private bool placed, held, pressed, asleep, dozed, menuOpen, toyGrabbed, hungerSaid;
    private CGPoint pressAt, holdAt, heldPrev;
    private CGVector holdOffset, holdVel, toyGrabOffset;
    private Act act = Act.sit;
    /// <summary>
    /// These are clock times compared with now: actUntil ends timed acts, nextThought gates think,
    /// batReady is the cooldown for bats and chase jumps, behindSince times a cursor behind the
    /// pet, and pettingUntil and nextHeart pace the hearts. walkTo is an x.
    /// </summary>
    private double actUntil, nextThought, walkTo, batReady, behindSince, pettingUntil, nextHeart;
    /// <summary>
    /// The foot point and window a planned jump aims for, kept through the walk and crouch that
    /// lead up to it.
    /// </summary>
    private (CGPoint at, uint? window)? jump;
    private bool facingRight = true;
    private CGVector look;
    /// <summary>
    /// fedAt stays NaN until the first update sets it, so hunger counts from start-up.
    /// </summary>
    private double now, fedAt = double.NaN;
    private (string text, double until)? bubble;
    private (GagMark mark, double until)? mark;
    private (string did, double start, double end)? censor;
    /// <summary>
    /// born is the start time; dx the horizontal offset, drift the sideways travel over a life, and
    /// size the scale.
    /// </summary>
    private readonly List<(double born, double dx, double drift, double size)> hearts = [];

    /// `seed` makes the pet's choices repeatable (tests).
    public PetBrain(World world, ProfileStore store, int? seed = null)
    {
        this.world = world;
        this.store = store;
        // Without a seed, each run differs.
        random = seed is { } s ? new Random(s) : new Random();
    }

    public Mode mode { get; private set; } = Mode.chill;
    public bool isAsleep => asleep;
    public bool isHeld => held;
    public bool isGrounded => !held && !pet.airborne;
    /// <summary>
    /// Hungry once more than three hours have passed since the last meal.
    /// </summary>
    public bool isHungry => !double.IsNaN(fedAt) && now - fedAt > hungerAfter;
    public bool toyIsGrabbed => toy != null && toyGrabbed;
    public bool toyGrabbable => toy != null && !toyGrabbed;
    /// <summary>
    /// 1.25 times the profile size and breed scale; every distance below is multiplied by it.
    /// </summary>
    public double scale => 1.25 * store.profile.size * store.profile.breed.shape.scale;
    public uint? perchWindowID => isGrounded ? pet.perch : null;
    /// <summary>
    /// Reading the position places the pet first, so callers get a real spot once screens are
    /// known.
    /// </summary>
    public CGPoint visualPos { get { place(); return pet.pos; } }
    public CGPoint menuCenter => new(visualPos.x, visualPos.y + 22 * scale);
    public CGPoint? toyCenter => toy is { } t ? new(t.pos.x, t.pos.y + 6.5 * scale) : null;
    public Toy? toyInWorld => toy is { } t ? new Toy(t.pos) : null;

    /// Standing on a window, flying, or about to jump: the ledges must be fresh.
    public bool needsLiveWindows => pet.perch != null || pet.airborne || jump is { window: not null }
        || toy is { } t && (t.airborne || t.perch != null || toyGrabbed);

    /// Nothing moves, so the frames may slow and the windows be read less often.
    public bool isCalm => isGrounded && jump == null && act is Act.sit or Act.stand or Act.groom or Act.eat
        && hearts.Count == 0 && mark == null && (toy == null || !toyGrabbed && !toy.airborne && toy.vel == CGVector.zero);

    public Censor? censorBox
    {
        get
        {
            if (censor is not { } c || now >= c.end) return null;
            // Fades in and out over 0.35 s at each end: with a start of 10 and an end of 14, at
            // 10.1 alpha is 0.1 / 0.35 ≈ 0.29.
            var alpha = Math.Clamp(Math.Min(now - c.start, c.end - now) / 0.35, 0, 1);
            var s = scale;
            // Room under the feet for the deed's word.
            return new Censor(new CGRect(pet.pos.x - 30 * s, pet.pos.y - 12, 60 * s, 52 * s + 12), alpha, c.did);
        }
    }

    /// <summary>
    /// Hit box from the feet up: narrow and tall when held, low when asleep, and 52 by 44 scaled
    /// points otherwise.
    /// </summary>
    public CGRect hitRect()
    {
        var (p, s) = (visualPos, scale);
        if (held) return new(p.x - 18 * s, p.y, 36 * s, 54 * s);
        if (asleep) return new(p.x - 26 * s, p.y, 52 * s, 26 * s);
        return new(p.x - 26 * s, p.y, 52 * s, 44 * s);
    }

    // ---- The user's hands ----------------------------------------------------------------------

    public void setMenuOpen(bool open)
    {
        // Opening the menu drops the censor gag, any planned jump unless the pet is mid-air, and
        // any motion, so the pet sits still under it.
        menuOpen = open;
        if (!open) return;
        censor = null;
        if (!pet.airborne) jump = null;
        if (act is Act.walk or Act.run or Act.crouch or Act.groom) act = Act.sit;
    }

    public void mouseDown(CGPoint p) { pressed = true; pressAt = p; }

    /// A press becomes a carry once it has moved a few points.
    public void mouseDragged(CGPoint p)
    {
        if (!pressed) return;
        // A carry starts once the pointer has moved more than 4 points from the press. place runs
        // first so the grab offset is measured from a real position.
        if (!held && p.dist(pressAt) > 4)
        {
            place();
            held = true;
            asleep = dozed = false;
            jump = null; censor = null;
            act = Act.sit;
            // Carrying cancels both flight and perch; holdOffset keeps the grabbed point under the
            // pointer.
            pet.airborne = false; pet.perch = null; pet.perchFrame = null;
            holdOffset = new(pet.pos.x - pressAt.x, pet.pos.y - pressAt.y);
            holdVel = CGVector.zero;
            heldPrev = pet.pos;
        }
        if (held) { holdAt = p; pet.pos = new(p.x + holdOffset.dx, p.y + holdOffset.dy); }
    }

    public void mouseUp(CGPoint p)
    {
        var wasPressed = pressed;
        pressed = false;
        if (held)
        {
            held = false;
            followHand(p);
            // The throw uses the smoothed hand velocity, capped at 900: a fling at 1800 points a
            // second keeps its direction at half the speed.
            double v = Math.Sqrt(holdVel.dx * holdVel.dx + holdVel.dy * holdVel.dy), k = v > 900 ? 900 / v : 1;
            pet.launch(new(holdVel.dx * k, holdVel.dy * k));
            // On release the pet flies off, showing the startled mark.
            startle();
        }
        else if (wasPressed) onTap?.Invoke();
    }

    private void followHand(CGPoint p) => pet.pos = new(p.x + holdOffset.dx, p.y + holdOffset.dy);

    public void grabToy(CGPoint p)
    {
        if (toy == null) return;
        toyGrabbed = true;
        toyGrabOffset = new(toy.pos.x - p.x, toy.pos.y - p.y);
        // launch clears the perch and velocity, then airborne is cleared, so the toy neither flies
        // nor rides while held.
        toy.launch(CGVector.zero);
        toy.airborne = false;
    }

    public void dragToy(CGPoint p)
    {
        if (toy == null || !toyGrabbed) return;
        var b = world.bounds;
        // The dragged toy is kept inside the world bounds.
        toy.pos = new(Math.Clamp(p.x + toyGrabOffset.dx, b.minX, b.maxX), Math.Clamp(p.y + toyGrabOffset.dy, b.minY, b.maxY));
    }

    public void releaseToy(CGPoint p, CGVector velocity)
    {
        if (toy == null || !toyGrabbed) return;
        dragToy(p);
        toyGrabbed = false;
        // A thrown toy's speed is capped at 2500 points a second, direction kept.
        double v = Math.Sqrt(velocity.dx * velocity.dx + velocity.dy * velocity.dy), k = v > 2500 ? 2500 / v : 1;
        toy.launch(new(velocity.dx * k, velocity.dy * k));
    }

    // ---- Care ----------------------------------------------------------------------------------

    public void chill()
    {
        // Puts the toy away; the next thought waits 6 seconds.
        mode = Mode.chill;
        toy = null; toyGrabbed = false;
        if (!pet.airborne) jump = null;
        if (!held) act = Act.sit;
        nextThought = now + 6;
    }

    /// Out comes the toy, tossed a little ahead of the pet.
    public void play()
    {
        wake();
        mode = Mode.playful;
        if (toy != null) return;
        var s = scale;
        var side = facingRight ? 1 : -1;
        var b = world.bounds;
        // The toy appears 60 points ahead and 90 above the feet, scaled, kept 10 inside the sides
        // and 20 below the top, then tossed forward and up.
        toy = new Body { pos = new(Math.Clamp(visualPos.x + side * 60 * s, b.minX + 10, b.maxX - 10), Math.Min(pet.pos.y + 90 * s, b.maxY - 20)) };
        toy.launch(new(side * 80, 120));
    }

    public void startPetting()
    {
        // Hearts come every 0.3 s for 2.5 s; a pet that was grooming, walking or standing sits for
        // the petting.
        pettingUntil = now + 2.5;
        nextHeart = now;
        censor = null;
        if (!asleep && isGrounded && act is Act.groom or Act.walk or Act.stand) act = Act.sit;
    }

    public void feed()
    {
        wake();
        // Hunger is read before fedAt is reset; it chooses between the long meal with thanks and
        // the short one with a question mark.
        var hungry = isHungry;
        fedAt = now;
        hungerSaid = false;
        // Only a grounded pet eats; in the air it counts as fed but shows nothing.
        if (!isGrounded) return;
        jump = null;
        act = Act.eat;
        actUntil = now + (hungry ? 2.5 : 1.2);
        if (hungry) say("Yum! Thank you!", 2);
        else mark = (GagMark.question, now + 1.2);
    }

    public void toggleSleep()
    {
        if (asleep) { wake(); return; }
        // A held pet cannot be put to sleep; one in the air falls asleep and keeps its jump.
        if (held) return;
        asleep = true; dozed = false;
        censor = null;
        if (!pet.airborne) { jump = null; act = Act.sit; }
    }

    public void say(string text, double seconds) => bubble = (text, now + seconds);

    /// <summary>
    /// Waking schedules the next thought one second later.
    /// </summary>
    private void wake() { asleep = dozed = false; nextThought = now + 1; }

    /// Dropped, or its ledge went: a start, and down it goes.
    private void startle()
    {
        mark = (GagMark.exclaim, now + 1.2);
        asleep = dozed = false;
        jump = null; censor = null;
        act = Act.sit;
    }

    // ---- Life ----------------------------------------------------------------------------------

    /// The first place is the primary screen's floor, towards its right; the screens are known only
    /// once the world has been read.
    private void place()
    {
        if (placed || world.screens.Count == 0) return;
        placed = true;
        var w = world.screens[0].workArea;
        // The pet starts 70% of the way across the work area, on its bottom edge (y is up).
        pet.pos = new(w.minX + w.width * 0.7, w.minY);
    }

    public void update(double dt, double now)
    {
        this.now = now;
        if (double.IsNaN(fedAt)) fedAt = now;
        place();
        // Clamping dt to 0.25 s keeps a stalled frame from carrying the pet across large distances
        // in one step; a negative dt becomes 0.
        dt = Math.Clamp(dt, 0, 0.25);
        var s = scale;
        if (bubble is { } b && now >= b.until) bubble = null;
        if (mark is { } m && now >= m.until) mark = null;
        if (censor is { } c && now >= c.end) censor = null;
        // Expired bubbles, marks and censors, and hearts older than 1.4 s, are dropped first, so
        // snapshot never shows them.
        hearts.RemoveAll(h => now - h.born > 1.4);
        if (now < pettingUntil && now >= nextHeart)
        {
            nextHeart = now + 0.3;
            // Offsets of ±12 scaled points, drift of ±10, and a size of 0.7 to 1.1 times scale.
            hearts.Add((now, (random.NextDouble() - 0.5) * 24 * s, (random.NextDouble() - 0.5) * 20, s * (0.7 + random.NextDouble() * 0.4)));
        }
        // Said once per meal, since feed clears hungerSaid.
        if (isHungry && !hungerSaid) { hungerSaid = true; say("I'm hungry…", 3); }

        var idle = idleProvider();
        // Only a sleep that came from idleness ends when the user returns. Dozing off needs 300
        // idle seconds and a grounded pet that sits or stands with the menu closed.
        if (asleep && dozed && idle < wakeBelow) wake();
        else if (!asleep && isGrounded && idle > dozeAfter && act is Act.sit or Act.stand && !menuOpen) { asleep = dozed = true; censor = null; }

        // Exactly one branch runs: carry, flight, riding, or falling off. When ride finds nothing
        // underneath, the pet starts falling and is startled; only an awake pet that stays on its
        // ledge calls live.
        if (held)
        {
            var target = new CGVector(0, -44 * s);
            var k = Math.Min(1, dt * 12);
            // The grab offset eases toward hanging 44 scaled points below the pointer. At 60
            // frames a second k is 0.2, closing a fifth of the gap each frame.
            holdOffset = new(holdOffset.dx + (target.dx - holdOffset.dx) * k, holdOffset.dy + (target.dy - holdOffset.dy) * k);
            followHand(holdAt);
            // The carry velocity averages its old value with this frame's motion, a running
            // smoothing that mouseUp uses for the throw.
            if (dt > 0) holdVel = new((holdVel.dx + (pet.pos.x - heldPrev.x) / dt) / 2, (holdVel.dy + (pet.pos.y - heldPrev.y) / dt) / 2);
            heldPrev = pet.pos;
        }
        else if (pet.airborne) fly(dt);
        else if (!pet.ride(world, 10 * s)) { pet.launch(CGVector.zero); startle(); }
        else if (!asleep) live(dt);

        // The toy keeps moving while the pet is carried or asleep.
        if (toy != null && !toyGrabbed) moveToy(dt);
        lookAround(dt);
    }

    private void fly(double dt)
    {
        // Substeps are at most 0.02 s (13 for a 0.25 s frame), and the loop stops once the pet
        // lands.
        var steps = (int)Math.Ceiling(dt / 0.02);
        for (var i = 0; i < steps && pet.airborne; i++)
        {
            if (pet.fly(world, dt / steps, 6 * scale, 40 * scale) is not { } l) continue;
            pet.settle(world, l);
            jump = null;
            act = Act.land;
            // Landing shows a crouch for 0.2 s and clears the jump.
            actUntil = now + 0.2;
        }
    }

    /// The grounded pet's choices: finish what it does, chase the toy, or think of something new.
    private void live(double dt)
    {
        var s = scale;
        var here = world.support(pet.pos, pet.perch, 10 * s)!.Value;
        // The margin keeps the pet 14 scaled points from the ledge's ends, or at its middle if the
        // ledge is narrower than twice that.
        double margin = Math.Min(14 * s, (here.maxX - here.minX) / 2), lo = here.minX + margin, hi = here.maxX - margin;
        if (act is Act.walk or Act.run)
        {
            var speed = (act == Act.run ? 220 : 45) * s;
            var target = Math.Clamp(walkTo, lo, hi);
            var d = target - pet.pos.x;
            facingRight = d > 0 || d == 0 && facingRight;
            // Steps toward the target at 45 or 220 scaled points a second, snapping onto it when
            // within one step, so the arrival test below can compare exactly.
            pet.pos = pet.pos with { x = Math.Abs(d) <= speed * dt ? target : pet.pos.x + Math.Sign(d) * speed * dt };
            // Arriving with a jump planned starts the crouch; otherwise the pet sits.
            if (pet.pos.x == target) { if (jump != null) crouch(); else act = Act.sit; }
        }
        else if (act == Act.crouch && now >= actUntil)
        {
            // Sitting first means a cancelled jump leaves the pet seated. The target is checked
            // again with zero slack on its own window.
            act = Act.sit;
            // The ledge may have gone while the pet made up its mind.
            if (jump is { } j && world.support(j.at, j.window, 0) != null) leap(j.at);
            else jump = null;
            return;
        }
        else if (act == Act.bat && now >= actUntil)
        {
            act = Act.sit;
            // A bat kicks a resting toy within 40 scaled points forward at 220 to 440 across and
            // 140 to 320 up.
            if (toy is { airborne: false } t && !toyGrabbed && Math.Abs(t.pos.x - pet.pos.x) < 40 * s)
                t.launch(new((facingRight ? 1 : -1) * (220 + random.NextDouble() * 220), 140 + random.NextDouble() * 180));
        }
        else if (act is Act.land or Act.groom or Act.eat && now >= actUntil) act = Act.sit;

        // Timed acts and an open menu block new choices. In play mode the toy takes over; walking,
        // grooming, an early thought or petting leave things as they are.
        if (menuOpen || act is Act.crouch or Act.bat or Act.land or Act.eat) return;
        if (mode == Mode.playful && toy != null) { chase(here, lo, hi); return; }
        if (act is Act.walk or Act.groom || now < nextThought || now < pettingUntil) return;
        think(here, lo, hi);
    }

    private void think(World.Ledge here, double lo, double hi)
    {
        // The next thought comes in 4 to 10 seconds.
        nextThought = now + 4 + random.NextDouble() * 6;
        // One roll decides. Under 0.35: a walk, if the ledge has more than 40 points of room.
        // Under 0.5: a jump to a random reachable spot. Under 0.55: the groom gag, if nothing else
        // is showing. Otherwise stand (under 0.7) or sit. A walk roll on a short ledge falls
        // through to the jump test.
        var r = random.NextDouble();
        // Walks 40 to 300 points left or right; live clamps the goal to the ledge.
        if (r < 0.35 && hi - lo > 40) { act = Act.walk; walkTo = pet.pos.x + (random.Next(2) * 2 - 1) * (40 + random.NextDouble() * 260); }
        else if (r < 0.5 && jumps(here).ToList() is { Count: > 0 } options) planJump(options[random.Next(options.Count)], here, lo, hi);
        else if (r < 0.55 && bubble == null && hearts.Count == 0)
        {
            // The censor gag: a moment the pet would rather keep to itself.
            act = Act.groom;
            actUntil = now + 3.5 + random.NextDouble() * 2;
            // The censor lasts exactly as long as the grooming.
            censor = (deeds[random.Next(deeds.Length)], now, actUntil);
        }
        else act = r < 0.7 ? Act.stand : Act.sit;
    }

    /// Places on the other ledges within a jump.
    private IEnumerable<(CGPoint at, uint? window)> jumps(World.Ledge here)
    {
        foreach (var l in world.ledges)
        {
            // Ledges within 4 points of this height count as the same level and are skipped.
            if (Math.Abs(l.y - here.y) <= 4) continue;
            var off = (30 + random.NextDouble() * 90) * scale;
            // For a lower ledge the pet aims 30 to 120 scaled points past either end of its own
            // ledge; for a higher one, within 150 on either side of itself.
            var x = l.y < here.y ? (random.Next(2) == 0 ? here.minX - off : here.maxX + off) : pet.pos.x + (random.NextDouble() - 0.5) * 300;
            if (aim(here, l, x) is { } at) yield return (new(at, l.y), l.window);
        }
    }

    /// Where on `l` to come down near x: at most 480 points up and 500 across. A lower ledge only
    /// past this one's ends — the pet walks to the end and hops off, so the arc clears its own ledge.
    private double? aim(World.Ledge here, World.Ledge l, double x)
    {
        var s = scale;
        var down = l.y < here.y - 4;
        // Going down, a spot within 30 scaled points of this ledge's span is pushed 30 past the
        // nearer end.
        if (down && here.spans(x, 30 * s)) x = x < (here.minX + here.maxX) / 2 ? here.minX - 30 * s : here.maxX + 30 * s;
        var m = Math.Min(14 * s, (l.maxX - l.minX) / 2);
        x = Math.Clamp(x, l.minX + m, l.maxX - m);
        // A jump up starts where the pet stands; a jump down starts from the end it walks to.
        var from = !down ? pet.pos.x : x < here.minX ? here.minX : here.maxX;
        // Rejected if a downward landing still lies over this ledge, the rise is over 480 points,
        // or the distance across is over 500.
        return down && here.spans(x, 20 * s) || l.y - here.y > 480 || Math.Abs(x - from) > 500 ? null : x;
    }

    private void planJump((CGPoint at, uint? window) target, World.Ledge here, double lo, double hi)
    {
        jump = target;
        // Going down, the pet first walks to the end facing the target, and live starts the crouch
        // on arrival. Going up, or already at that end, it crouches now.
        var end = target.at.x < pet.pos.x ? lo : hi;
        if (target.at.y < here.y && Math.Abs(end - pet.pos.x) > 1) { act = Act.walk; walkTo = end; }
        else crouch();
    }

    private void crouch()
    {
        act = Act.crouch;
        // The crouch lasts 0.3 s and turns the pet toward the jump.
        actUntil = now + 0.3;
        if (jump is { } j) facingRight = j.at.x > pet.pos.x || j.at.x == pet.pos.x && facingRight;
    }

    /// A ballistic arc that peaks 40 points above the higher end and comes down on `at`.
    private void leap(CGPoint at)
    {
        // The rise speed comes from v² = 2gh to the apex, the flight time is rise plus fall, and
        // the horizontal speed covers the distance in that time. With scale 1, from y 0 to a ledge
        // at y 100: apex 140, up ≈ 648, time ≈ 0.432 + 0.231 = 0.663 s, so 200 points across needs
        // about 302 points a second.
        var apex = Math.Max(pet.pos.y, at.y) + 40 * scale;
        var up = Math.Sqrt(2 * gravity * (apex - pet.pos.y));
        var time = up / gravity + Math.Sqrt(2 * (apex - at.y) / gravity);
        pet.launch(new((at.x - pet.pos.x) / time, up));
    }

    /// Playful: run to the toy and bat it; jump after it when it rests on another ledge.
    private void chase(World.Ledge here, double lo, double hi)
    {
        var t = toy!;
        var s = scale;
        var d = t.pos.x - pet.pos.x;
        // The toy counts as on the same ledge when it is resting, not held, on the same perch,
        // within 2 points of height and over the pet's ledge.
        var sameLedge = !t.airborne && !toyGrabbed && t.perch == pet.perch && Math.Abs(t.pos.y - pet.pos.y) < 2 && here.spans(t.pos.x);
        if (sameLedge || t.airborne || toyGrabbed)
        {
            jump = null;
            var reach = 20 * s;
            // The pet runs if the toy is further than reach (20 scaled) on the same ledge, or 80
            // otherwise, aiming 0.8 of reach short on the near side.
            if (Math.Abs(d) > (sameLedge ? reach : 80)) { act = Act.run; walkTo = t.pos.x - Math.Sign(d) * reach * 0.8; }
            else
            {
                facingRight = d > 0 || d == 0 && facingRight;
                // Close enough: on the same ledge it bats at most every 0.9 s; otherwise it sits
                // facing the toy.
                if (sameLedge && now >= batReady) { act = Act.bat; actUntil = now + 0.3; batReady = now + 0.9; }
                else if (act != Act.bat) act = Act.sit;
            }
            // A goal past the ledge's end clamps to where the pet already stands, so it sits
            // instead of running in place.
            if (act == Act.run && Math.Abs(Math.Clamp(walkTo, lo, hi) - pet.pos.x) < 1) act = Act.sit;
            return;
        }
        // On another ledge: jump there when it is within reach, else wait for it.
        if (t.vel == CGVector.zero && now >= batReady && world.support(t.pos, t.perch, 0) is { } l && aim(here, l, t.pos.x - Math.Sign(d) * 24 * s) is { } x)
        {
            // aim was given a spot 24 scaled points short of the toy; batReady then holds off the
            // next jump for 1.5 s.
            planJump((new(x, l.y), l.window), here, lo, hi);
            batReady = now + 1.5;
        }
        else if (act == Act.run) act = Act.sit;
    }

    private void moveToy(double dt)
    {
        var t = toy!;
        // Substeps of at most 0.01 s.
        var steps = (int)Math.Ceiling(dt / 0.01);
        var h = dt / steps;
        for (var i = 0; i < steps; i++)
        {
            if (t.airborne)
            {
                if (t.fly(world, h, 3, 13 * scale) is not { } l) continue;
                // A landing faster than 220 downward bounces at 45% of that speed, keeping 80%
                // across. A slower one settles but keeps its horizontal speed, so the toy rolls.
                // Off its ledge, the toy falls with its rolling speed.
                if (t.vel.dy < -220) { t.pos = t.pos with { y = l.y }; t.vel = new(t.vel.dx * 0.8, -t.vel.dy * 0.45); }
                else { var vx = t.vel.dx; t.settle(world, l); t.vel = new(vx, 0); }
            }
            else if (!t.ride(world, 3)) t.launch(t.vel with { dy = 0 });
            else if (t.vel.dx != 0)
            {
                // Rolling: friction slows it, and it rolls off a ledge's end.
                var vx = t.vel.dx * Math.Exp(-2.2 * h);
                // Friction multiplies speed by e^(−2.2) ≈ 0.11 per second, and below 6 the toy
                // stops, though this substep still moves it by vx.
                t.vel = Math.Abs(vx) < 6 ? CGVector.zero : new(vx, 0);
                var b = world.bounds;
                t.pos = t.pos with { x = t.pos.x + vx * h };
                // At the world's sides the toy is clamped and sent back at half speed.
                if (t.pos.x < b.minX || t.pos.x > b.maxX) { t.pos = t.pos with { x = Math.Clamp(t.pos.x, b.minX, b.maxX) }; t.vel = new(-t.vel.dx * 0.5, 0); }
            }
        }
    }

    /// The eyes follow the cursor (the toy when playing); a sitting pet turns round to a cursor
    /// that lingers behind it.
    private void lookAround(double dt)
    {
        var s = scale;
        var side = facingRight ? 1 : -1;
        // The head's position is the feet plus head(), mirrored by facing.
        var (hx, hy) = head();
        var target = mode == Mode.playful && toyCenter is { } tc ? tc : cursorProvider();
        double dx = target.x - (pet.pos.x + side * hx), dy = target.y - (pet.pos.y + hy);
        // The gaze saturates at 250 points, and its x is relative to facing, so a negative x means
        // behind; asleep, the pet looks straight ahead.
        var want = asleep ? CGVector.zero : new CGVector(Math.Clamp(dx * side / 250, -1, 1), Math.Clamp(dy / 250, -1, 1));
        // Eased at rate 8, about 13% of the gap per frame at 60 frames a second.
        var k = Math.Min(1, dt * 8);
        look = new(look.dx + (want.dx - look.dx) * k, look.dy + (want.dy - look.dy) * k);
        // A sitting, awake pet turns round when the target stays more than 75 points behind it
        // (want.dx < −0.3) and within 400 points for 0.8 s.
        var behind = !asleep && isGrounded && act == Act.sit && !menuOpen && want.dx < -0.3 && Math.Sqrt(dx * dx + dy * dy) < 400;
        if (!behind) behindSince = now;
        else if (now - behindSince > 0.8) { facingRight = !facingRight; behindSince = now; }
    }

    // ---- For the renderer ----------------------------------------------------------------------

    private CatPose pose => held ? CatPose.held
        : pet.airborne ? (pet.vel.dy > 0 ? CatPose.jump : CatPose.fall)
        : asleep ? CatPose.asleep
        : act switch
        {
            Act.stand => CatPose.stand, Act.walk => CatPose.walk, Act.run => CatPose.run,
            Act.crouch or Act.land => CatPose.crouch, Act.groom => CatPose.groom, Act.eat => CatPose.eat,
            Act.bat => CatPose.bat, _ => CatPose.sit,
        };

    /// The head's centre per pose (PET-CONTRACT), scaled; x toward the facing side.
    private (double x, double y) head()
    {
        // These centres match the head positions in CatRenderer's rigs for each pose, with bat and
        // sit falling to the default; they are scaled here but not signed by facing.
        var (x, y) = pose switch
        {
            CatPose.stand or CatPose.walk or CatPose.run => (20, 28),
            CatPose.asleep or CatPose.crouch => (14, 14),
            CatPose.held => (0, 40),
            CatPose.jump or CatPose.fall => (18, 26),
            CatPose.groom => (6, 26),
            CatPose.eat => (22, 10),
            _ => (12.0, 34.0),
        };
        return (x * scale, y * scale);
    }

    public Snapshot snapshot()
    {
        var (hx, hy) = head();
        var side = facingRight ? 1 : -1;
        var s = scale;
        var list = hearts.Select(h =>
        {
            var life = (now - h.born) / 1.4;
            // A heart rises 46 scaled points over its 1.4 s life, starting 14 above the head, and
            // drifts sideways; its alpha is sin(π·life), peaking halfway.
            return new Heart(side * hx + h.dx + h.drift * life, hy + 14 * s + life * 46 * s, h.size, Math.Sin(Math.PI * Math.Clamp(life, 0, 1)));
        }).ToList();
        var cat = new CatRenderState { pose = pose, time = now, look = look, facingRight = facingRight };
        // headX is passed unsigned; the hearts above are already mirrored by facing.
        return new Snapshot(now, cat, hx, hy, mark?.mark, s, list, bubble?.text);
    }
}
