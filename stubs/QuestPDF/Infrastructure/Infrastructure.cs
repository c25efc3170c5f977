// Stand-in for QuestPDF, which the NuGet copy here doesn't serve (see README.md): only the members
// ZalveRex calls, written from its callers, drawn through SkiaSharp.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>Length units the documents give sizes in.</summary>
public enum Unit
{
    Point,
    Millimetre,
}

/// <summary>The licence the application declares at start-up (QuestPDF.Settings.License).</summary>
public enum LicenseType
{
    Community,
}

/// <summary>A place that takes one piece of content; the Fluent extension methods fill it.</summary>
public interface IContainer
{
}

/// <summary>A document that can be rendered to PDF or PNG pages.</summary>
public interface IDocument
{
    void Compose(IDocumentContainer container);
}

/// <summary>What Document.Create hands to the caller: one Page call per page definition.</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Settings for GenerateImages.</summary>
public sealed class ImageGenerationSettings
{
    /// <summary>Pixels per inch of the PNG pages.</summary>
    public int RasterDpi { get; set; } = 144;
}

/// <summary>
/// A text style; each Fluent method returns a copy with one property set, and unset properties
/// come from the enclosing style.
/// </summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Empty = new();

    internal float? Size { get; private init; }
    internal string? Color { get; private init; }
    internal int? Weight { get; private init; }
    internal bool? IsItalic { get; private init; }
    internal float? Spacing { get; private init; }

    internal TextStyle With(float? size = null, string? color = null, int? weight = null,
        bool? italic = null, float? spacing = null) => new()
    {
        Size = size ?? Size,
        Color = color ?? Color,
        Weight = weight ?? Weight,
        IsItalic = italic ?? IsItalic,
        Spacing = spacing ?? Spacing,
    };

    /// <summary>This style with the gaps filled from <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) =>
        parent.With(Size, Color, Weight, IsItalic, Spacing);
}
