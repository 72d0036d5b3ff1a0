namespace DeskPet;

public static class BrainSupport
{
    public static List<(string glyph, string label)> menuLabels(PetBrain.Mode mode, bool asleep, bool hungry) => throw new NotImplementedException();
}
