/*
 * Drives a real PetController on the test X server, stepping time with the wait helper, and checks
 * behaviour through the brain, the ring and the context menu. Covered are standing on a floor,
 * opening the ring with a tap, leave events while Num Lock is on, falling after being carried,
 * throwing the toy, hearts, sleep, the speech bubble, the menu entries and hiding for a while. The
 * controller's ticks run on the UI dispatcher, so a test only sees them move while wait pumps that
 * dispatcher.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using DeskPet.Linux;
using DeskPet.Shell;
using SkiaSharp;

namespace DeskPet.Tests;

/// The brain as the program joins it: the controller's own ticks on the test X server.
public class PetControllerTests
{
    /// <summary>
    /// Every test starts from a default PetProfile wrapped in a ProfileStore, so results never
    /// depend on a saved profile.
    /// </summary>
    static Shell.PetController make() => new(new ProfileStore(new PetProfile()));

    /// <summary>
    /// Sleeping alone would freeze the pet; this pumps the UI dispatcher every 5 ms until the given
    /// number of seconds has passed on Clock, so timers and ticks keep running.
    /// </summary>
    static void wait(double seconds)
    {
        for (var end = Clock.now() + seconds; Clock.now() < end; Thread.Sleep(5)) Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void thePetLivesOnAFloor()
    {
        using var c = make();
        wait(0.5);
        var p = c.brain.visualPos;
        Assert.True(c.brain.snapshot().time > 0);
        // The pet's feet must sit exactly on the bottom edge (minY) of some screen's work area and
        // lie within its horizontal span.
        Assert.Contains(c.world.screens, s => s.workArea.minY == p.y && s.workArea.minX <= p.x && p.x <= s.workArea.maxX);
        // A point 10 units above the feet must fall inside the hit rectangle, so the pet can be
        // clicked just above where it stands.
        Assert.True(c.brain.hitRect().contains(new(p.x, p.y + 10)));
    }

    [AvaloniaFact]
    public void aTapOpensTheRing()
    {
        using var c = make();
        wait(0.2);
        // Down and up at one point with no drag counts as a tap.
        c.brain.mouseDown(c.brain.visualPos);
        c.brain.mouseUp(c.brain.visualPos);
        Assert.True(c.ring.isOpen);
        // toggleMenu must close a ring that is already open.
        c.toggleMenu();
        Assert.False(c.ring.isOpen);
    }

    [AvaloniaFact]
    public void leavingAWindowWithNumLockOnIsReported()
    {
        // The ring and the popup menu drop their hover on a leave.
        using var w = new LayeredWindow(100, 100);
        // Set from the window's leave callback; it is checked only after the pointer has moved
        // out.
        var left = false;
        w.onMouseLeave = () => left = true;
        w.setClickThrough(false);
        w.draw(c => c.Clear(SKColors.White));
        w.moveTo(300, 300);
        // The window covers 300..400 on both axes, so 350,350 is inside it and 600,600 is outside.
        w.show();
        static void xdotool(params string[] args) => Process.Start("xdotool", args).WaitForExit();
        // Num Lock is switched on first, so the leave has to be reported even with that modifier
        // active.
        xdotool("key", "Num_Lock");
        try
        {
            // xdotool moves the real pointer in, then out; each wait lets the X events reach the
            // window.
            xdotool("mousemove", "350", "350");
            wait(0.2);
            xdotool("mousemove", "600", "600");
            wait(0.3);
            Assert.True(left);
        }
        finally { xdotool("key", "Num_Lock"); }
    }

    [AvaloniaFact]
    public void theCarriedPetFallsBackToTheFloor()
    {
        using var c = make();
        wait(0.2);
        var p = c.brain.visualPos;
        c.brain.mouseDown(p);
        // In world coordinates y grows upward, so this drags the pet 150 units above its floor.
        c.brain.mouseDragged(new(p.x, p.y + 150));
        wait(0.2);
        Assert.True(c.brain.isHeld);
        c.brain.mouseUp(new(p.x, p.y + 150));
        // Once released, the pet has 1.5 s to fall and must end at exactly the floor height it
        // started from.
        wait(1.5);
        Assert.True(c.brain.isGrounded);
        Assert.Equal(p.y, c.brain.visualPos.y);
    }

    [AvaloniaFact]
    public void theToyIsThrownAndPutAway()
    {
        using var c = make();
        c.brain.play();
        wait(1);
        // After a second of play the toy must exist; the test grabs it where it sits.
        var at = c.brain.toyCenter!.Value;
        c.brain.grabToy(at);
        // Released with a velocity of (400, 600); 0.2 s later its bottom has to be above the
        // release point, so the throw goes upward.
        c.brain.releaseToy(at, new(400, 600));
        wait(0.2);
        Assert.True(c.brain.toyInWorld!.Value.bottom.y > at.y);
        // chill puts the toy away within a tick or two, leaving nothing in the world.
        c.brain.chill();
        wait(0.1);
        Assert.Null(c.brain.toyInWorld);
    }

    [AvaloniaFact]
    public void heartsSleepAndWords()
    {
        using var c = make();
        wait(0.2);
        c.brain.startPetting();
        wait(0.3);
        Assert.NotEmpty(c.brain.snapshot().hearts);
        c.brain.toggleSleep();
        // Thirty here shows up as "Back in 30 minutes" in the bubble below.
        c.hideTemporarily(30);
        wait(0.3);
        var snap = c.brain.snapshot();
        Assert.Equal(CatPose.asleep, snap.cat.pose);
        Assert.Contains("Back in 30 minutes", snap.bubble);
        // Un-hides the pet again so the hidden state does not last past this test.
        c.setHidden(false);
    }

    [AvaloniaFact]
    public void theMenuOffersShowWhileHiddenAndRunsItsEntries()
    {
        using var c = make();
        var quit = false;
        c.onQuit = () => quit = true;
        // A null title is a separator; with the pet visible there is no Show Cat entry.
        Assert.Equal(["Deskfloof", null, "Pet Settings…", null, "Quit"], c.contextEntries().Select(e => e.title));
        c.setHidden(true);
        c.contextEntries().Single(e => e.title == "Show Cat").action();
        Assert.False(c.isHidden);
        // Quit is the last entry and reaches the app only through onQuit.
        c.contextEntries()[^1].action();
        Assert.True(quit);
    }

    [AvaloniaFact]
    public void hidingForAWhileFadesOutAndComesBack()
    {
        using var c = make();
        // Taken as minutes, 0.03 is 1.8 s; the pet must still be fading at 1 s, hidden at 2.5 s
        // and back by 4.5 s.
        c.hideTemporarily(0.03);
        wait(1);
        Assert.False(c.isHidden);
        wait(1.5);
        Assert.True(c.isHidden);
        wait(2);
        Assert.False(c.isHidden);
    }
}
