// Stand-in for QuestPDF (see README.md): text laid out in lines that wrap at spaces, drawn with
// SkiaSharp in the machine's default font family.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Rendering;

internal static partial class Fonts
{
    private static readonly ConcurrentDictionary<(int Weight, bool Italic), SKTypeface> Typefaces = new();

    /// <summary>Sans-serif families tried in turn (Windows, then common Linux ones) before the machine's default.</summary>
    private static readonly string[] Families = ["Lato", "Segoe UI", "Arial", "DejaVu Sans", "Liberation Sans", "Noto Sans"];

    [ThreadStatic] private static Dictionary<(int, bool, float), SKFont>? cache;

    /// <summary>The font for a resolved style: 12 points, regular and upright unless set.</summary>
    public static SKFont Get(TextStyle style)
    {
        var key = (Weight: style.Weight ?? 400, Italic: style.IsItalic ?? false, Size: style.Size ?? 12);
        cache ??= [];
        if (!cache.TryGetValue(key, out var font))
        {
            var typeface = Typefaces.GetOrAdd((key.Weight, key.Italic), k =>
            {
                var fontStyle = new SKFontStyle(k.Weight, (int)SKFontStyleWidth.Normal,
                    k.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                return Families.Select(f => SKFontManager.Default.MatchFamily(f, fontStyle)).FirstOrDefault(t => t is not null)
                    ?? SKFontManager.Default.MatchFamily(null, fontStyle) ?? SKTypeface.Default;
            });
            font = new SKFont(typeface, key.Size)
            {
                Subpixel = true,
                Edging = SKFontEdging.Antialias,
                // Widths as the outlines give them, the same at every scale the page is drawn at.
                LinearMetrics = true,
                Hinting = SKFontHinting.None,
                // A machine with no bold face gets a thickened regular one.
                Embolden = key.Weight >= 600 && typeface.FontWeight < 600,
            };
            cache[key] = font;
        }
        return font;
    }

    /// <summary>Ascent and descent in points; a font without metrics counts as 1.2 em.</summary>
    public static (float Ascent, float Descent) Metrics(SKFont font)
    {
        var metrics = font.Metrics;
        var ascent = -metrics.Ascent;
        var descent = metrics.Descent;
        return ascent + descent > 0 ? (ascent, descent) : (font.Size * 0.95f, font.Size * 0.25f);
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    public static partial Regex Tokens();
}

internal sealed class TextElement : Element
{
    public readonly List<(TextSpanDescriptor Span, Func<RenderContext, string> Text)> Spans = [];
    /// <summary>Set by Text(Action)'s DefaultTextStyle.</summary>
    public TextStyle BlockStyle = TextStyle.Empty;
    /// <summary>Set by Text(string): carries ClampLines.</summary>
    public TextBlockDescriptor? Block;
    private TextStyle inherited = TextStyle.Empty;

    private sealed record Fragment(string Text, SKFont Font, SKColor Color, float Spacing, float Width);

    private sealed class Line
    {
        public readonly List<Fragment> Fragments = [];
        public float Width, Ascent, Descent;

        public void Add(Fragment fragment)
        {
            Fragments.Add(fragment);
            Width += fragment.Width;
        }

        public void TrimEnd()
        {
            while (Fragments.Count > 0 && string.IsNullOrWhiteSpace(Fragments[^1].Text))
            {
                Width -= Fragments[^1].Width;
                Fragments.RemoveAt(Fragments.Count - 1);
            }
        }
    }

    internal override void ApplyStyle(TextStyle inherited) => this.inherited = inherited;

    private static float Measure(string text, SKFont font, float spacing) =>
        font.MeasureText(text) + spacing * text.Length;

    private List<Line> Layout(RenderContext ctx, float width)
    {
        var lines = new List<Line> { new() };
        Fragment? last = null;
        foreach (var (span, text) in Spans)
        {
            var style = span.Style.Over(BlockStyle.Over(inherited));
            var font = Fonts.Get(style);
            var color = Units.Color(style.Color);
            var spacing = (style.Spacing ?? 0) * font.Size;
            var (ascent, descent) = Fonts.Metrics(font);

            Line Current()
            {
                var line = lines[^1];
                line.Ascent = Math.Max(line.Ascent, ascent);
                line.Descent = Math.Max(line.Descent, descent);
                return line;
            }

            Line NewLine()
            {
                lines[^1].TrimEnd();
                lines.Add(new Line());
                return Current();
            }

            Current();
            // Tokens are measured and placed strictly left to right as they arrive, with no text
            // shaping or bidirectional reordering; QuestPDF shapes text and lays out right-to-left
            // scripts.
            foreach (Match token in Fonts.Tokens().Matches(text(ctx)))
            {
                if (token.Value == "\n") { NewLine(); continue; }
                var line = Current();
                var isSpace = string.IsNullOrWhiteSpace(token.Value);
                var w = Measure(token.Value, font, spacing);
                if (line.Width + w > width + 0.01f && line.Fragments.Count > 0)
                {
                    line = NewLine();
                    if (isSpace) continue;
                }
                if (isSpace && line.Fragments.Count == 0 && lines.Count > 1) continue;
                if (w <= width + 0.01f || isSpace)
                {
                    line.Add(last = new Fragment(token.Value, font, color, spacing, w));
                    continue;
                }
                // A word longer than the line is broken between letters.
                foreach (var letter in token.Value)
                {
                    var s = letter.ToString();
                    var lw = Measure(s, font, spacing);
                    if (line.Width + lw > width + 0.01f && line.Fragments.Count > 0) line = NewLine();
                    line.Add(last = new Fragment(s, font, color, spacing, lw));
                }
            }
        }
        lines[^1].TrimEnd();

        if (Block?.MaxLines is { } max && lines.Count > Math.Max(1, max))
        {
            lines.RemoveRange(Math.Max(1, max), lines.Count - Math.Max(1, max));
            var line = lines[^1];
            var font = line.Fragments.LastOrDefault()?.Font ?? last?.Font ?? Fonts.Get(inherited);
            var spacing = line.Fragments.LastOrDefault()?.Spacing ?? 0;
            var color = line.Fragments.LastOrDefault()?.Color ?? SKColors.Black;
            var ellipsis = new Fragment(Block.Ellipsis, font, color, spacing, Measure(Block.Ellipsis, font, spacing));
            // Letters come off the end until the ellipsis fits.
            while (line.Fragments.Count > 0 && line.Width + ellipsis.Width > width)
            {
                var end = line.Fragments[^1];
                line.Fragments.RemoveAt(line.Fragments.Count - 1);
                line.Width -= end.Width;
                if (end.Text.Length > 1)
                {
                    var shorter = end.Text[..^1];
                    line.Add(end with { Text = shorter, Width = Measure(shorter, end.Font, end.Spacing) });
                }
            }
            line.TrimEnd();
            line.Add(ellipsis);
        }
        return lines;
    }

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        var lines = Layout(ctx, width);
        return new SKSize(Math.Min(width, lines.Max(l => l.Width)), lines.Sum(l => l.Ascent + l.Descent));
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var canvas = ctx.Canvas!;
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        foreach (var line in Layout(ctx, width))
        {
            var baseline = y + line.Ascent;
            var cx = x;
            foreach (var fragment in line.Fragments)
            {
                paint.Color = fragment.Color;
                if (fragment.Spacing == 0)
                {
                    canvas.DrawText(fragment.Text, cx, baseline, SKTextAlign.Left, fragment.Font, paint);
                }
                else
                {
                    var lx = cx;
                    foreach (var letter in fragment.Text)
                    {
                        var s = letter.ToString();
                        canvas.DrawText(s, lx, baseline, SKTextAlign.Left, fragment.Font, paint);
                        lx += Measure(s, fragment.Font, fragment.Spacing);
                    }
                }
                cx += fragment.Width;
            }
            y += line.Ascent + line.Descent;
        }
    }
}
