namespace DeskPet;

/// Another app's window, frame included, in world coordinates.
public sealed record TrackedWindow(uint id, CGRect frame, string owner, int pid);
