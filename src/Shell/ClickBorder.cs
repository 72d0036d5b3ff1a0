using Avalonia.Controls;
using Avalonia.Input;

namespace DeskPet.Shell;

/// A border that runs `click` when pressed and released over it with the left button.
public class ClickBorder : Border
{
    public Action? click;

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton == MouseButton.Left && click is { } action && new Avalonia.Rect(Bounds.Size).Contains(e.GetPosition(this)))
        {
            e.Handled = true;
            action();
        }
    }
}
