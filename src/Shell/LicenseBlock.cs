/*
 * Builds the license activation panel as a block that rebuilds itself. It subscribes to the shared
 * license service's two change events and posts rebuild to the UI thread on either one. Each
 * rebuild clears the children and lays out either the activated summary with a deactivate link, or
 * the key entry form. The key box, activate button and message block are created once and moved to
 * the new layout on each rebuild, so text the user has typed survives. Activation and deactivation
 * await the service and then rebuild directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DeskPet.Linux;

namespace DeskPet.Shell;

/// <summary>The activation UI, shared by the settings window's License tab and the first-launch
/// onboarding screen (prominent style).</summary>
public sealed class LicenseBlock : StackPanel
{
    private readonly LicenseService license = Licensing.shared;
    private readonly bool prominent;
    private readonly bool showIntro;
    private readonly TextBox keyBox;
    private readonly Button activateButton;
    private readonly TextBlock activateLabel;
    private readonly TextBlock messageBlock;

    /// <summary>
    /// prominent selects the large onboarding sizing, with a 48-pixel key box and button side by
    /// side. Otherwise the key box and a full-width button stack vertically.
    /// </summary>
    public LicenseBlock(bool prominent = false, bool showIntro = true)
    {
        this.prominent = prominent;
        this.showIntro = showIntro;
        Spacing = prominent ? 10 : 8;

        keyBox = new TextBox { PlaceholderText = "Paste your license key",
                               FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,Noto Sans Mono,Liberation Mono,monospace"),
                               FontSize = prominent ? 17 : 12.5 };
        if (prominent)
        {
            keyBox.Height = 48;
            keyBox.Padding = new Thickness(14, 0);
            keyBox.VerticalContentAlignment = VerticalAlignment.Center;
            keyBox.CornerRadius = new CornerRadius(10);
            keyBox.BorderThickness = new Thickness(1.5);
            keyBox.BorderBrush = new SolidColorBrush(Ui.accent, 0.55);
        }
        activateLabel = new TextBlock { Text = "Activate", FontWeight = FontWeight.SemiBold,
                                        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        // The button's content is replaced by a separate TextBlock so updateButton can switch its
        // text to "Activating…" without rebuilding the button.
        activateButton = Ui.accentButton("Activate", activate);
        activateButton.Content = activateLabel;
        if (!prominent) activateButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (prominent)
        {
            activateButton.Height = 48;
            activateButton.Padding = new Thickness(22, 0);
            activateButton.VerticalContentAlignment = VerticalAlignment.Center;
            activateButton.CornerRadius = new CornerRadius(10);
            activateLabel.FontSize = 17;
        }
        // Enter goes through the same activate path as the button, which returns early while the
        // service is busy.
        keyBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) activate(); };
        keyBox.TextChanged += (_, _) => updateButton();

        messageBlock = Ui.text("", 11.5, weight: FontWeight.Regular, brush: Brushes.IndianRed, wrap: true);

        license.stateChanged += onState;
        license.onChange += onState;
        // Detaching unhooks both handlers; otherwise the shared service would keep holding this
        // block and posting rebuilds for it.
        DetachedFromVisualTree += (_, _) => { license.stateChanged -= onState; license.onChange -= onState; };
        rebuild();
    }

    /// <summary>
    /// Both events go through Post so that rebuild, which touches controls, runs on the UI thread
    /// whichever thread raises them.
    /// </summary>
    private void onState() => Avalonia.Threading.Dispatcher.UIThread.Post(rebuild);

    private void updateButton()
    {
        // Enabled only when no request is in flight and the trimmed key is non-empty; a key of "
        // " trims to length 0 and keeps the button disabled.
        activateButton.IsEnabled = !license.busy && (keyBox.Text ?? "").Trim().Length > 0;
        activateLabel.Text = license.busy ? "Activating…" : "Activate";
    }

    private void rebuild()
    {
        Children.Clear();
        var record = license.record;
        // The summary needs both a stored record and an activated state; a record alone still
        // shows the entry form.
        if (record != null && license.isActivated)
        {
            var row = Ui.hstack(6,
                Ui.text("✓", 13, weight: FontWeight.Bold, brush: Brushes.SeaGreen),
                Ui.text(record.isDemo ? "Demo key" : "Licensed", 13, weight: FontWeight.SemiBold),
                Ui.text(record.maskedKey, 12.5, weight: FontWeight.Regular, brush: Ui.secondaryText));
            Children.Add(row);
            Children.Add(Ui.caption($"This PC: {record.instanceName}"));
            var deactivate = Ui.link(license.busy ? "Deactivating…" : "Deactivate this PC", confirmDeactivate);
            deactivate.HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(deactivate);
        }
        else
        {
            // Prominent mode shows an intro line only when showIntro is set, preferring the
            // service's revoked note over the default prompt. Compact mode shows a plain "License"
            // heading instead.
            if (prominent) { if (showIntro) Children.Add(Ui.text(license.revokedNote ?? "Paste your license key to bring your pet to life.", 13, weight: FontWeight.Regular, brush: Ui.secondaryText, wrap: true)); }
            else Children.Add(Ui.text("License", 13, weight: FontWeight.SemiBold));

            keyBox.IsEnabled = !license.busy;
            // A control can have only one parent, and after Clear the key box and button may still
            // sit in the previous grid, so they are detached before being added again.
            if (keyBox.Parent is Panel oldRow) oldRow.Children.Remove(keyBox);
            if (activateButton.Parent is Panel oldBtnParent) oldBtnParent.Children.Remove(activateButton);
            if (prominent)
            {
                var inputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                inputRow.Children.Add(keyBox);
                activateButton.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(activateButton, 1);
                inputRow.Children.Add(activateButton);
                Children.Add(inputRow);
            }
            else
            {
                Children.Add(keyBox);
                Children.Add(activateButton);
            }
            var links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            links.Children.Add(Ui.link("Buy Deskfloof", () => OS.openURL("https://shop.example/#buy"), 11.5));
            links.Children.Add(Ui.text("·", 11.5, weight: FontWeight.Regular, brush: Ui.tertiaryText));
            links.Children.Add(Ui.link("Lost your key?", () => OS.openURL("https://polar.sh/example-store/portal"), 11.5));
            // With the intro hidden the links are centred, matching the centred message below.
            links.HorizontalAlignment = showIntro ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            Children.Add(links);

            updateButton();
        }
        messageBlock.Text = license.message ?? "";
        messageBlock.TextAlignment = showIntro ? TextAlignment.Left : TextAlignment.Center;
        messageBlock.IsVisible = license.message != null;
        // The message is re-added last so it always ends the panel; it stays hidden while the
        // service has no message.
        if (messageBlock.Parent is Panel p) p.Children.Remove(messageBlock);
        Children.Add(messageBlock);
    }

    private async void activate()
    {
        // Guards against a second submission while one is running.
        if (license.busy) return;
        // The key is cleared only after a successful activation, so a failed attempt leaves it in
        // place for correction.
        if (await license.activate(keyBox.Text ?? "")) keyBox.Text = "";
        rebuild();
    }

    private async void confirmDeactivate()
    {
        if (license.busy) return;
        // Deactivation runs only after the user confirms; either way the block rebuilds to show
        // the current state.
        if (await Ask.confirm(TopLevel.GetTopLevel(this) as Window,
                "Deactivate Deskfloof on this PC?",
                "Your pet will go away on this PC, and the key becomes free to use on another computer.",
                "Deactivate"))
            await license.deactivate();
        rebuild();
    }
}
