namespace DeskPet;

/// A velocity or offset, in points (per second where it is a velocity).
public readonly record struct CGVector(double dx, double dy)
{
    public static readonly CGVector zero = new(0, 0);
}
