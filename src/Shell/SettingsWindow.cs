using Avalonia.Controls;

namespace DeskPet.Shell;

public sealed class SettingsWindow : Window
{
    public SettingsWindow(ProfileStore store, bool onboarding) => throw new NotImplementedException();
}
