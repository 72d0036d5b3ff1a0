namespace DeskPet.Shell;

public enum ClipKind { walk }
