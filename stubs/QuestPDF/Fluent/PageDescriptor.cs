// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>One page definition: size, margins, default text style, header, content and footer.
/// The content flows onto as many pages of this kind as it needs.</summary>
public sealed class PageDescriptor
{
    internal float Width = PageSizes.A4.Width;
    internal float Height = PageSizes.A4.Height;
    /// <summary>One page whose height follows the content (receipts).</summary>
    internal bool Continuous;
    internal float MarginLeft, MarginRight, MarginTop, MarginBottom;
    internal Func<TextStyle, TextStyle> Style = s => s;
    internal readonly Box HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize size) => Size(size.Width, size.Height);

    public void Size(float width, float height, Unit unit = Unit.Point)
    {
        Width = width.ToPoints(unit);
        Height = height.ToPoints(unit);
        Continuous = false;
    }

    public void ContinuousSize(float width, Unit unit = Unit.Point)
    {
        Width = width.ToPoints(unit);
        Continuous = true;
    }

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginHorizontal(value, unit);
        MarginVertical(value, unit);
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point) =>
        MarginLeft = MarginRight = value.ToPoints(unit);

    public void MarginVertical(float value, Unit unit = Unit.Point) =>
        MarginTop = MarginBottom = value.ToPoints(unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler;

    /// <summary>Drawn at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    /// <summary>Drawn at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}
