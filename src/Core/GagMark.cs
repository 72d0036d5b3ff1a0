namespace DeskPet;

/// A mark over the pet's head: startled, or puzzled.
public enum GagMark { exclaim, question }
