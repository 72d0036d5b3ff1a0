/*
 * Decodes the app's 64-pixel PNG artwork into a window icon for the tray.
 */
using Avalonia.Controls;

namespace DeskPet.Shell;

public static class TrayArt
{
    public static WindowIcon icon(Species species)
    {
        using var stream = new MemoryStream(AppIcon.png(64));
        return new WindowIcon(new Avalonia.Media.Imaging.Bitmap(stream));
    }
}
