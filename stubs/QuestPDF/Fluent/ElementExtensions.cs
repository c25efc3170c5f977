// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls. Each method puts its
// element into the container and returns the element's own inner container, so calls chain
// from the outside in.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Box)container).Child = element;
        return element;
    }

    // ---- padding ----
    public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) =>
        Pad(container, value.ToPoints(unit), value.ToPoints(unit), value.ToPoints(unit), value.ToPoints(unit));

    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Pad(container, 0, value.ToPoints(unit), 0, 0);

    public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point) =>
        Pad(container, 0, 0, 0, value.ToPoints(unit));

    public static IContainer PaddingLeft(this IContainer container, float value, Unit unit = Unit.Point) =>
        Pad(container, value.ToPoints(unit), 0, 0, 0);

    public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) =>
        Pad(container, 0, value.ToPoints(unit), 0, value.ToPoints(unit));

    public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) =>
        Pad(container, value.ToPoints(unit), 0, value.ToPoints(unit), 0);

    private static IContainer Pad(IContainer container, float left, float top, float right, float bottom) =>
        Put(container, new PaddingElement { Left = left, Top = top, Right = right, Bottom = bottom });

    // ---- size ----
    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
        Put(container, new SizeElement { Width = value.ToPoints(unit) });

    /// <summary>
    /// In this stub, content taller than the given height still measures as exactly that height.
    /// QuestPDF instead treats content that cannot fit a constrained height as a layout error.
    /// </summary>
    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
        Put(container, new SizeElement { Height = value.ToPoints(unit) });

    // ---- alignment: the content keeps its own size and is placed in the space ----
    public static IContainer AlignLeft(this IContainer container) =>
        Put(container, new AlignElement { Horizontal = 0 });

    public static IContainer AlignCenter(this IContainer container) =>
        Put(container, new AlignElement { Horizontal = 0.5f });

    public static IContainer AlignRight(this IContainer container) =>
        Put(container, new AlignElement { Horizontal = 1 });

    public static IContainer AlignMiddle(this IContainer container) =>
        Put(container, new AlignElement { Vertical = 0.5f });

    // ---- fill and borders ----
    public static IContainer Background(this IContainer container, string color) =>
        Put(container, new BackgroundElement { Color = color });

    public static IContainer Border(this IContainer container, float value, Unit unit = Unit.Point) =>
        Put(container, new BorderElement
        {
            Left = value.ToPoints(unit), Top = value.ToPoints(unit),
            Right = value.ToPoints(unit), Bottom = value.ToPoints(unit),
        });

    public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Put(container, new BorderElement { Top = value.ToPoints(unit) });

    public static IContainer BorderBottom(this IContainer container, float value, Unit unit = Unit.Point) =>
        Put(container, new BorderElement { Bottom = value.ToPoints(unit) });

    /// <summary>Colours the border that the previous call put in.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (container is BorderElement border)
        {
            border.Color = color;
            return border;
        }
        return Put(container, new BorderElement { Color = color });
    }

    // ---- other decorations ----
    /// <summary>Content taller than the space shrinks to fit instead of being cut off.</summary>
    public static IContainer ScaleToFit(this IContainer container) =>
        Put(container, new ScaleToFitElement());

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) =>
        Put(container, new StyleElement { Style = handler });

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) =>
        handler(container);

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    // ---- layouts ----
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Put(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Put(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Put(container, descriptor.Table);
    }

    // ---- content ----
    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var block = new TextBlockDescriptor();
        var element = Put(container, new TextElement { Block = block });
        element.Spans.Add((block, _ => text ?? ""));
        return block;
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        Put(container, descriptor.Element);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] imageData) =>
        new(Put(container, new ImageElement(imageData)));

    /// <summary>An SVG made of &lt;rect&gt; elements (the barcodes), scaled into the space.</summary>
    public static void Svg(this IContainer container, string svg) => Put(container, new SvgElement(svg));

    /// <summary>A black horizontal line across the space.</summary>
    public static void LineHorizontal(this IContainer container, float thickness, Unit unit = Unit.Point) =>
        Put(container, new LineElement { Thickness = thickness.ToPoints(unit) });
}
