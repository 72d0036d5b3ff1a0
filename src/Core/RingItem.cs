namespace DeskPet;

/// One action of the ring, in its place around it.
public sealed record RingItem(int index, string glyph, string label, Action action);
