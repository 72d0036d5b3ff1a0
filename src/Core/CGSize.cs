/*
 * A width and a height, both doubles, in an immutable record.
 */
namespace DeskPet;

public readonly record struct CGSize(double width, double height);
