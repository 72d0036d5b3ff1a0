namespace DeskPet;

/// Rounding for layout: whole points, so edges land on pixel boundaries at scale 1.
public static class G
{
    public static double round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);
    public static double ceil(double v) => Math.Ceiling(v);
}
