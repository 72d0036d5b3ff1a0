namespace DeskPet;

/// What the renderer draws a breed from; `scale` sizes it against the others.
public readonly record struct BreedShape(double scale);
