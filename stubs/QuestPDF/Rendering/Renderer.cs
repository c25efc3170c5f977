// Stand-in for QuestPDF (see README.md): spreads each page definition's content over pages and
// draws them with SkiaSharp, into a PDF (SKDocument) or into PNG images.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Rendering;

internal static class Renderer
{
    /// <summary>One physical page: its definition, its size and the content pieces at their offsets.</summary>
    private sealed record Page(PageDescriptor Descriptor, float Width, float Height,
        float HeaderHeight, float FooterHeight, List<(Piece Piece, float Y)> Pieces);

    private sealed class Container : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    private static List<Page> Layout(IDocument document, RenderContext ctx)
    {
        var container = new Container();
        document.Compose(container);
        var pages = new List<Page>();
        foreach (var descriptor in container.Pages)
        {
            var style = descriptor.Style(TextStyle.Empty);
            descriptor.HeaderSlot.ApplyStyle(style);
            descriptor.ContentSlot.ApplyStyle(style);
            descriptor.FooterSlot.ApplyStyle(style);

            var width = Math.Max(0, descriptor.Width - descriptor.MarginLeft - descriptor.MarginRight);
            var header = descriptor.HeaderSlot.Measure(ctx, width, float.PositiveInfinity).Height;
            var footer = descriptor.FooterSlot.Measure(ctx, width, float.PositiveInfinity).Height;
            var pieces = descriptor.ContentSlot.Split(ctx, width).ToList();

            if (descriptor.Continuous)
            {
                // One page, as tall as everything on it.
                var placed = new List<(Piece, float)>();
                float y = 0;
                for (var i = 0; i < pieces.Count; i++)
                {
                    if (i > 0) y += pieces[i].SpaceBefore;
                    placed.Add((pieces[i], y));
                    y += pieces[i].Height;
                }
                pages.Add(new Page(descriptor, descriptor.Width,
                    descriptor.MarginTop + header + y + footer + descriptor.MarginBottom, header, footer, placed));
                continue;
            }

            var room = descriptor.Height - descriptor.MarginTop - descriptor.MarginBottom - header - footer;
            var current = new List<(Piece, float)>();
            float top = 0;
            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                var space = current.Count == 0 ? 0 : piece.SpaceBefore;
                var needed = space + piece.Height
                    + (piece.KeepWithNext && i + 1 < pieces.Count ? pieces[i + 1].Height : 0);
                // A piece taller than the page's room is still placed, alone, on a page of its own
                // and runs past the footer, because the check only moves a piece when the page
                // already holds something; QuestPDF instead throws a DocumentLayoutException for
                // content that can never fit.
                if (current.Count > 0 && top + needed > room + 0.01f)
                {
                    // A new page; a table row brings its table's header along.
                    pages.Add(new Page(descriptor, descriptor.Width, descriptor.Height, header, footer, current));
                    current = [];
                    top = 0;
                    space = 0;
                    if (piece.Header is { } repeated && !piece.KeepWithNext)
                    {
                        current.Add((repeated, 0));
                        top = repeated.Height;
                    }
                }
                current.Add((piece, top + space));
                top += space + piece.Height;
            }
            // A definition with no content still makes one page.
            pages.Add(new Page(descriptor, descriptor.Width, descriptor.Height, header, footer, current));
        }
        return pages;
    }

    private static void DrawPage(RenderContext ctx, Page page)
    {
        var d = page.Descriptor;
        var width = Math.Max(0, page.Width - d.MarginLeft - d.MarginRight);
        d.HeaderSlot.Draw(ctx, d.MarginLeft, d.MarginTop, width, page.HeaderHeight);
        foreach (var (piece, y) in page.Pieces)
            piece.Draw(ctx, d.MarginLeft, d.MarginTop + page.HeaderHeight + y, width);
        d.FooterSlot.Draw(ctx, d.MarginLeft, page.Height - d.MarginBottom - page.FooterHeight, width, page.FooterHeight);
    }

    /// <summary>Lays the document out and draws each page on the canvas that <paramref name="begin"/> gives.</summary>
    private static void Render(IDocument document, Func<Page, SKCanvas> begin, Action<Page> end)
    {
        var ctx = new RenderContext();
        var pages = Layout(document, ctx);
        ctx.TotalPages = pages.Count;
        for (var i = 0; i < pages.Count; i++)
        {
            ctx.PageNumber = i + 1;
            ctx.Canvas = begin(pages[i]);
            DrawPage(ctx, pages[i]);
            end(pages[i]);
        }
    }

    public static void WritePdf(IDocument document, string path)
    {
        using var stream = File.Create(path);
        using var pdf = SKDocument.CreatePdf(stream);
        Render(document, page => pdf.BeginPage(page.Width, page.Height), _ => pdf.EndPage());
        pdf.Close();
    }

    public static List<byte[]> Images(IDocument document, int dpi)
    {
        var images = new List<byte[]>();
        var scale = dpi / 72f;
        SKSurface? surface = null;
        Render(document,
            page =>
            {
                var info = new SKImageInfo(Math.Max(1, (int)Math.Round(page.Width * scale)),
                    Math.Max(1, (int)Math.Round(page.Height * scale)), SKColorType.Rgba8888, SKAlphaType.Premul);
                surface = SKSurface.Create(info);
                surface.Canvas.Clear(SKColors.White);
                surface.Canvas.Scale(scale);
                return surface.Canvas;
            },
            _ =>
            {
                using var image = surface!.Snapshot();
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                images.Add(png.ToArray());
                surface.Dispose();
            });
        return images;
    }
}
