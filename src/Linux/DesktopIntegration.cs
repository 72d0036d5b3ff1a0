using System.Diagnostics;
using System.Text;

namespace DeskPet.Linux;

/// The desktop around the pet: the launcher entry and icon for AppImage runs, launch at login through
/// XDG autostart, and opening URLs with xdg-open.
internal static class DesktopIntegration
{
	static string home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	/// XDG_DATA_HOME, defaulting to ~/.local/share -- where launchers look for .desktop files and icons.
	static string dataHome => Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
		: Path.Combine(home, ".local", "share");

	static string configHome => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x ? x
		: Path.Combine(home, ".config");

	/// What the desktop entries launch: the AppImage itself, falling back to the process path.
	public static string? appPath => Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 } appImage ? appImage : Environment.ProcessPath;
	public static bool isAppImage => Environment.GetEnvironmentVariable("APPIMAGE") is { Length: > 0 };

	static string menuFile => Path.Combine(dataHome, "applications", "deskfloof.desktop");
	static string iconFile => Path.Combine(dataHome, "icons", "hicolor", "256x256", "apps", "deskfloof.png");
	static string autostartFile => Path.Combine(configHome, "autostart", "deskfloof.desktop");

	/// (Re)writes the launcher entry and the icon -- only from AppImage runs. Files that haven't changed
	/// are left alone.
	public static void install()
	{
		if (!isAppImage || appPath is not { } path) return;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(iconFile)!);
			var png = AppIcon.png(256);
			if (!File.Exists(iconFile) || new FileInfo(iconFile).Length != png.Length)
				File.WriteAllBytes(iconFile, png);
			writeIfChanged(menuFile, entry(path, autostart: false));
			// An existing autostart opt-in tracks the (possibly new) path; a missing one stays missing.
			if (File.Exists(autostartFile)) writeIfChanged(autostartFile, entry(path, autostart: true));
		}
		catch (Exception e) { DeskPet.Shell.Log.error("desktop entry", e); }
	}

	public static string entry(string path, bool autostart)
	{
		var sb = new StringBuilder();
		sb.Append("[Desktop Entry]\n");
		sb.Append("Type=Application\n");
		sb.Append("Name=Deskfloof\n");
		sb.Append("Comment=A cat or dog that lives on your desktop\n");
		sb.Append("Exec=").Append(execQuote(path)).Append('\n');
		sb.Append("Icon=deskfloof\n");
		sb.Append("Terminal=false\n");
		sb.Append("Categories=Utility;\n");
		sb.Append("StartupNotify=false\n");
		if (autostart) sb.Append("X-GNOME-Autostart-enabled=true\n");
		return sb.ToString();
	}

	/// Exec= quoting per the Desktop Entry spec: paths of plain characters stay unquoted; any other path is
	/// quoted, with " $ ` and \ backslash-escaped (that backslash doubled again for the file's own string
	/// escaping) and % doubled.
	public static string execQuote(string path)
	{
		// An empty path falls through and is written as "".
		if (path.Length > 0 && path.All(c => char.IsAsciiLetterOrDigit(c) || "/._-+".Contains(c)))
			return path;
		var sb = new StringBuilder("\"");
		foreach (var c in path)
			if (c is '"' or '$' or '`') sb.Append("\\\\").Append(c);
			else if (c == '\\') sb.Append("\\\\\\\\");
			else if (c == '%') sb.Append("%%");
			else sb.Append(c);
		return sb.Append('"').ToString();
	}

	static void writeIfChanged(string file, string text)
	{
		if (File.Exists(file) && File.ReadAllText(file) == text) return;
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		// Moving a finished temp file means readers never see a partly written entry.
		string temp = file + ".tmp"; // written aside, then moved into place
		File.WriteAllText(temp, text);
		File.Move(temp, file, overwrite: true);
	}

	/// ~/.config/autostart/deskfloof.desktop (XDG autostart): an opted-out or absent file reads false.
	public static bool launchAtLogin
	{
		get
		{
			try
			{
				if (!File.Exists(autostartFile)) return false;
				var text = File.ReadAllText(autostartFile);
				// Plain substring checks, so either key anywhere in the file counts as opted out.
				return !text.Contains("Hidden=true") && !text.Contains("X-GNOME-Autostart-enabled=false");
			}
			catch { return false; }
		}
		set
		{
			try
			{
				// Enabling does nothing when no app path is known.
				if (value && appPath is { } path) writeIfChanged(autostartFile, entry(path, autostart: true));
				else if (!value && File.Exists(autostartFile)) File.Delete(autostartFile);
			}
			catch (Exception e) { DeskPet.Shell.Log.error("launch at login", e); }
		}
	}

	/// The AppImage's loader environment is unfit for child processes: drop what the bundle injected
	/// (APPIMAGE/APPDIR/ARGV0/OWD) and strip the APPDIR-prefixed entries from path lists, unsetting a
	/// variable that ends up empty. Outside an AppImage (APPDIR unset) everything else stays.
	public static void cleanEnvironment(IDictionary<string, string?> env)
	{
		// APPDIR is read before the loop below removes it; reading it afterwards would always find
		// it unset and skip the path-list stripping.
		var appDir = env.TryGetValue("APPDIR", out var a) ? a : null;
		foreach (var name in new[] { "APPIMAGE", "APPDIR", "ARGV0", "OWD" }) env.Remove(name);
		if (string.IsNullOrEmpty(appDir)) return;
		// The keys are copied first because entries are replaced or removed while iterating.
		foreach (var name in env.Keys.ToList())
		{
			var value = env[name];
			if (value is null || !value.Contains(appDir)) continue;
			// Empty segments are dropped along with APPDIR ones. Example: "/x/usr/bin::/usr/bin"
			// with APPDIR "/x" keeps "/usr/bin".
			var kept = value.Split(':').Where(p => p.Length > 0 && !p.StartsWith(appDir, StringComparison.Ordinal)).ToArray();
			if (kept.Length == 0) env.Remove(name); else env[name] = string.Join(':', kept);
		}
	}

	/// Opens a URL or file with xdg-open in the cleaned environment, without waiting for it.
	public static void open(string url)
	{
		try
		{
			// ProcessStartInfo.Environment is only applied when UseShellExecute is false.
			var info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
			cleanEnvironment(info.Environment);
			info.ArgumentList.Add(url);
			// The process handle is released at once; the app never waits for xdg-open.
			Process.Start(info)?.Dispose();
		}
		catch (Exception e) { DeskPet.Shell.Log.error("open url", e); }
	}
}
