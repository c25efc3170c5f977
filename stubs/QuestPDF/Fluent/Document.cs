// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>Builds a document from a compose callback.</summary>
public static class Document
{
    public static IDocument Create(Action<IDocumentContainer> handler) => new ComposedDocument(handler);

    private sealed class ComposedDocument(Action<IDocumentContainer> handler) : IDocument
    {
        public void Compose(IDocumentContainer container) => handler(container);
    }
}

/// <summary>Output of a document: a PDF file, or one PNG image a page.</summary>
public static class GenerateExtensions
{
    /// <summary>Writes the document as a PDF file at <paramref name="filePath"/>.</summary>
    public static void GeneratePdf(this IDocument document, string filePath) =>
        Renderer.WritePdf(document, filePath);

    /// <summary>Every page as PNG bytes, at the settings' DPI.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings) =>
        Renderer.Images(document, settings.RasterDpi);
}
