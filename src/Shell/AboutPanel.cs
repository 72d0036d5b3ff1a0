using Avalonia.Controls;

namespace DeskPet.Shell;

public sealed class AboutPanel : StackPanel
{
    public static Action? showWhatsNew;
}
