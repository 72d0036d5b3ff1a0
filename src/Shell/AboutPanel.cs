using Avalonia.Controls;
using Avalonia.Media;

namespace DeskPet.Shell;

/// The settings' About section: which build this is, and the way back to its release notes.
public sealed class AboutPanel : StackPanel
{
    /// Set by App, which owns the release-notes window.
    public static Action? showWhatsNew;

    public AboutPanel()
    {
        Spacing = 4;
        var whatsNew = Ui.link("What's New", () => showWhatsNew?.Invoke());
        whatsNew.HorizontalAlignment = HAlign.Left;
        Children.AddRange([
            Ui.text(AppInfo.name, 13, FontWeight.SemiBold),
            Ui.caption($"Version {AppInfo.version} (build {AppInfo.build})"),
            whatsNew,
        ]);
    }
}
