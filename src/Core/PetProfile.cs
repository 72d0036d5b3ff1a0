namespace DeskPet;

/// Who the pet is: its species, breed, name and size. A value: copies are edited and saved whole.
public struct PetProfile
{
    public Species species;
    public Breed breed;
    public string name;
    /// A multiplier on the breed's own size; 1 is the usual pet.
    public double size;

    public PetProfile() { species = Species.Cat; breed = Breed.standard(Species.Cat); name = ""; size = 1; }

    /// The pet's name, or its species' word when it has none.
    public readonly string displayName => name.Trim() is { Length: > 0 } n ? n : species == Species.Dog ? "Dog" : "Cat";

    /// A new species brings that species' own breed.
    public void switchSpecies(Species s)
    {
        species = s;
        breed = Breed.standard(s);
    }
}
