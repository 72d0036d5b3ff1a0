using SkiaSharp;

namespace DeskPet;

/// A painter's context over a Skia canvas: y-up after yUp(), a state stack for colours, line
/// width and shadow, and one current path, so the core's painters never touch Skia directly.
public sealed class CGContext
{
    internal readonly SKCanvas canvas;
    private State state = new();
    private readonly Stack<State> saved = new();
    private readonly SKPath current = new();

    private record struct State(CGColor fill, CGColor stroke, double lineWidth, (CGSize offset, double blur, CGColor color)? shadow)
    {
        public State() : this(CGColor.gray(0, 1), CGColor.gray(0, 1), 1, null) { }
    }

    public CGContext(SKCanvas canvas) => this.canvas = canvas;

    public void translateBy(double x, double y) => canvas.Translate((float)x, (float)y);
    public void scaleBy(double x, double y) => canvas.Scale((float)x, (float)y);
    /// Counter-clockwise in the y-up view.
    public void rotateBy(double radians) => canvas.RotateRadians((float)radians);

    /// Flips a view of the given height so y grows upward from its bottom edge.
    public void yUp(double height)
    {
        canvas.Translate(0, (float)height);
        canvas.Scale(1, -1);
    }

    public void saveGState() { saved.Push(state); canvas.Save(); }

    public void restoreGState()
    {
        if (saved.Count == 0) return;
        state = saved.Pop();
        canvas.Restore();
    }

    public void setShadow(CGSize offset, double blur, CGColor color) => state.shadow = (offset, blur, color);
    public void setStrokeColor(CGColor c) => state.stroke = c;
    public void setFillColor(CGColor c) => state.fill = c;
    public void setLineWidth(double w) => state.lineWidth = w;

    public void addPath(CGMutablePath p) => current.AddPath(p.path);

    /// Fills one path in one colour, the painters' commonest step.
    public void fill(CGMutablePath path, CGColor color)
    {
        setFillColor(color);
        addPath(path);
        fillPath();
    }

    public void strokePath() => paintPath(SKPaintStyle.Stroke, state.stroke);
    public void fillPath() => paintPath(SKPaintStyle.Fill, state.fill);

    /// Paints and then clears the current path, as each paint consumes it.
    private void paintPath(SKPaintStyle style, CGColor color)
    {
        using var paint = makePaint(color);
        paint.Style = style;
        paint.StrokeWidth = (float)state.lineWidth;
        paint.StrokeCap = SKStrokeCap.Round;
        paint.StrokeJoin = SKStrokeJoin.Round;
        canvas.DrawPath(current, paint);
        current.Reset();
    }

    private static readonly Dictionary<int, SKTypeface> glyphFaces = [];

    /// Draws a short symbol or emoji centred on a point in the y-up context, in the first installed
    /// face that has its first character (the sans-serif face TextLayout uses often lacks emoji),
    /// or the emoji face when a U+FE0F asks for the emoji look.
    public void drawGlyph(string glyph, CGPoint center, double size, CGColor color, double alpha = 1)
    {
        if (glyph.Length == 0) return;
        var c = char.ConvertToUtf32(glyph, 0);
        var emoji = glyph.Contains('\uFE0F');
        glyph = glyph.Replace("\uFE0F", "");
        if (!glyphFaces.TryGetValue(emoji ? -c : c, out var face))
            glyphFaces[emoji ? -c : c] = face = emoji && SKTypeface.FromFamilyName("emoji") is { } e && e.ContainsGlyph(c) ? e
                : SKFontManager.Default.MatchCharacter(c) ?? SKTypeface.Default;
        using var font = new SKFont(face, (float)size);
        using var paint = makePaint(color, alpha);
        canvas.Save();
        canvas.Translate((float)center.x, (float)center.y);
        canvas.Scale(1, -1);
        canvas.DrawText(glyph, -font.MeasureText(glyph) / 2, -(font.Metrics.Ascent + font.Metrics.Descent) / 2, font, paint);
        canvas.Restore();
    }

    /// Paints into an offscreen y-up bitmap of whole pixels and reads it back as [x, y] (y up,
    /// unpremultiplied), for effects that sample what was drawn, such as the censor mosaic.
    internal static CGColor[,] offscreen(int width, int height, Action<CGContext> paint)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            var ctx = new CGContext(canvas);
            ctx.yUp(height);
            paint(ctx);
        }
        var pixels = new CGColor[width, height];
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
            {
                var c = bitmap.GetPixel(x, height - 1 - y);
                pixels[x, y] = new(c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0, c.Alpha / 255.0);
            }
        return pixels;
    }

    internal SKPaint makePaint(CGColor color, double alpha = 1)
    {
        var paint = new SKPaint { Color = color.sk(alpha), IsAntialias = true };
        if (state.shadow is { } s)
            // Skia's sigma is about half the blur radius.
            paint.ImageFilter = SKImageFilter.CreateDropShadow((float)s.offset.width, (float)s.offset.height,
                (float)(s.blur / 2), (float)(s.blur / 2), s.color.sk());
        return paint;
    }
}
