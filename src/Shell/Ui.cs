using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace DeskPet.Shell;

/// The small kit the windows are built from: one accent colour on Fluent's look.
public static class Ui
{
    public static readonly Color accent = Color.FromRgb(0xE0, 0x6C, 0x2E);

    public static IBrush accentBrush(double opacity = 1) => new SolidColorBrush(accent, opacity);

    /// The theme's text colour at some strength, for hairlines and soft fills.
    public static IBrush ink(double opacity) =>
        new SolidColorBrush(Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? Colors.White : Colors.Black, opacity);

    public static IBrush secondaryText => ink(0.62);
    public static IBrush tertiaryText => ink(0.42);

    public static Button accentButton(string title, Action action)
    {
        var button = new Button { Content = title, HorizontalContentAlignment = HAlign.Center };
        button.Classes.Add("accent");
        // The app's own accent rather than the system's, so buttons match the links and highlights.
        button.Resources["AccentButtonBackground"] = accentBrush();
        button.Resources["AccentButtonBackgroundPointerOver"] = accentBrush(0.88);
        button.Resources["AccentButtonBackgroundPressed"] = accentBrush(0.76);
        button.Click += (_, _) => action();
        return button;
    }

    public static StackPanel vstack(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    public static StackPanel hstack(double spacing, params Control[] children)
    {
        var panel = vstack(spacing, children);
        panel.Orientation = Avalonia.Layout.Orientation.Horizontal;
        return panel;
    }

    public static TextBlock text(string text, double size, FontWeight weight = FontWeight.Normal, IBrush? brush = null, bool wrap = false)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (brush != null) block.Foreground = brush;
        return block;
    }

    public static Control caption(string text) => Ui.text(text, 11.5, brush: secondaryText, wrap: true);

    /// A text that runs the action when clicked, in the accent colour with a hand cursor.
    public static Control link(string title, Action action, double size = 13) => new ClickBorder
    {
        Child = text(title, size, brush: accentBrush()),
        Background = Brushes.Transparent,
        Cursor = new Cursor(StandardCursorType.Hand),
        click = action,
    };
}
