namespace DeskPet.Linux;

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
