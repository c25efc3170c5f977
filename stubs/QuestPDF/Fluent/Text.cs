// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls. The style methods
// change the span they are called on and return it, so a result may be kept or thrown away.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>A run of text whose style the extension methods set.</summary>
public class TextSpanDescriptor
{
    internal TextStyle Style = TextStyle.Empty;
}

/// <summary>The text of Text(string): one span, which may be clamped to a number of lines.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal int? MaxLines;
    internal string Ellipsis = "…";

    /// <summary>Keeps the first <paramref name="maxLines"/> lines, ending the last with the ellipsis
    /// when text was cut.</summary>
    public TextBlockDescriptor ClampLines(int maxLines = 1, string ellipsis = "…")
    {
        MaxLines = maxLines;
        Ellipsis = ellipsis;
        return this;
    }
}

/// <summary>The content of Text(Action): spans and page numbers.</summary>
public sealed class TextDescriptor
{
    internal readonly TextElement Element = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Element.BlockStyle = style(TextStyle.Empty);

    public TextSpanDescriptor Span(string? text) => Add(_ => text ?? "");

    /// <summary>The number of the page being drawn, counting from 1.</summary>
    public TextSpanDescriptor CurrentPageNumber() => Add(c => c.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The number of pages in the document.</summary>
    public TextSpanDescriptor TotalPages() => Add(c => c.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private TextSpanDescriptor Add(Func<RenderContext, string> text)
    {
        var span = new TextSpanDescriptor();
        Element.Spans.Add((span, text));
        return span;
    }
}

public static class TextSpanDescriptorExtensions
{
    public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor =>
        Set(descriptor, descriptor.Style.With(size: value));

    /// <summary>A colour as "#RRGGBB" (see Colors).</summary>
    public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor =>
        Set(descriptor, descriptor.Style.With(color: color));

    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor =>
        Set(descriptor, descriptor.Style.With(weight: 700));

    public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor =>
        Set(descriptor, descriptor.Style.With(weight: 600));

    public static T Italic<T>(this T descriptor) where T : TextSpanDescriptor =>
        Set(descriptor, descriptor.Style.With(italic: true));

    /// <summary>Extra space after each letter, as a fraction of the font size.</summary>
    public static T LetterSpacing<T>(this T descriptor, float value) where T : TextSpanDescriptor =>
        Set(descriptor, descriptor.Style.With(spacing: value));

    private static T Set<T>(T descriptor, TextStyle style) where T : TextSpanDescriptor
    {
        descriptor.Style = style;
        return descriptor;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);

    public static TextStyle FontColor(this TextStyle style, string color) => style.With(color: color);

    public static TextStyle SemiBold(this TextStyle style) => style.With(weight: 600);
}
