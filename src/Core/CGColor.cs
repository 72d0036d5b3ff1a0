/*
 * An RGBA colour in doubles that converts to a SkiaSharp byte colour by clamping each component to
 * 0..1 and rounding, so 0.5 becomes 128.
 */
using SkiaSharp;

namespace DeskPet;

/// A colour with components in 0..1.
public readonly record struct CGColor(double r, double g, double b, double a)
{
    public static CGColor gray(double white, double alpha) => new(white, white, white, alpha);

    /// <summary>
    /// `alpha` multiplies the stored alpha: a = 0.8 with alpha 0.5 gives 0.4, or 102.
    /// </summary>
    internal SKColor sk(double alpha = 1) => new(byte255(r), byte255(g), byte255(b), byte255(a * alpha));

    private static byte byte255(double v) => (byte)Math.Round(255 * Math.Clamp(v, 0, 1));
}
