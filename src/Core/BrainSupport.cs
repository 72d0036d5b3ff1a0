namespace DeskPet;

public static class BrainSupport
{
    /// The ring's glyphs and words, in the order PetController's actions run.
    public static List<(string glyph, string label)> menuLabels(PetBrain.Mode mode, bool asleep, bool hungry) =>
    [
        ("😌", "Chill"),
        mode == PetBrain.Mode.playful ? ("✋", "Stop playing") : ("🧶", "Play"),
        ("🤚", "Pet"),
        ("🐟", hungry ? "Feed me!" : "Feed"),
        asleep ? ("☀️", "Wake up") : ("💤", "Sleep"),
        ("👋", "Hide"),
    ];
}
