// Stand-in for QuestPDF (see README.md): the plain layout behind the Fluent calls. Every element
// measures itself for a given space and draws into a box; columns and tables also break into
// pieces that the Renderer spreads over pages.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Rendering;

/// <summary>What drawing needs besides the box: the canvas and the page numbers.</summary>
internal sealed class RenderContext
{
    public SKCanvas? Canvas;
    public int PageNumber = 1;
    public int TotalPages = 1;
}

/// <summary>A horizontal slice of content that goes on one page. SpaceBefore is dropped at the
/// top of a page; a piece with a Header gets it drawn again above it on a new page.</summary>
internal sealed record Piece(float Height, float SpaceBefore, Action<RenderContext, float, float, float> Draw)
{
    public Piece? Header { get; init; }
    public bool KeepWithNext { get; init; }
}

internal static class Units
{
    public static float ToPoints(this float value, Unit unit) =>
        unit == Unit.Millimetre ? value * 72 / 25.4f : value;

    public static SKColor Color(string? color) =>
        color is not null && SKColor.TryParse(color, out var parsed) ? parsed : SKColors.Black;
}

internal abstract class Element
{
    /// <summary>Hands the text style down to the text inside.</summary>
    internal virtual void ApplyStyle(TextStyle inherited) { }

    /// <summary>The size the element takes in a space of width × height (height may be infinite).</summary>
    internal abstract SKSize Measure(RenderContext ctx, float width, float height);

    internal abstract void Draw(RenderContext ctx, float x, float y, float width, float height);

    /// <summary>The element in page-sized pieces; by default it is one piece that never splits.</summary>
    internal virtual IEnumerable<Piece> Split(RenderContext ctx, float width) => Whole(ctx, width);

    protected IEnumerable<Piece> Whole(RenderContext ctx, float width)
    {
        var height = Measure(ctx, width, float.PositiveInfinity).Height;
        yield return new Piece(height, 0, (c, x, y, w) => Draw(c, x, y, w, height));
    }
}

/// <summary>A container with at most one child: the IContainer of the Fluent calls. A plain box
/// is just its child; the decorations below derive from it.</summary>
internal class Box : Element, IContainer
{
    internal Element? Child;

    internal override void ApplyStyle(TextStyle inherited) => Child?.ApplyStyle(inherited);

    internal override SKSize Measure(RenderContext ctx, float width, float height) =>
        Child?.Measure(ctx, width, height) ?? SKSize.Empty;

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
        Child?.Draw(ctx, x, y, width, height);

    internal override IEnumerable<Piece> Split(RenderContext ctx, float width) =>
        GetType() != typeof(Box) ? Whole(ctx, width)
        : Child is null ? [] : Child.Split(ctx, width);
}

internal sealed class PaddingElement : Box
{
    public float Left, Top, Right, Bottom;

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        var inner = base.Measure(ctx, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
        return new SKSize(inner.Width + Left + Right, inner.Height + Top + Bottom);
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
        base.Draw(ctx, x + Left, y + Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
}

/// <summary>Width(…) or Height(…): a fixed size on one axis.</summary>
internal sealed class SizeElement : Box
{
    public float? Width, Height;

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        var w = Width is { } fixedWidth ? Math.Min(fixedWidth, width) : width;
        var inner = base.Measure(ctx, w, Height ?? height);
        return new SKSize(Width is null ? inner.Width : w, Height ?? inner.Height);
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
        base.Draw(ctx, x, y, Width is { } w ? Math.Min(w, width) : width, Height ?? height);
}

/// <summary>Places its content, at the content's own size, at a fraction of the free space
/// (0 left/top, 0.5 centre, 1 right/bottom); an axis without a value is filled.</summary>
internal sealed class AlignElement : Box
{
    public float? Horizontal, Vertical;

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var size = base.Measure(ctx, width, height);
        var w = Horizontal is null ? width : Math.Min(size.Width, width);
        var h = Vertical is null || float.IsInfinity(height) ? height : Math.Min(size.Height, height);
        base.Draw(ctx, x + (width - w) * (Horizontal ?? 0), y + (float.IsInfinity(height) ? 0 : (height - h) * (Vertical ?? 0)), w, h);
    }
}

internal sealed class BackgroundElement : Box
{
    public string Color = "#FFFFFF";

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { Color = Units.Color(Color), Style = SKPaintStyle.Fill };
        ctx.Canvas!.DrawRect(x, y, width, height, paint);
        base.Draw(ctx, x, y, width, height);
    }
}

/// <summary>Lines drawn along the inside of the edges; they take no space.</summary>
internal sealed class BorderElement : Box
{
    public float Left, Top, Right, Bottom;
    public string Color = "#000000";

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        base.Draw(ctx, x, y, width, height);
        // Smoothed, so a hairline thinner than a pixel still shows, in grey.
        using var paint = new SKPaint { Color = Units.Color(Color), Style = SKPaintStyle.Fill, IsAntialias = true };
        var canvas = ctx.Canvas!;
        if (Top > 0) canvas.DrawRect(x, y, width, Top, paint);
        if (Bottom > 0) canvas.DrawRect(x, y + height - Bottom, width, Bottom, paint);
        if (Left > 0) canvas.DrawRect(x, y, Left, height, paint);
        if (Right > 0) canvas.DrawRect(x + width - Right, y, Right, height, paint);
    }
}

internal sealed class StyleElement : Box
{
    public Func<TextStyle, TextStyle> Style = s => s;

    internal override void ApplyStyle(TextStyle inherited) => base.ApplyStyle(Style(inherited));
}

/// <summary>Shrinks content that is taller than the space.</summary>
internal sealed class ScaleToFitElement : Box
{
    private float Scale(RenderContext ctx, float width, float height)
    {
        var scale = 1f;
        if (float.IsInfinity(height)) return scale;
        // Narrower text wraps into more lines, so the scale is found in a few rounds.
        for (var round = 0; round < 10; round++)
        {
            var needed = base.Measure(ctx, width / scale, float.PositiveInfinity).Height * scale;
            if (needed <= height + 0.01f || needed <= 0) break;
            scale *= height / needed * 0.999f;
        }
        return scale;
    }

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        var scale = Scale(ctx, width, height);
        var inner = base.Measure(ctx, width / scale, float.PositiveInfinity);
        return new SKSize(inner.Width * scale, inner.Height * scale);
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var scale = Scale(ctx, width, height);
        var canvas = ctx.Canvas!;
        canvas.Save();
        canvas.Translate(x, y);
        canvas.Scale(scale);
        base.Draw(ctx, 0, 0, width / scale, height / scale);
        canvas.Restore();
    }
}

internal sealed class LineElement : Element
{
    public float Thickness;

    internal override SKSize Measure(RenderContext ctx, float width, float height) => new(width, Thickness);

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = true };
        ctx.Canvas!.DrawRect(x, y, width, Thickness, paint);
    }
}

/// <summary>Items top to bottom with a gap between them; on pages it breaks between items.</summary>
internal sealed class ColumnElement : Element
{
    public float Spacing;
    public readonly List<Box> Items = [];

    private IEnumerable<Box> Filled => Items.Where(i => i.Child is not null);

    internal override void ApplyStyle(TextStyle inherited)
    {
        foreach (var item in Items) item.ApplyStyle(inherited);
    }

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        float w = 0, h = 0;
        var first = true;
        foreach (var item in Filled)
        {
            var size = item.Measure(ctx, width, float.PositiveInfinity);
            w = Math.Max(w, size.Width);
            h += size.Height + (first ? 0 : Spacing);
            first = false;
        }
        return new SKSize(w, h);
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var first = true;
        foreach (var item in Filled)
        {
            if (!first) y += Spacing;
            var h = item.Measure(ctx, width, float.PositiveInfinity).Height;
            item.Draw(ctx, x, y, width, h);
            y += h;
            first = false;
        }
    }

    internal override IEnumerable<Piece> Split(RenderContext ctx, float width)
    {
        var first = true;
        foreach (var item in Filled)
        {
            var pieces = item.Split(ctx, width).ToList();
            for (var i = 0; i < pieces.Count; i++)
                yield return i == 0 && !first ? pieces[i] with { SpaceBefore = pieces[i].SpaceBefore + Spacing } : pieces[i];
            first = false;
        }
    }
}

internal enum RowItemKind { Relative, Auto, Constant }

/// <summary>Items side by side, as tall as the tallest.</summary>
internal sealed class RowElement : Element
{
    public readonly List<(RowItemKind Kind, float Size, Box Box)> Items = [];

    internal override void ApplyStyle(TextStyle inherited)
    {
        foreach (var item in Items) item.Box.ApplyStyle(inherited);
    }

    private float[] Widths(RenderContext ctx, float width, float height)
    {
        var widths = new float[Items.Count];
        var left = width - Items.Where(i => i.Kind == RowItemKind.Constant).Sum(i => i.Size);
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Constant) widths[i] = Items[i].Size;
            if (Items[i].Kind != RowItemKind.Auto) continue;
            widths[i] = Items[i].Box.Measure(ctx, Math.Max(0, left), height).Width;
            left -= widths[i];
        }
        var weights = Items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Relative)
                widths[i] = Math.Max(0, left) * Items[i].Size / weights;
        return widths;
    }

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        var widths = Widths(ctx, width, height);
        float h = 0;
        for (var i = 0; i < Items.Count; i++)
            h = Math.Max(h, Items[i].Box.Measure(ctx, widths[i], height).Height);
        var relative = Items.Any(i => i.Kind == RowItemKind.Relative);
        return new SKSize(relative ? width : widths.Sum(), h);
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(ctx, width, height);
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Box.Draw(ctx, x, y, widths[i], height);
            x += widths[i];
        }
    }
}

/// <summary>Cells fill the columns left to right, row by row; a row is as tall as its tallest
/// cell. On pages it breaks between rows and draws the header again on each new page.</summary>
internal sealed class TableElement : Element
{
    public readonly List<(bool Relative, float Size)> Columns = [];
    public readonly List<Box> HeaderCells = [];
    public readonly List<Box> Cells = [];

    internal override void ApplyStyle(TextStyle inherited)
    {
        foreach (var cell in HeaderCells.Concat(Cells)) cell.ApplyStyle(inherited);
    }

    private float[] Widths(float width)
    {
        var left = Math.Max(0, width - Columns.Where(c => !c.Relative).Sum(c => c.Size));
        var weights = Columns.Where(c => c.Relative).Sum(c => c.Size);
        return Columns.Select(c => c.Relative ? left * c.Size / weights : c.Size).ToArray();
    }

    private IEnumerable<List<Box>> Rows(List<Box> cells) =>
        Columns.Count == 0 ? [] : cells.Chunk(Columns.Count).Select(r => r.ToList());

    private static float RowHeight(RenderContext ctx, List<Box> row, float[] widths)
    {
        float h = 0;
        for (var i = 0; i < row.Count; i++)
            h = Math.Max(h, row[i].Measure(ctx, widths[i], float.PositiveInfinity).Height);
        return h;
    }

    private static void DrawRow(RenderContext ctx, List<Box> row, float[] widths, float x, float y, float height)
    {
        for (var i = 0; i < row.Count; i++)
        {
            row[i].Draw(ctx, x, y, widths[i], height);
            x += widths[i];
        }
    }

    internal override IEnumerable<Piece> Split(RenderContext ctx, float width)
    {
        var widths = Widths(width);
        Piece? header = null;
        var headerRows = Rows(HeaderCells).ToList();
        if (headerRows.Count > 0)
        {
            var heights = headerRows.Select(r => RowHeight(ctx, r, widths)).ToArray();
            header = new Piece(heights.Sum(), 0, (c, x, y, w) =>
            {
                for (var i = 0; i < headerRows.Count; i++)
                {
                    DrawRow(c, headerRows[i], Widths(w), x, y, heights[i]);
                    y += heights[i];
                }
            }) { KeepWithNext = true };
            yield return header;
        }
        foreach (var row in Rows(Cells))
        {
            var h = RowHeight(ctx, row, widths);
            yield return new Piece(h, 0, (c, x, y, w) => DrawRow(c, row, Widths(w), x, y, h)) { Header = header };
        }
    }

    internal override SKSize Measure(RenderContext ctx, float width, float height) =>
        new(width, Split(ctx, width).Sum(p => p.Height));

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        foreach (var piece in Split(ctx, width))
        {
            piece.Draw(ctx, x, y, width);
            y += piece.Height;
        }
    }
}

/// <summary>A PNG or JPEG scaled to the width, or with FitArea to the whole space, keeping its
/// aspect ratio. Bytes that don't decode draw nothing.</summary>
internal sealed class ImageElement(byte[] data) : Element
{
    public bool FitArea;
    private SKImage? image;
    private bool decoded;

    private SKImage? Image
    {
        get
        {
            if (!decoded) { image = SKImage.FromEncodedData(data); decoded = true; }
            return image;
        }
    }

    internal override SKSize Measure(RenderContext ctx, float width, float height)
    {
        if (Image is not { Width: > 0, Height: > 0 } img) return SKSize.Empty;
        var scale = width / img.Width;
        if (FitArea && !float.IsInfinity(height)) scale = Math.Min(scale, height / img.Height);
        return new SKSize(img.Width * scale, img.Height * scale);
    }

    internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var size = Measure(ctx, width, height);
        if (Image is { } img && size.Width > 0)
            ctx.Canvas!.DrawImage(img, SKRect.Create(x, y, size.Width, size.Height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}
