/*
 * Shows a small question window with Cancel and a confirm button and returns a task that completes
 * with the answer. Every way out, including closing the window, settles the task, and whichever
 * settles it first wins.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DeskPet.Shell;

/// A real confirmation window, instead of a `zenity --question` dialog that can land behind the pet.
public static class Ask
{
    public static Task<bool> confirm(Window? owner, string title, string text, string yes)
    {
        var tcs = new TaskCompletionSource<bool>();
        var w = new Window { Title = AppInfo.name, Width = 400, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen };
        var cancel = new Button { Content = "Cancel", HorizontalAlignment = HAlign.Stretch, HorizontalContentAlignment = HAlign.Center, IsCancel = true };
        // TrySetResult lets the first answer stand: after confirm sets true and closes the window,
        // the Closed handler's false is ignored.
        var confirm = Ui.accentButton(yes, () => { tcs.TrySetResult(true); w.Close(); });
        cancel.Click += (_, _) => { tcs.TrySetResult(false); w.Close(); };
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        buttons.Children.Add(cancel); Grid.SetColumn(confirm, 2); buttons.Children.Add(confirm);
        var body = Ui.vstack(10,
            Ui.text(title, 15, FontWeight.SemiBold), Ui.text(text, 13, FontWeight.Normal, null, true), buttons);
        body.Margin = new Thickness(20);
        w.Content = body;
        w.Closed += (_, _) => tcs.TrySetResult(false);
        // With an owner the window is modal and centered on it, and without one it is an ordinary
        // window on the screen center. The discarded ShowDialog task isn't needed because tcs
        // carries the answer.
        if (owner != null) _ = w.ShowDialog(owner); else w.Show();
        return tcs.Task;
    }
}
