namespace DeskPet.Shell;

/// One short clip per thing the release notes show the pet doing.
public enum ClipKind { ring, toy, hearts, feed, sleep, hide, walk, carry }
