/*
 * Builds the activation page shown before a license is in place: two still pet sprites side by
 * side, a heading, a lead line and a prominent license-entry block stacked in the middle, with a
 * help line pinned to the bottom. Nothing here reacts after construction. The lead text is read
 * from the shared license state once, when the screen is made.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DeskPet.Linux;

namespace DeskPet.Shell;

/// The first thing anyone sees: a live cat and dog standing by, a warm welcome, and the key box.
public sealed class ActivationScreen : Border
{
    public ActivationScreen()
    {
        Background = Ui.accentBrush(0.05);

        // Two live sprites, side by side.
        static SkiaView sprite(PetProfile p) => new()
        {
            Width = 120,
            Height = 104,
            painter = (c, s) => PetPainters.still(c, s, p, 1.15)
        };
        var cat = new PetProfile();
        // The second sprite starts from a fresh profile switched to the dog species, while the
        // first keeps the profile's defaults.
        var dog = new PetProfile(); dog.switchSpecies(Species.Dog);
        var pair = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HAlign.Center, Spacing = 2 };
        pair.Children.Add(sprite(cat));
        pair.Children.Add(sprite(dog));

        var license = Licensing.shared;
        var heading = Ui.text("Welcome to Deskfloof", 28, FontWeight.Bold);
        heading.HorizontalAlignment = HAlign.Center;
        heading.Margin = new Thickness(0, 18, 0, 0);
        // A non-null revocation note takes the lead line's place, so a revoked key is explained
        // instead of getting the plain prompt.
        var lead = Ui.text(license.revokedNote ?? "Enter your license key to bring your pet to life.",
                16, FontWeight.Normal, Ui.secondaryText, true);
        lead.HorizontalAlignment = HAlign.Center;
        lead.TextAlignment = TextAlignment.Center;
        lead.Margin = new Thickness(0, 6, 0, 0);

        var box = new LicenseBlock(prominent: true, showIntro: false) { Width = 600, Margin = new Thickness(0, 26, 0, 0), HorizontalAlignment = HAlign.Center };

        var body = Ui.vstack(0, pair, heading, lead, box);
        body.VerticalAlignment = VAlign.Center;

        // Footnote is a sibling, docked to the bottom.
        var help = Ui.text("Your key is in your Polar account — the link is in your order email. One key works on one computer.",
                11.5, FontWeight.Normal, Ui.secondaryText);
        help.HorizontalAlignment = HAlign.Center;
        help.Margin = new Thickness(0, 0, 0, 22);
        var dock = new DockPanel();
        // The footnote is added before the body because a DockPanel lets only its last child fill
        // what remains, so the body takes the space above the footnote and centers itself there.
        DockPanel.SetDock(help, Dock.Bottom);
        dock.Children.Add(help);
        dock.Children.Add(body);
        Child = dock;
    }
}
