/*
 * Drives PetBrain against a World built on an in-memory desktop, stepping both at 60 frames a
 * second. The tests check ledge finding, perching and falling, taps and carries, toy throws,
 * hunger and sleep, and the menu labels. Screen y grows upward, so a window's top ledge sits at
 * its y plus its height. Every test starts from a full window read at time zero and a brain seeded
 * with 3, so its choices repeat from run to run.
 */
namespace DeskPet.Tests;

public class BrainTests
{
    /// One 1280×800 screen with a 40-point panel at the bottom; this process is pid 7.
    sealed class Desk : IDesktop
    {
        public List<TrackedWindow> wins = [];
        /// <summary>
        /// Windows whose pid is 7 count as the app's own and produce no ledge.
        /// </summary>
        public int myPID => 7;
        /// <summary>
        /// The visible area starts 40 above the frame's bottom, so the floor the pet rests on is y
        /// = 40.
        /// </summary>
        public IReadOnlyList<ScreenInfo> screens() => [new(new(0, 0, 1280, 800), new(0, 40, 1280, 760))];
        public IReadOnlyList<TrackedWindow> windows() => wins;
        public CGRect? windowFrame(uint id) => wins.FirstOrDefault(w => w.id == id)?.frame;
        public int? frontPID() => null;
    }

    readonly Desk desk = new();
    readonly World world;
    readonly PetBrain brain;
    double t;

    public BrainTests()
    {
        world = new(desk);
        world.update(0, true);
        brain = new(world, new ProfileStore(new PetProfile()), seed: 3);
        brain.update(0.016, 0);
    }

    void run(double seconds)
    {
        // Steps of 1/60 s run until t reaches the target, so run(1.5) makes about 90 steps; each
        // step passes the world the brain's request for a full read, its perch window and its calm
        // flag.
        for (var end = t + seconds; t < end;)
        {
            t += 1 / 60.0;
            world.update(t, brain.needsLiveWindows, brain.perchWindowID, brain.isCalm);
            brain.update(1 / 60.0, t);
        }
    }

    void carry(CGPoint to)
    {
        // Pressing where the pet is drawn and releasing far away makes the brain pick the pet up
        // and drop it.
        var p = brain.visualPos;
        brain.mouseDown(p);
        brain.mouseDragged(to);
        brain.mouseUp(to);
    }

    void perchOnWindow()
    {
        // Window 5 spans x 300 to 700 with its top at 40 + 300 = 340; a drop at (500, 600) is
        // above that top, and 1.5 s is enough to fall and land.
        desk.wins.Add(new(5, new(300, 40, 400, 300), "app", 1));
        world.update(t, true);
        carry(new(500, 600));
        run(1.5);
    }

    [Fact]
    public void ledgesAreTheUncoveredTopsOfOthersWindows()
    {
        // The list runs front to back. Window 3 is this process's own and gives no ledge. Window
        // 1's top at 340 spans 500–800. Window 2's top at 240 is covered by window 1 between 500
        // and 800, leaving 300–500 and 800–900. Window 4's top at 900 lies above the 800-high
        // screen and gives no ledge.
        desk.wins.AddRange([new(1, new(500, 40, 300, 300), "front", 1), new(3, new(100, 40, 200, 400), "mine", 7),
            new(2, new(300, 40, 600, 200), "back", 2), new(4, new(0, 0, 1280, 900), "tall", 2)]);
        world.update(1, true, keepPerch: 1);
        Assert.Equal([(1u, 340.0, 500.0, 800.0), (2u, 240, 300, 500), (2u, 240, 800, 900)],
            world.ledges.Where(l => l.window != null).Select(l => (l.window!.Value, l.y, l.minX, l.maxX)));
        // Between full reads the perch alone is followed.
        desk.wins[0] = desk.wins[0] with { frame = new(510, 60, 300, 300) };
        world.update(1.1, false, keepPerch: 1);
        Assert.Equal(1.1, world.lastPerchMove);
        Assert.Contains(world.ledges, l => l.window == 1 && l.y == 360 && l.minX == 510);
    }

    [Fact]
    public void aDroppedPetLandsOnTheLedgeBelow()
    {
        perchOnWindow();
        Assert.True(brain.isGrounded);
        Assert.Equal(5u, brain.perchWindowID);
        Assert.Equal(340, brain.visualPos.y);
        Assert.True(brain.needsLiveWindows);
    }

    [Fact]
    public void itFallsWhenItsLedgeGoes()
    {
        perchOnWindow();
        desk.wins.Clear();
        // A short run is enough to notice the lost ledge: the pet is airborne with the exclaim
        // mark, then lands on the floor at 40.
        run(0.05);
        Assert.False(brain.isGrounded);
        Assert.Equal(GagMark.exclaim, brain.snapshot().mark);
        run(1.5);
        Assert.Null(brain.perchWindowID);
        Assert.Equal(40, brain.visualPos.y);
    }

    [Fact]
    public void aClickTapsAndADragCarries()
    {
        var taps = 0;
        brain.onTap = () => taps++;
        var p = brain.visualPos;
        // A 2-point drag still counts as a tap, while the 30×200 drag below becomes a carry that
        // fires no tap.
        brain.mouseDown(p); brain.mouseDragged(new(p.x + 2, p.y)); brain.mouseUp(p);
        Assert.Equal(1, taps);
        brain.mouseDown(p); brain.mouseDragged(new(p.x + 30, p.y + 200));
        Assert.True(brain.isHeld);
        Assert.Equal(CatPose.held, brain.snapshot().cat.pose);
        brain.mouseUp(new(p.x + 30, p.y + 200));
        Assert.Equal(1, taps);
        Assert.False(brain.isGrounded);
        run(1.5);
        Assert.Equal(40, brain.visualPos.y);
    }

    [Fact]
    public void aThrownToyKeepsTheThrowsVelocity()
    {
        Assert.False(brain.toyGrabbable);
        brain.play();
        run(0.5);
        brain.grabToy(brain.toyCenter!.Value);
        brain.dragToy(new(600, 500));
        Assert.True(brain.toyIsGrabbed);
        // The toy is released with velocity (500, 300). After 0.1 s it has moved 500 × 0.1 = 50
        // across, but its y gains only 21 to 23 rather than 300 × 0.1 = 30.
        brain.releaseToy(new(600, 500), new(500, 300));
        var from = brain.toyInWorld!.Value.bottom;
        brain.update(0.1, t + 0.1);
        var to = brain.toyInWorld!.Value.bottom;
        Assert.Equal(50, to.x - from.x, 0.5);
        Assert.InRange(to.y - from.y, 21, 23);
        brain.chill();
        Assert.Null(brain.toyInWorld);
    }

    [Fact]
    public void hungerGrowsUntilFedAndSleepComesAndGoes()
    {
        Assert.False(brain.isHungry);
        // Jumping the clock to four hours makes the pet hungry.
        brain.update(0.016, 4 * 3600);
        Assert.True(brain.isHungry);
        brain.feed();
        Assert.False(brain.isHungry);
        brain.toggleSleep();
        Assert.Equal(CatPose.asleep, brain.snapshot().cat.pose);
        brain.toggleSleep();
        Assert.False(brain.isAsleep);
        // A large idle reading puts the awake pet to sleep on the next update, and a zero reading
        // wakes it.
        brain.idleProvider = () => 600;
        brain.update(0.016, 4 * 3600 + 3);
        Assert.True(brain.isAsleep);
        brain.idleProvider = () => 0;
        brain.update(0.016, 4 * 3600 + 4);
        Assert.False(brain.isAsleep);
    }

    [Fact]
    public void theRingsWordsFollowTheMood()
    {
        // Chill mode with both flags false gives the plain labels; playful mode with both flags
        // true swaps in Stop playing, Feed me! and Wake up.
        Assert.Equal(["Chill", "Play", "Pet", "Feed", "Sleep", "Hide"], BrainSupport.menuLabels(PetBrain.Mode.chill, false, false).Select(l => l.label));
        Assert.Equal(["Chill", "Stop playing", "Pet", "Feed me!", "Wake up", "Hide"], BrainSupport.menuLabels(PetBrain.Mode.playful, true, true).Select(l => l.label));
    }
}
