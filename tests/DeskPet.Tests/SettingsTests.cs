using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DeskPet.Linux;
using DeskPet.Shell;

namespace DeskPet.Tests;

/// App's own startup and its settings window. The unlocked cases stand in a service over a storage
/// the test fills; the locked shared one is put back after each test.
public sealed class SettingsTests : IDisposable
{
    private readonly TempHome home = new();
    private readonly LicenseService locked = Licensing.shared;
    private string autostart => Path.Combine(home.config, "autostart", "deskfloof.desktop");

    public SettingsTests()
    {
        home.applyToProcess();
        Prefs.store = new FilePrefs(AppPaths.prefsFile);
        // Nothing listens there: a deactivation fails fast and the record goes all the same.
        Environment.SetEnvironmentVariable("DESKPET_LICENSE_API", "http://127.0.0.1:9");
    }

    public void Dispose()
    {
        Licensing.instance = locked;
        Environment.SetEnvironmentVariable("DESKPET_LICENSE_API", null);
        home.Dispose();
    }

    private static LicenseService unlock()
    {
        var storage = new MemoryLicenseStorage();
        storage.save(new() { key = "POLAR-TEST-0000", activationID = "a1", instanceName = "testbox", validatedAt = DateTimeOffset.UtcNow });
        return Licensing.instance = new(storage, "testbox");
    }

    /// A start of the program: App's full startup rather than the headless shortcut.
    private static App start()
    {
        App.headless = false;
        try { var app = new App(); app.OnFrameworkInitializationCompleted(); return app; }
        finally { App.headless = true; }
    }

    private static SettingsWindow settingsOf(App app) =>
        (SettingsWindow)typeof(App).GetField("settingsWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;

    private static List<T> all<T>(Window w) => [.. w.GetLogicalDescendants().OfType<T>()];

    [AvaloniaFact]
    public void firstRunTurnsLaunchAtLoginOnButOnlyOnce()
    {
        var app = start();
        Assert.True(File.Exists(autostart));
        var window = settingsOf(app);
        Assert.IsType<ActivationScreen>(window.Content);
        window.Close();

        OS.launchAtLogin = false;
        var again = start();
        Assert.False(File.Exists(autostart));
        settingsOf(again).Close();
    }

    [AvaloniaFact]
    public async Task settingsShowWhileUnlockedAndGoWithTheLicence()
    {
        var license = unlock();
        var window = new SettingsWindow(new ProfileStore(new PetProfile()), onboarding: true);
        window.Show();
        Assert.Contains(all<TextBlock>(window), t => t.Text == OS.settingsLaterHint("cat"));
        Assert.Single(all<LicenseBlock>(window));
        Assert.Single(all<AboutPanel>(window));

        var login = all<CheckBox>(window).Single();
        Assert.Equal(OS.launchAtLoginTitle, login.Content);
        login.IsChecked = true;
        Assert.True(File.Exists(autostart));
        login.IsChecked = false;
        Assert.False(File.Exists(autostart));

        // The loss is heard off the UI thread, as a revalidation would bring it.
        await Task.Run(license.deactivate);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ActivationScreen>(window.Content);
        window.Close();
    }

    [AvaloniaFact]
    public void switchingToDogIsSavedAndReachesTheTray()
    {
        var app = start();
        settingsOf(app).Close();
        unlock();
        var tray = Assert.Single(TrayIcon.GetIcons(app)!);
        var open = tray.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Pet Settings…");
        ((INativeMenuItemExporterEventsImplBridge)open).RaiseClicked();
        var window = settingsOf(app);
        window.Show();

        all<ClickBorder>(window).Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Dog")).click!();
        all<TextBox>(window).Single(b => b.PlaceholderText == "Dog").Text = "Rex";
        Dispatcher.UIThread.RunJobs();
        var saved = new ProfileStore().profile;
        Assert.Equal((Species.Dog, "Rex"), (saved.species, saved.name));
        Assert.Equal("Deskfloof — Rex", tray.ToolTipText);
        Assert.Contains(tray.Menu!.Items.OfType<NativeMenuItem>(), i => i.Header == "Show Dog");
        window.Close();

        // Reopened, the empty box still offers what an empty name gives: the species' word.
        ((INativeMenuItemExporterEventsImplBridge)open).RaiseClicked();
        Assert.Equal("Dog", all<TextBox>(settingsOf(app)).Single().PlaceholderText);
        settingsOf(app).Close();
    }
}
