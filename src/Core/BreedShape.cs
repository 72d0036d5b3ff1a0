namespace DeskPet;

/// What the renderer draws a breed from; `scale` sizes it against the others. The colours default
/// to the cat's ginger, so a shape made from its scale alone still draws.
public readonly record struct BreedShape(double scale)
{
    public CGColor fur { get; init; } = new(0.96, 0.66, 0.36, 1);
    /// Chest, muzzle and paws.
    public CGColor light { get; init; } = new(1, 0.93, 0.84, 1);
    /// Stripes, or the dog's ears.
    public CGColor accent { get; init; } = new(0.84, 0.47, 0.22, 1);
}
