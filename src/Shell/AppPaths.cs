namespace DeskPet.Shell;

/// Where the app keeps its files: XDG config for preferences, XDG data for the rest.
public static class AppPaths
{
    public static string prefsFile => Path.Combine(folder("XDG_CONFIG_HOME", ".config"), "prefs.json");
    public static string dataFolder => folder("XDG_DATA_HOME", Path.Combine(".local", "share"));

    /// Created on use, so a fresh account needs no setup.
    private static string folder(string variable, string fallback)
    {
        var root = Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallback);
        var dir = Path.Combine(root, "deskfloof");
        Directory.CreateDirectory(dir);
        return dir;
    }
}
