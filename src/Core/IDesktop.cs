namespace DeskPet;

/// The desktop as the pet's world sees it: screens, other windows, and who is in front.
public interface IDesktop
{
    int myPID { get; }
    IReadOnlyList<ScreenInfo> screens();
    /// Front to back.
    IReadOnlyList<TrackedWindow> windows();
    CGRect? windowFrame(uint id);
    int? frontPID();
}
