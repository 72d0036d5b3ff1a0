namespace DeskPet;

public enum GagMark { exclaim }
