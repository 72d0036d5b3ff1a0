namespace DeskPet;

public struct PetProfile
{
    public Species species;
    public string name;
    public double size;
    public Breed breed;

    public PetProfile() { species = Species.Cat; name = ""; size = 1; breed = Breed.standard(Species.Cat); }

    public string displayName => throw new NotImplementedException();

    public void switchSpecies(Species s) => throw new NotImplementedException();
}

public readonly record struct Breed(string id, BreedShape shape)
{
    public static Breed standard(Species s) => new(s == Species.Dog ? "dog" : "cat", new BreedShape(1));
}

public readonly record struct BreedShape(double scale);
