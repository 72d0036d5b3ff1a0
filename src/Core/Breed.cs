namespace DeskPet;

/// A look of a species; one standard breed per species.
public readonly record struct Breed(string id, BreedShape shape)
{
    public static Breed standard(Species s) => s == Species.Dog
        ? new("dog", new BreedShape(1.1))
        : new("cat", new BreedShape(1));
}
