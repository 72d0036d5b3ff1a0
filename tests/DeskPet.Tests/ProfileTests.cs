/*
 * Saves a renamed dog profile in a temporary home, checks that the changed event fires, and checks
 * that a fresh ProfileStore finds the saved species and name and no longer counts as a first
 * launch.
 */
using Avalonia.Headless.XUnit;

namespace DeskPet.Tests;

public class ProfileTests
{
    [AvaloniaFact]
    public void savedProfileComesBack()
    {
        using var home = new TempHome();
        home.applyToProcess();
        var first = new ProfileStore();
        Assert.True(first.isFirstLaunch);
        var p = first.profile; p.switchSpecies(Species.Dog); p.name = "Rex";
        var raised = false;
        first.changed += () => raised = true;
        first.save(p);
        Assert.True(raised);
        var again = new ProfileStore();
        Assert.False(again.isFirstLaunch);
        Assert.Equal(Species.Dog, again.profile.species);
        Assert.Equal("Rex", again.profile.displayName);
    }
}
