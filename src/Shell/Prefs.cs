namespace DeskPet.Shell;

/// The app's preferences; Program sets the store from the prefs file at start.
public static class Prefs
{
    public static FilePrefs store { get => field ??= new(AppPaths.prefsFile); set; }

    public static bool has(string key) => store.has(key);
    public static string? getString(string key) => store.getString(key);
    public static void setString(string key, string value) => store.set(key, value);
    public static void setBool(string key, bool value) => store.set(key, value);
}
