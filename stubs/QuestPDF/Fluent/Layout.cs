// Stand-in for QuestPDF (see README.md): only the members ZalveRex calls.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>Items stacked top to bottom.</summary>
public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Box();
        Column.Items.Add(item);
        return item;
    }
}

/// <summary>Items side by side.</summary>
public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();

    /// <summary>Shares the width left by the constant and automatic items.</summary>
    public IContainer RelativeItem() => Add(RowItemKind.Relative, 1);

    /// <summary>As wide as its content.</summary>
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    /// <summary>A fixed width in points.</summary>
    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);

    private Box Add(RowItemKind kind, float size)
    {
        var item = new Box();
        Row.Items.Add((kind, size, item));
        return item;
    }
}

/// <summary>A table: its columns, an optional header repeated on every page, then cells
/// placed left to right, row by row.</summary>
public sealed class TableDescriptor
{
    internal readonly TableElement Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table));

    public void Header(Action<TableCellDescriptor> handler) =>
        handler(new TableCellDescriptor(Table.HeaderCells));

    public IContainer Cell()
    {
        var cell = new Box();
        Table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => this.table = table;

    public void ConstantColumn(float width, Unit unit = Unit.Point) =>
        table.Columns.Add((false, width.ToPoints(unit)));

    public void RelativeColumn(float width = 1) => table.Columns.Add((true, width));
}

/// <summary>The cells of a table header.</summary>
public sealed class TableCellDescriptor
{
    private readonly List<Box> cells;

    internal TableCellDescriptor(List<Box> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var cell = new Box();
        cells.Add(cell);
        return cell;
    }
}

/// <summary>An image placed by Image(bytes).</summary>
public sealed class ImageDescriptor
{
    private readonly ImageElement image;

    internal ImageDescriptor(ImageElement image) => this.image = image;

    /// <summary>Scales the image to fit the space, keeping its aspect ratio.</summary>
    public ImageDescriptor FitArea()
    {
        image.FitArea = true;
        return this;
    }
}
