namespace DeskPet.Shell;

/// The release notes of this program's versions, newest first.
public static class WhatsNew
{
    public static IReadOnlyList<ReleaseNote> notes { get; } =
    [
        new("1.2.0", "A ring of things to do", [
            new("⭕", "Click your pet to open the action ring: Chill, Play, Pet, Feed, Sleep and Hide.", ClipKind.ring),
            new("🎾", "Play brings out a toy. Grab it, throw it, and watch the chase.", ClipKind.toy),
            new("💕", "Pet your pet, and hearts float up while you do.", ClipKind.hearts),
            new("🍲", "Feed it when it gets hungry.", ClipKind.feed),
            new("😴", "Sleep sends it off for a nap, Z's and all.", ClipKind.sleep),
            new("🙈", "Hide tucks it away for 30 minutes, and it comes back on its own.", ClipKind.hide),
            new("🖥️", "Crisp on HiDPI screens, and at home across several monitors."),
        ], footer: "Thanks for sharing your desk with a pet."),
        new("1.1.0", "Up on your windows", [
            new("🪟", "Your pet walks along the tops of your windows, and hops down again.", ClipKind.walk),
            new("✋", "Pick it up and carry it wherever you like.", ClipKind.carry),
            new("⬆️", "New versions are found in the background; you choose when to install them."),
        ]),
    ];

    /// The note of that version, read as a version, so "1.2" finds "1.2.0".
    public static ReleaseNote? note(string version) =>
        notes.FirstOrDefault(n => !AppInfo.isNewer(n.version, version) && !AppInfo.isNewer(version, n.version));

    /// Only an actual upgrade shows the notes: a first launch, a profile that never recorded a
    /// version, a development build, a reinstall or a downgrade do not.
    public static bool shouldShow(string? lastSeen, string current, bool firstLaunch) =>
        !firstLaunch && !string.IsNullOrEmpty(lastSeen) && current != "dev" && AppInfo.isNewer(current, lastSeen);
}
