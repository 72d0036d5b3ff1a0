using System.Globalization;
using DeskPet.Linux;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace DeskPet.Shell;

/// Looks for a newer release on the feed now and then, and installs it only when the user says so.
public sealed class UpdateService
{
    public static readonly UpdateService shared = new();
    /// How often the feed is read at most, remembered across starts.
    public static readonly TimeSpan period = TimeSpan.FromDays(1);
    private const string lastCheckKey = "deskpet.lastUpdateCheck";
    /// Null is Velopack's own view of this process; tests hand in one that stands in for an
    /// installed copy.
    private readonly IVelopackLocator? locator;

    internal UpdateService(IVelopackLocator? locator = null) => this.locator = locator;

    public void checkInBackgroundIfDue(Func<string, string, Task<bool>> ask) => _ = checkIfDue(ask);

    /// Never throws: a failure is logged and the program carries on as before.
    internal async Task checkIfDue(Func<string, string, Task<bool>> ask)
    {
        try
        {
            // Program sets Velopack's locator at start; a process that never did gets the platform's own.
            var manager = new UpdateManager(feed(), null, locator ?? (VelopackLocator.IsCurrentSet ? VelopackLocator.Current : VelopackLocator.CreateDefaultForPlatform()));
            if (!manager.IsInstalled) { Log.info("update check skipped: not an installed copy"); return; }
            var now = DateTime.UtcNow;
            if (DateTime.TryParse(Prefs.getString(lastCheckKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
                && last <= now && now - last < period) return;
            // Recorded before the request, so a feed that keeps failing is still read once a period.
            Prefs.setString(lastCheckKey, now.ToString("O", CultureInfo.InvariantCulture));
            // Off the UI thread: Velopack reads files and the network partly synchronously. The awaits
            // come back to the caller's thread, so `ask` may open a window.
            var update = await Task.Run(manager.CheckForUpdatesAsync);
            // Only a newer version than this build is offered, whatever the feed's channel holds.
            if (update?.TargetFullRelease is not { } release || !AppInfo.isNewer(release.Version.ToString(), AppInfo.version))
            { Log.info("update check: up to date"); return; }
            Log.info($"update {release.Version} offered");
            if (!await ask(release.Version.ToString(), release.NotesMarkdown ?? "")) return;
            await Task.Run(() => manager.DownloadUpdatesAsync(update));
            manager.ApplyUpdatesAndRestart(release);
        }
        catch (Exception e) { Log.error("update check", e); }
    }

    /// DESKPET_UPDATE_FEED (a web address or a folder) over the built-in address.
    private static IUpdateSource feed()
    {
        var at = Environment.GetEnvironmentVariable("DESKPET_UPDATE_FEED") is { Length: > 0 } f ? f : AppConfig.updateFeedURL;
        return at.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || at.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? new SimpleWebSource(at) : new SimpleFileSource(new DirectoryInfo(at));
    }
}
