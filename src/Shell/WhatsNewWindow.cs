using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DeskPet.Shell
{
    /// The release notes window. An item may carry a clip: the clips play one after another as a reel on
    /// the pet's own canvas, a strip above it shows the progress, the line whose clip is playing is
    /// highlighted, and clicking a line jumps the reel to it.
    public sealed class WhatsNewWindow : Window
    {
        private readonly ReleaseNote note;
        private readonly PetProfile profile;
        private readonly List<(int item, ClipKind clip)> reel;
        /// Setting it stills the reel on one moment; null lets it play on.
        public double? frozenAt { get => frozen; set { frozen = value; updateChrome(); } }
        private double? frozen;
        private double start = Clock.now();
        private readonly SkiaView clip = new() { Height = 230 };
        private readonly List<Border> bars = [], fills = [], rows = [];
        private readonly DispatcherTimer timer;
        private int shownCurrent = -1;

        public WhatsNewWindow(ReleaseNote note, PetProfile profile)
        {
            (this.note, this.profile) = (note, profile);
            // Each reel entry keeps its item's index among all items, so rows (one per item) and
            // bars (one per clip) can be matched even when some items have no clip.
            reel = [.. note.items.Select((it, i) => (i, it.clip)).Where(e => e.clip is not null).Select(e => (e.i, e.clip!.Value))];
            Title = "What's New";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var root = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
            root.Children.Add(Ui.vstack(3,
                Ui.text($"What's new in Deskfloof {note.version}", 13, brush: Ui.secondaryText),
                Ui.text(note.title, 20, FontWeight.Bold)));

            if (reel.Count > 0)
            {
                // A progress strip, one bar per clip, and under it the canvas in a rounded, clipped stage
                // with a hairline border.
                var strip = new Grid();
                for (var i = 0; i < reel.Count; i++)
                {
                    strip.ColumnDefinitions.Add(new(GridLength.Star));
                    if (i < reel.Count - 1) strip.ColumnDefinitions.Add(new(new GridLength(4)));
                    var fill = new Border { Background = Ui.accentBrush(), HorizontalAlignment = HorizontalAlignment.Left, Width = 0, CornerRadius = new(1.5) };
                    var bar = new Border { Height = 3, CornerRadius = new(1.5), Background = Ui.ink(0.12), Child = fill };
                    // Fill widths come from the bar's laid-out width, which is 0 until layout, so
                    // they are recomputed on resize.
                    bar.SizeChanged += (_, _) => updateChrome();
                    // Bars sit in the even columns, because a 4-pixel gap column follows every bar
                    // but the last.
                    Grid.SetColumn(bar, i * 2);
                    strip.Children.Add(bar);
                    bars.Add(bar);
                    fills.Add(fill);
                }
                var accent = (Color)Ui.accent;
                // Set on the Clips type before painting, with components scaled from 0..255 to
                // 0..1, e.g. 255 becomes 1.0.
                Clips.accentColor = new(accent.R / 255.0, accent.G / 255.0, accent.B / 255.0, 1);
                clip.painter = (canvas, size) =>
                {
                    var (index, at) = position(elapsed());
                    Clips.draw(reel[index].clip, new(canvas), new(size.Width, size.Height), at, profile);
                };
                clip.animated = true;
                var stage = new Border
                {
                    CornerRadius = new(14),
                    ClipToBounds = true,
                    BorderBrush = Ui.ink(0.10),
                    BorderThickness = new(1),
                    Child = clip,
                };
                root.Children.Add(Ui.vstack(8, strip, stage));
            }

            var list = new StackPanel { Spacing = 4 };
            for (var i = 0; i < note.items.Count; i++)
            {
                var it = note.items[i];
                // A for loop shares one variable across all iterations, so each click closure
                // needs its own copy; capturing i directly would make every row jump to
                // note.items.Count.
                var index = i;
                var emoji = Ui.text(it.emoji, 17);
                var say = Ui.text(it.text, 13, wrap: true);
                var line = new Grid { ColumnDefinitions = new("Auto,*") };
                line.Children.Add(emoji);
                say.Margin = new(10, 2, 0, 0);
                Grid.SetColumn(say, 1);
                line.Children.Add(say);
                var row = new ClickBorder
                {
                    Child = line,
                    Padding = new(8, 5),
                    CornerRadius = new(8),
                    Background = Brushes.Transparent,
                    click = it.clip is null ? null : () => jump(index), // a line without a clip has nowhere to jump
                };
                rows.Add(row);
                list.Children.Add(row);
            }
            root.Children.Add(list);
            // Optional credit footer: a small soft line, with a link under it when the note gives one.
            if (note.footer is { } footer)
            {
                var credit = Ui.text(footer, 12.5, brush: Ui.secondaryText, wrap: true);
                var body = new StackPanel { Spacing = 2, Margin = new(8, 0) };
                body.Children.Add(credit);
                if (note.footerLink is { } link && note.footerLinkTitle is { } title)
                    body.Children.Add(Ui.link(title, () => DeskPet.Linux.OS.openURL(link), 12.5));
                root.Children.Add(body);
            }
            var got = new Button { Content = "Got it!", IsDefault = true, Padding = new(16, 6) };
            got.Classes.Add("accent");
            got.Click += (_, _) => Close();
            // "Click a line to watch it" sits left of the button.
            var foot = new Grid { ColumnDefinitions = new("*,Auto") };
            var hint = Ui.text("Click a line to watch it", 11.5, brush: Ui.secondaryText);
            hint.VerticalAlignment = VerticalAlignment.Center;
            foot.Children.Add(hint);
            Grid.SetColumn(got, 1);
            foot.Children.Add(got);
            root.Children.Add(foot);
            Content = root;

            // The strip and the highlight follow the reel until the window closes.
            timer = new(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, (_, _) => updateChrome());
            timer.Start();
            // Stops the ticks once the window is gone.
            Closed += (_, _) => timer.Stop();
            updateChrome();
        }

        /// Seconds into the whole reel -- paused by setting frozenAt.
        private double elapsed() => frozen ?? (Clock.now() - start);

        /// Where in the reel (and how deep into that item) the given moment is: walked off the clips'
        /// durations, looping over the whole reel.
        private (int index, double at) position(double elapsed)
        {
            // An empty reel returns (0, 0) before the modulo, which would otherwise divide by a
            // zero total.
            if (reel.Count == 0) return (0, 0);
            var total = reel.Sum(e => Clips.duration(e.clip));
            // Loops the reel. Example: durations 2 and 3 give total 5, and elapsed 7 gives t = 2,
            // which is clip 1 at 0 seconds.
            var t = elapsed % total;
            for (var i = 0; i < reel.Count; i++)
                if (t < Clips.duration(reel[i].clip)) return (i, t);
                else t -= Clips.duration(reel[i].clip);
            // Reached when no clip absorbs t, for instance when zero durations make t NaN.
            return (reel.Count - 1, 0);
        }

        /// Jumps the reel to the start of the given item's clip.
        private void jump(int item)
        {
            var index = reel.FindIndex(e => e.item == item);
            if (index < 0) return;
            // Moves start back by the durations before this clip, so elapsed() lands on its first
            // frame. Example: durations 2, 3, 4, jumping to the third gives start = now - 5.
            start = Clock.now() - reel.Take(index).Sum(e => Clips.duration(e.clip));
            // A jump also lets a frozen reel play on from there.
            frozenAt = null;
        }

        private void updateChrome()
        {
            if (fills.Count == 0 && rows.Count == 0) return;
            var (index, at) = position(elapsed());
            for (var i = 0; i < fills.Count; i++)
                fills[i].Width = Math.Max(0, bars[i].Bounds.Width * (i < index ? 1 : i == index ? at / Clips.duration(reel[i].clip) : 0));
            // shownCurrent starts at -1, so the first call always paints the highlight.
            if (index == shownCurrent) return; // the highlight only moves when the clip changes
            shownCurrent = index;
            for (var i = 0; i < rows.Count; i++)
                rows[i].Background = reel.Count > 0 && reel[index].item == i ? Ui.accentBrush(0.14) : Brushes.Transparent;
        }
    }
}
namespace DeskPet.Linux
{
/// X11 -> our world coordinates (origin at the primary monitor, points, y up).
public sealed class Coords
{
	/// The primary monitor's left edge in pixels: world x = 0.
	public int primaryX { get; private set; }
	public int primaryHeight { get; private set; } = 1080;
	public double scale { get; private set; } = 1.0;

	public void refresh()
	{
		if (!XDisplay.open()) return;
		var monitors = XDisplay.monitors();
		// The first monitor listed is taken as the primary.
		var main = monitors[0];
		primaryX = main.x;
		// The primary's bottom edge in pixels, which becomes world y = 0. Example: y 0 and height
		// 1080 map pixel row 1080 to world 0.
		primaryHeight = main.y + main.height;
		scale = scaleFromDPI(XDisplay.xftDPI());
	}

	/// The world scale that fits the screen: Xft.dpi over the 96 DPI baseline, quantized to quarter
	/// steps and never below 0.5 -- so a panel at 96 DPI gives scale 1, a 150% panel gives 1.5.
	/// The `DESKFLOOF_SCALE` environment variable overrides it.
	public static double scaleFromDPI(double dpi)
	{
		var env = Environment.GetEnvironmentVariable("DESKFLOOF_SCALE");
		// The override is parsed in the invariant culture so "1.5" reads the same in every locale;
		// zero, negative or unparsable values are ignored.
		if (env is not null && double.TryParse(env, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out var forced) && forced > 0)
			return forced;
		if (dpi <= 0) return 1;
		// Math.Round sends midpoints to even. Example: 120 DPI gives 1.25, while 108 DPI gives 4.5
		// quarters, which rounds to 4, so 1.0.
		return Math.Max(0.5, Math.Round(dpi / 96.0 * 4) / 4);
	}

	/// X11 position (pixels) -> world point. X11 y increases downward; ours increases upward.
	public CGPoint toWorld(int px, int py) => new((px - primaryX) / scale, (primaryHeight - py) / scale);

	/// A window's / screen's top-left rectangle (pixels) -> world rect with a bottom-left origin.
	public CGRect toWorld(int x, int y, int width, int height)
		=> new((x - primaryX) / scale, (primaryHeight - (y + height)) / scale, width / scale, height / scale);

	/// World point -> X11 position (pixels).
	public (int x, int y) toPixels(CGPoint p)
		=> ((int)Math.Round(primaryX + p.x * scale), (int)Math.Round(primaryHeight - p.y * scale));

	/// World point -> X11 position (pixels), unrounded.
	public (double x, double y) toPixelsExact(CGPoint p)
		=> (primaryX + p.x * scale, primaryHeight - p.y * scale);

	public CGPoint cursor()
	{
		var (px, py) = Mouse.position();
		return toWorld(px, py);
	}
}

}

namespace DeskPet.Linux
{
using System.Diagnostics;
using System.Text;
using Avalonia;

using Tmds.DBus.Protocol;
/// The session and system buses, each connected lazily once per process (with AutoConnect).
internal static class DBus
{
	static DBusConnection? sessionBus;
	static DBusConnection? systemBus;
	/// <summary>
	/// ??= caches only a connection; a failed connect returns null, so the next access tries again.
	/// </summary>
	public static DBusConnection session => sessionBus ??= connect(DBusAddress.Session);
	public static DBusConnection system => systemBus ??= connect(DBusAddress.System);

	static DBusConnection? connect(string? address)
	{
		if (string.IsNullOrEmpty(address)) return null;
		try { return new(new DBusConnectionOptions(address) { AutoConnect = true }); }
		catch (Exception e) { DeskPet.Shell.Log.error("dbus connect", e); return null; }
	}

	/// null when the bus isn't there or the call fails.
	public static async Task<T?> call<T>(DBusConnection? bus, string destination, string path, string @interface,
		string member, string? signature, BodyWriter? body, MessageValueReader<T> read)
	{
		if (bus == null) return default;
		try
		{
			MessageBuffer message;
			var writer = bus.GetMessageWriter();
			try
			{
				writer.WriteMethodCallHeader(destination, path, @interface, member, signature);
				body?.Invoke(ref writer);
				message = writer.CreateMessage();
			}
			finally { writer.Dispose(); }
			// ConfigureAwait(false) lets the reply be handled off the UI thread.
			return await bus.CallMethodAsync(message, read).ConfigureAwait(false);
		}
		catch (Exception) { return default; }
	}

	/// <summary>
	/// The reader only returns true, so true means a reply arrived and false means no bus or a
	/// failure.
	/// </summary>
	public static async Task<bool> call(DBusConnection? bus, string destination, string path, string @interface,
		string member, string? signature = null, BodyWriter? body = null)
		=> await call(bus, destination, path, @interface, member, signature, body, (_, _) => true).ConfigureAwait(false);

	/// org.freedesktop.DBus.Properties.Get.
	public static Task<VariantValue?> property(DBusConnection? bus, string destination, string path,
		string @interface, string name)
		=> call(bus, destination, path, "org.freedesktop.DBus.Properties", "Get", "ss",
			(ref MessageWriter w) => { w.WriteString(@interface); w.WriteString(name); },
			(m, _) => (VariantValue?)m.GetBodyReader().ReadVariantValue());

	public delegate void BodyWriter(ref MessageWriter writer);
}

/// The desktop around the pet: the launcher entry and icon for AppImage runs, launch at login through
/// XDG autostart, and opening URLs with xdg-open.
internal static class DesktopIntegration
{
	#region The launcher's identity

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
	#endregion
}
}
