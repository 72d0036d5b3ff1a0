namespace DeskPet.Shell;

public static class WhatsNew
{
    public static IReadOnlyList<ReleaseNote> notes => throw new NotImplementedException();
    public static ReleaseNote? note(string version) => throw new NotImplementedException();
    public static bool shouldShow(string? lastSeen, string current, bool firstLaunch) => throw new NotImplementedException();
}
