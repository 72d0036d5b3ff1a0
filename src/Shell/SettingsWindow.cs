using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using DeskPet.Linux;

namespace DeskPet.Shell;

/// The pet's settings. While the licence is locked the activation screen stands in their place, and
/// the window turns from one to the other as the licence comes and goes.
public sealed class SettingsWindow : Window
{
    private readonly ProfileStore store;
    private readonly bool onboarding;
    private readonly LicenseService license = Licensing.shared;

    public SettingsWindow(ProfileStore store, bool onboarding)
    {
        (this.store, this.onboarding) = (store, onboarding);
        Title = onboarding ? AppInfo.name : $"{AppInfo.name} Settings";
        Width = 760;
        Height = 640;
        MinWidth = 480;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // onChange may come from a background thread; the window is rebuilt on the UI thread.
        license.onChange += onLicense;
        Closed += (_, _) => license.onChange -= onLicense;
        rebuild();
    }

    private void onLicense() => Dispatcher.UIThread.Post(rebuild);

    private void rebuild() => Content = license.isUnlocked ? settings() : new ActivationScreen();

    private Control settings()
    {
        var profile = store.profile;
        var petWord = profile.species.ToString().ToLowerInvariant();

        var name = new TextBox { Text = profile.name, PlaceholderText = (profile with { name = "" }).displayName, Width = 260, HorizontalAlignment = HAlign.Left };
        // Saved as typed, so the tray's tooltip follows and closing the window loses nothing.
        name.TextChanged += (_, _) =>
        {
            var p = store.profile;
            if (p.name == (name.Text ?? "")) return;
            p.name = name.Text ?? "";
            store.save(p);
        };

        var login = new CheckBox { Content = OS.launchAtLoginTitle, IsChecked = OS.launchAtLogin };
        login.IsCheckedChanged += (_, _) => OS.launchAtLogin = login.IsChecked == true;

        var body = Ui.vstack(20,
            section("Your pet", Ui.hstack(12, [.. Enum.GetValues<Species>().Select(petTile)])),
            section("Name", name),
            login);
        if (OS.followUnavailableNote(petWord) is { } note) body.Children.Add(Ui.caption(note));
        if (onboarding) body.Children.Add(Ui.caption(OS.settingsLaterHint(petWord)));
        body.Children.Add(rule());
        body.Children.Add(new LicenseBlock());
        body.Children.Add(rule());
        body.Children.Add(new AboutPanel());
        body.Margin = new Thickness(28, 24);
        body.MaxWidth = 560;
        return new ScrollViewer { Content = body };
    }

    private static Control section(string title, Control content) =>
        Ui.vstack(8, Ui.text(title, 13, FontWeight.SemiBold), content);

    private static Control rule() => new Border { Height = 1, Background = Ui.ink(0.10) };

    /// One choosable species, drawn live as it would look with this profile.
    private Control petTile(Species species)
    {
        var chosen = store.profile.species == species;
        var look = store.profile;
        look.switchSpecies(species);
        var label = Ui.text(species.ToString(), 13, chosen ? FontWeight.SemiBold : FontWeight.Normal);
        label.HorizontalAlignment = HAlign.Center;
        return new ClickBorder
        {
            Width = 140,
            Padding = new Thickness(6, 10, 6, 8),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2),
            BorderBrush = chosen ? Ui.accentBrush() : Ui.ink(0.12),
            Background = chosen ? Ui.accentBrush(0.08) : Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = Ui.vstack(6, new SkiaView { Height = 104, painter = (c, s) => PetPainters.still(c, s, look, 1.15) }, label),
            click = () => choose(species),
        };
    }

    private void choose(Species species)
    {
        if (store.profile.species == species) return;
        var p = store.profile;
        p.switchSpecies(species);
        store.save(p);
        // The tiles, and the hints that name the pet, follow the new species.
        rebuild();
    }
}
