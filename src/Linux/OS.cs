/*
 * Backs the shell's platform calls on Linux. makeDesktop opens the X display, starts the KWin
 * bridge and the session-state watcher, and only then builds the LinuxDesktop. Idle time, screen
 * lock and power saver are read from SystemState, and login launch and URL opening go to
 * DesktopIntegration. Menus go to PopupMenu, and outside clicks go to the shared ClickCatcher.
 */
using Avalonia.Styling;
using DeskPet.Shell;

namespace DeskPet.Linux;

/// <summary>The Linux side of the app: X11 for windows and input, with the KWin bridge and
/// the session's own state where X cannot see.</summary>
public static class OS {
    public const string loginConfiguredKey = "deskpet.loginItemConfigured";
    public const string launchAtLoginTitle = "Open Deskfloof when you log in";

    public static IDesktop makeDesktop(Coords coords) {
        // Nothing else is started without a display, so the bridge and the state watcher never run
        // against a missing X connection.
        if (!XDisplay.open()) throw new InvalidOperationException("No X11 display");
        KWinBridge.start();
        SystemState.start();
        // The suffix is added only when no compositor is running; with one, the line is just the
        // session description.
        Log.info("session: " + Session.describe + (XDisplay.compositing ? "" : ", no compositor"));
        return new LinuxDesktop(coords);
    }

    public static double idleSeconds() => SystemState.idleSeconds();

    public static bool isScreenLocked() => SystemState.screenLocked;

    public static bool isBatterySaverOn() => SystemState.powerSaver;

    /// <summary>Follows Avalonia's own theme variant.</summary>
    public static bool isDarkTheme => Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public static void setPreciseTimer(bool on) {
    }

    public static bool launchAtLogin {
        get => DesktopIntegration.launchAtLogin;
        set => DesktopIntegration.launchAtLogin = value;
    }

    public static void migrateLegacyLaunchAtLogin() {
    }

    public static void openURL(string url) => DesktopIntegration.open(url);

    /// <summary>
    /// The owner window is not used, because the menu places itself at the current pointer
    /// position.
    /// </summary>
    public static void popupMenu(LayeredWindow owner, IReadOnlyList<MenuEntry> entries, Action onClosed) =>
        PopupMenu.show(entries, onClosed);

    /// <summary>An invisible window below the given one, for clicks outside the app's windows;
    /// only under Wayland.</summary>
    public static void catchOutsideClicks(LayeredWindow above, Action onClick) {
        // On X11 this does nothing. Under Wayland the catcher is restacked directly below the
        // given window, so that window stays clickable.
        if (Session.isWayland) ClickCatcher.shared.show(above.handle, onClick);
    }

    public static void stopCatchingOutsideClicks() => ClickCatcher.shared.hide();

    public static string settingsLaterHint(string petWord) =>
        $"You can change all of this later: right-click your {petWord} or open Deskfloof again.";

    /// <summary>
    /// The note appears only under Wayland when the desktop is not KDE or the KWin bridge has
    /// failed. On X11, or on KDE with a working bridge, the result is null.
    /// </summary>
    public static string? followUnavailableNote(string petWord) =>
        Session.isWayland && (!Session.isKDE || KWinBridge.failed)
            ? $"On Wayland, apps can't see other windows, so your {petWord} lives at the bottom of the screen. Click the {petWord} to open its menu: Chill, Play, Pet, Feed, Sleep, Hide."
            : null;
}
