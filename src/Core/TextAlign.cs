/*
 * Names the two horizontal text alignments, Left and Center.
 */
namespace DeskPet;

public enum TextAlign { Left, Center }
