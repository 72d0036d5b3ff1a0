namespace DeskPet.Linux;

/// <summary>
/// What kind of session this is, read once from the variables the desktop itself sets: whether
/// it runs under Wayland, and which desktop it is.
/// </summary>
internal static class Session {
    /// <summary>
    /// Either variable is enough to count as Wayland. The values are read once, so later changes to
    /// the environment are ignored.
    /// </summary>
    public static readonly bool isWayland = env("XDG_SESSION_TYPE").Equals("wayland", StringComparison.OrdinalIgnoreCase) ||
                                            env("WAYLAND_DISPLAY").Length > 0;
    /// <summary>
    /// The value is lowercased so the checks below match "KDE" or "ubuntu:GNOME" alike.
    /// </summary>
    public static readonly string desktop = env("XDG_CURRENT_DESKTOP").ToLowerInvariant();
    public static bool isKDE => desktop.Contains("kde");
    public static bool isGNOME => desktop.Contains("gnome");

    /// <summary>True on X11, and under Wayland only while the KWin bridge runs.</summary>
    public static bool windowsVisible => !isWayland || KWinBridge.isRunning;

    public static string describe =>
        (isWayland ? "wayland " : "x11 ") + (desktop.Length > 0 ? desktop : "unknown");

    private static string env(string name) => Environment.GetEnvironmentVariable(name) ?? "";
}
