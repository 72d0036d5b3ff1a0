/*
 * Runs UpdateService against a fake Velopack install and a local feed folder. It checks that a due
 * check offers the newer release once per period, that a failed install is only logged, and that
 * the shared service skips the check. Each test makes its own TempHome, and installed points the
 * XDG variables, prefs and feed at it before any service is built.
 */
using DeskPet.Shell;
using Velopack.Locators;

namespace DeskPet.Tests;

public class UpdateTests
{
    /// A stand-in for an installed 1.2.0 and a feed folder that offers 9.0.0.
    private static TestVelopackLocator installed(TempHome home)
    {
        home.applyToProcess();
        Prefs.store = new FilePrefs(Path.Combine(home.config, "prefs.json"));
        var feed = Directory.CreateDirectory(Path.Combine(home.root, "feed")).FullName;
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), """
            {"Assets":[{"PackageId":"Deskfloof","Version":"9.0.0","Type":"Full","FileName":"Deskfloof-9.0.0-full.nupkg","SHA1":"0","Size":1,"NotesMarkdown":"Faster"}]}
            """);
        Environment.SetEnvironmentVariable("DESKPET_UPDATE_FEED", feed);
        // The locator reports Deskfloof at 1.2.0, so the feed's 9.0.0 counts as newer.
        return new("Deskfloof", "1.2.0", Directory.CreateDirectory(Path.Combine(home.root, "packages")).FullName);
    }

    private static string log(TempHome home) => File.ReadAllText(Path.Combine(home.data, "deskfloof", "deskfloof.log"));

    [Fact]
    public async Task dueCheckOffersNewerReleaseOncePerPeriod()
    {
        using var home = new TempHome();
        var locator = installed(home);
        var asked = new List<string>();
        // Returning false declines, so only the offer is recorded, built from the feed's version
        // and notes.
        Task<bool> later(string version, string notes) { asked.Add($"{version} {notes}"); return Task.FromResult(false); }
        await new UpdateService(locator).checkIfDue(later);
        Assert.Equal(["9.0.0 Faster"], asked);
        // The time of that check is in the prefs, so a new service within the period reads no feed.
        await new UpdateService(locator).checkIfDue(later);
        Assert.Single(asked);
    }

    [Fact]
    public async Task failedInstallIsOnlyLogged()
    {
        using var home = new TempHome();
        // Install is chosen, but the feed folder lacks the package.
        await new UpdateService(installed(home)).checkIfDue((_, _) => Task.FromResult(true));
        Assert.Contains("error update check", log(home));
    }

    [Fact]
    public async Task plainRunSkips()
    {
        using var home = new TempHome();
        home.applyToProcess();
        // The callback throws, so passing shows no update was ever offered.
        await UpdateService.shared.checkIfDue((_, _) => throw new InvalidOperationException());
        Assert.Contains("update check skipped", log(home));
    }
}
