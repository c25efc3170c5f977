// Stand-in for QuestPDF (see README.md): the SVG the documents draw is only <rect> elements in a
// viewBox (BarcodeRenderer's barcodes and QR codes), so only those are read.
using System.Globalization;
using System.Xml.Linq;
using SkiaSharp;

namespace QuestPDF.Rendering;

internal sealed class SvgElement : Element
{
    private readonly float viewWidth, viewHeight;
    private readonly bool stretch;
    private readonly List<(SKRect Rect, SKColor Color)> rects = [];

    public SvgElement(string svg)
    {
        var root = XDocument.Parse(svg).Root!;
        var box = ((string?)root.Attribute("viewBox") ?? "0 0 1 1")
            .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
        viewWidth = box.Length == 4 && box[2] > 0 ? box[2] : 1;
        viewHeight = box.Length == 4 && box[3] > 0 ? box[3] : 1;
        stretch = (string?)root.Attribute("preserveAspectRatio") == "none";
        foreach (var rect in root.Descendants().Where(e => e.Name.LocalName == "rect"))
        {
            var fill = (string?)rect.Attribute("fill");
            if (fill == "none") continue;
            rects.Add((SKRect.Create(Number((string?)rect.Attribute("x")), Number((string?)rect.Attribute("y")),
                Number((string?)rect.Attribute("width")), Number((string?)rect.Attribute("height"))),
                Units.Color(fill)));
        }
    }

    private static float Number(string? value) =>
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>Fills the space; where the height is open, the viewBox's proportions give it.</summary>
    internal override SKSize Measure(RenderContext ctx, float width, float height) =>
        new(width, float.IsInfinity(height) ? width * viewHeight / viewWidth : height);

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var sx = width / viewWidth;
        var sy = height / viewHeight;
        if (!stretch)
        {
            // Kept in proportion and centred.
            sx = sy = Math.Min(sx, sy);
            x += (width - viewWidth * sx) / 2;
            y += (height - viewHeight * sy) / 2;
        }
        var canvas = ctx.Canvas!;
        canvas.Save();
        canvas.Translate(x, y);
        canvas.Scale(sx, sy);
        // Crisp edges: bars and modules stay sharp, not blurred into grey.
        using var paint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
        foreach (var (rect, color) in rects)
        {
            paint.Color = color;
            canvas.DrawRect(rect, paint);
        }
        canvas.Restore();
    }
}
