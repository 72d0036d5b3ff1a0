namespace DeskPet;

/// A monitor and the part of it that panels leave free, in world coordinates.
public sealed record ScreenInfo(CGRect frame, CGRect workArea);
