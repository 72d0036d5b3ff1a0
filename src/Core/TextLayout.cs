using SkiaSharp;

namespace DeskPet;

/// A run of text set in the system's sans-serif face and wrapped at word breaks to a width.
public sealed class TextLayout
{
    private readonly SKFont font;
    private readonly List<string> lines;
    private readonly double lineHeight;
    public double width { get; }
    public double height => lines.Count * lineHeight;

    private TextLayout(SKFont font, List<string> lines)
    {
        this.font = font;
        this.lines = lines;
        lineHeight = Math.Ceiling(font.Spacing);
        width = lines.Count == 0 ? 0 : lines.Max(l => (double)font.MeasureText(l));
    }

    public static TextLayout make(string text, double size, TextWeight weight, double maxWidth = double.MaxValue)
    {
        var skWeight = weight switch
        {
            TextWeight.Medium => SKFontStyleWeight.Medium,
            TextWeight.Semibold => SKFontStyleWeight.SemiBold,
            TextWeight.Heavy => SKFontStyleWeight.Black,
            _ => SKFontStyleWeight.Normal,
        };
        var face = SKTypeface.FromFamilyName("sans-serif", skWeight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright) ?? SKTypeface.Default;
        var font = new SKFont(face, (float)size);
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var tried = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureText(tried) > maxWidth) { lines.Add(line); line = word; }
                else line = tried;
            }
            lines.Add(line);
        }
        return new TextLayout(font, lines);
    }

    /// Draws with origin at the top-left of the first line, in the y-up context; each line is
    /// aligned within the given width.
    public void draw(CGContext ctx, CGPoint origin, double width, TextAlign align, CGColor color, bool antialias = true, double alpha = 1)
    {
        var canvas = ctx.canvas;
        canvas.Save();
        canvas.Translate((float)origin.x, (float)origin.y);
        // Glyphs are set y-down, so the y-up context is flipped back for them.
        canvas.Scale(1, -1);
        using var paint = ctx.makePaint(color, alpha);
        paint.IsAntialias = antialias;
        font.Edging = antialias ? SKFontEdging.Antialias : SKFontEdging.Alias;
        var ascent = -font.Metrics.Ascent;
        for (var i = 0; i < lines.Count; i++)
        {
            var w = font.MeasureText(lines[i]);
            var x = align == TextAlign.Center ? (width - w) / 2 : 0;
            canvas.DrawText(lines[i], (float)x, (float)(i * lineHeight + ascent), font, paint);
        }
        canvas.Restore();
    }
}
