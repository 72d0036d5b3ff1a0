using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using DeskPet.Linux;

namespace DeskPet.Shell;

/// <summary>The tray application: the pet, its tray icon and menu, and the settings, release-notes
/// and update windows.</summary>
public sealed partial class App : Application
{
    /// <summary>
    /// Read by the field initializer below, so it must be set before the App is constructed. When
    /// set, the store starts from a fresh profile and startup stops right after the base call: no
    /// tray, timers or windows.
    /// </summary>
    public static bool headless;
    private readonly ProfileStore store = headless ? new ProfileStore(new PetProfile()) : new ProfileStore();
    private PetController? controller;
    private TrayIcon? tray;
    private SettingsWindow? settingsWindow;
    private Window? whatsNewWindow;
    private Species? traySpecies;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Name = AppInfo.name;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (headless) return;

        OS.migrateLegacyLaunchAtLogin();
        // Launch at login is switched on only once, on first run. The pref records that this was
        // done, so a user who later turns it off is not overridden.
        if (!Prefs.has(OS.loginConfiguredKey))
        {
            OS.launchAtLogin = true;
            Prefs.setBool(OS.loginConfiguredKey, true);
        }
        else if (OS.launchAtLogin)
        {
            OS.launchAtLogin = true; // self-heal an entry left pointing at a moved binary
        }

        var license = Licensing.shared;
        license.dropStaleDemo();
        // Posted to the UI thread because licenseChanged touches the pet, windows and tray.
        license.onChange += () => Avalonia.Threading.Dispatcher.UIThread.Post(licenseChanged);

        if (license.isUnlocked) startPet();

        // The first revalidation runs 15 seconds in, then every 6 hours. revalidateIfDue decides
        // whether a check is actually due.
        Avalonia.Threading.DispatcherTimer.RunOnce(
            () => license.revalidateIfDue(), TimeSpan.FromSeconds(15));
        new Avalonia.Threading.DispatcherTimer(
            TimeSpan.FromHours(6), Avalonia.Threading.DispatcherPriority.Background,
            (_, _) => license.revalidateIfDue()).Start();

        setupTray();
        store.changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(updateTray);

        // First launch takes the user into the settings window. Without an unlocked pet, the
        // window has to come to the user instead of leaving a blank screen.
        if (store.isFirstLaunch || !license.isUnlocked) openSettings(store.isFirstLaunch);

        // After an update relaunch, surface the release notes once, a beat after start. Only when
        // this is an actual upgrade: a reinstall over the same version, or installing a little
        // later than downloading, must not pop the notes again.
        AboutPanel.showWhatsNew = () => showWhatsNew();
        var current = AppInfo.version;
        if (WhatsNew.shouldShow(Prefs.getString("deskpet.lastSeenVersion"), current, store.isFirstLaunch))
        {
            Avalonia.Threading.DispatcherTimer.RunOnce(() => showWhatsNew(), TimeSpan.FromSeconds(1.2));
        }

        // Recorded only after shouldShow has compared against the previous value. "dev" builds
        // never record it, so running one leaves release-note tracking untouched.
        if (current != "dev") Prefs.setString("deskpet.lastSeenVersion", current);

        // A background check a few seconds in. An update is only installed when the user asks for it.
        void tick() => UpdateService.shared.checkInBackgroundIfDue(askToInstall);
        Avalonia.Threading.DispatcherTimer.RunOnce(tick, TimeSpan.FromSeconds(8));

        // A second launch lands here: it brings back a hidden pet, or opens settings when there is
        // no visible pet to show.
        SingleInstance.listen(() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Licensing.shared.isUnlocked && controller?.isHidden == true) controller.setHidden(false);
            else openSettings(false);
        }));
    }

    private void startPet()
    {
        // A pet already exists when the license unlocks again, so it is unhidden and reused rather
        // than built twice.
        if (controller != null) { controller.setHidden(false); return; }
        controller = new PetController(store)
        {
            onOpenSettings = () => openSettings(false),
            onQuit = quit,
        };
    }

    private void licenseChanged()
    {
        if (Licensing.shared.isUnlocked) startPet();
        else
        {
            // Losing the license hides the pet rather than dropping the controller, so startPet
            // can unhide it later.
            controller?.setHidden(true);
            openSettings(false);
        }
        updateTray();
    }

    private void setupTray()
    {
        tray = new TrayIcon { IsVisible = true };
        tray.Clicked += (_, _) =>
        {
            if (Licensing.shared.isUnlocked && controller?.isHidden == true) controller.setHidden(false);
            else openSettings(false);
        };
        updateTray();
        TrayIcon.SetIcons(this, new TrayIcons { tray });
    }

    /// <summary>The tooltip and menu follow the current profile. The icon is rebuilt only on a
    /// species switch rather than on every profile change.</summary>
    private void updateTray()
    {
        if (tray == null) return;
        var profile = store.profile;
        tray.ToolTipText = $"{AppInfo.name} — {profile.displayName}";
        // The icon is rebuilt only on a species switch.
        if (traySpecies != profile.species)
        {
            traySpecies = profile.species;
            tray.Icon = TrayArt.icon(profile.species);
        }
        tray.Menu = buildMenu();
    }

    private NativeMenu buildMenu()
    {
        var menu = new NativeMenu();
        menu.Add(new NativeMenuItem(AppInfo.name) { IsEnabled = false });
        menu.Add(new NativeMenuItemSeparator());
        if (!Licensing.shared.isUnlocked)
        {
            var activate = new NativeMenuItem("Enter License Key…");
            activate.Click += (_, _) => openSettings(false);
            menu.Add(activate);
        }
        else
        {
            var show = new NativeMenuItem(store.profile.species == Species.Dog ? "Show Dog" : "Show Cat");
            show.Click += (_, _) => controller?.setHidden(false);
            menu.Add(show);
        }
        var settings = new NativeMenuItem("Pet Settings…");
        settings.Click += (_, _) => openSettings(false);
        menu.Add(settings);
        menu.Add(new NativeMenuItemSeparator());
        var quit = new NativeMenuItem("Quit");
        quit.Click += (_, _) => this.quit();
        menu.Add(quit);
        return menu;
    }

    private void openSettings(bool onboarding)
    {
        // Only one settings window at a time. Closed clears the field, so the next call builds a
        // new window.
        if (settingsWindow != null) { settingsWindow.Activate(); return; }
        var window = new SettingsWindow(store, onboarding);
        window.Closed += (_, _) => settingsWindow = null;
        settingsWindow = window;
        window.Show();
        window.Activate();
    }

    public void showWhatsNew()
    {
        // Falls back to the first note when the running version has none. With no notes at all,
        // nothing opens.
        var note = WhatsNew.note(AppInfo.version) ?? WhatsNew.notes.FirstOrDefault();
        if (note == null) return;
        if (whatsNewWindow != null) { whatsNewWindow.Activate(); return; }
        var window = new WhatsNewWindow(note, store.profile);
        window.Closed += (_, _) => whatsNewWindow = null;
        whatsNewWindow = window;
        window.Show();
        window.Activate();
    }

    /// <summary>Ends the app: the pet's windows go first, then the UI loop, after which
    /// Program.Main stops the KWin bridge.</summary>
    public void quit()
    {
        controller?.Dispose();
        controller = null;
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>Asks whether to install an offered update. Closing the window without a choice
    /// counts as "Later".</summary>
    private static Task<bool> askToInstall(string version, string notes)
    {
        var tcs = new TaskCompletionSource<bool>();
        var window = new Window
        {
            Title = AppInfo.name, Width = 380, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // TrySetResult lets the first answer win. Close then raises Closed, whose false is ignored
        // after Install.
        var install = Ui.accentButton("Install", () => { tcs.TrySetResult(true); window.Close(); });
        var later = new Button { Content = "Later", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        later.Click += (_, _) => { tcs.TrySetResult(false); window.Close(); };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        row.Children.Add(later); Grid.SetColumn(install, 2); row.Children.Add(install);
        window.Content = Ui.vstack(10,
            Ui.text($"{AppInfo.name} {version} is available", 15, weight: FontWeight.SemiBold),
            Ui.text(notes.Length == 0 ? $"A new version of {AppInfo.name} is ready. It installs in a moment, and {AppInfo.name} restarts." : notes,
                    13, weight: FontWeight.Regular, wrap: true),
            row);
        ((Control)window.Content!).Margin = new Avalonia.Thickness(20);
        // Closing without a choice resolves the task as false ("Later").
        window.Closed += (_, _) => tcs.TrySetResult(false);
        window.Show();
        window.Activate();
        return tcs.Task;
    }
}
