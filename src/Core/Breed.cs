namespace DeskPet;

/// A look of a species; one standard breed per species.
public readonly record struct Breed(string id, BreedShape shape)
{
    public static Breed standard(Species s) => s == Species.Dog
        ? new("dog", new BreedShape(1.1) { fur = new(0.86, 0.68, 0.45, 1), light = new(0.99, 0.95, 0.88, 1), accent = new(0.55, 0.37, 0.24, 1) })
        : new("cat", new BreedShape(1));
}
