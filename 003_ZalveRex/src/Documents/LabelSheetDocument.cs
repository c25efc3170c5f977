/*
 * Lays out A4 pages of price labels in a 3 × 8 grid, placing one cell per LabelItem row by row.
 * Each label holds the name, a "K" price, a barcode image and the barcode text. Repeat builds a
 * list of copies of one label.
 */
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRex.Documents;

public sealed record LabelItem(string Name, decimal Price, string Barcode);

/// <summary>A4 sheet of barcode labels (Avery L7160 geometry:
/// 3 × 8 labels of 63.5 × 33.8 mm) with name, price and a barcode.</summary>
public static class LabelSheetDocument
{
    public const int Columns = 3;
    public const int Rows = 8;
    public const int LabelsPerSheet = Columns * Rows;

    const float LabelWidthMm = 63.5f;
    const float LabelHeightMm = 33.8f;

    public static IDocument Create(IReadOnlyList<LabelItem> labels)
    {
        return Document.Create(container => container.Page(page =>
        {
            // Avery L7160: 63.5 × 33.8 mm labels starting 12.9 mm from the top
            // and 7.25 mm from the left edge.
            page.Size(PageSizes.A4);
            // Leaves 195.5 mm across for 3 × 63.5 = 190.5 mm of labels, and 271.2 mm down for 8 ×
            // 33.8 = 270.4 mm of rows.
            page.MarginHorizontal(7.25f, Unit.Millimetre);
            page.MarginVertical(12.9f, Unit.Millimetre);
            page.DefaultTextStyle(x => x.FontSize(8));

            page.Content().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Defines five columns: label, gap, label, gap, label. The two relative gaps
                    // split the spare 5 mm, 2.5 mm each.
                    for (var c = 0; c < Columns; c++)
                    {
                        if (c > 0) columns.RelativeColumn();
                        columns.ConstantColumn(LabelWidthMm, Unit.Millimetre);
                    }
                });

                var index = 0;
                foreach (var label in labels)
                {
                    // Labels at index 1 and 2 of a row first get an empty spacer to fill the gap
                    // column. Index 3 has remainder 0 and starts the next row without one.
                    if (index % Columns > 0)
                        table.Cell().Height(LabelHeightMm, Unit.Millimetre);

                    // The outer padding insets the border from the label edge.
                    table.Cell()
                        .Height(LabelHeightMm, Unit.Millimetre)
                        .Padding(1, Unit.Millimetre)
                        .Border(0.3f, Unit.Point)
                        .BorderColor(Colors.Grey.Lighten1)
                        .PaddingVertical(1.5f, Unit.Millimetre)
                        .PaddingHorizontal(2.5f, Unit.Millimetre)
                        .Element(cell => Label(cell, label));

                    index++;
                }
            });
        }));
    }

    static void Label(IContainer container, LabelItem label)
    {
        container.Column(column =>
        {
            column.Item().Text(label.Name).Bold().FontSize(8.5f).ClampLines(1, "…");
            // N2 follows the current culture, so 1234.5 prints "K1,234.50" under English.
            column.Item().AlignCenter().Text($"K{label.Price:N2}").Bold().FontSize(11);
            column.Item().PaddingTop(1).AlignCenter()
                  .Width(46, Unit.Millimetre).Height(12, Unit.Millimetre)
                  .Svg(BarcodeRenderer.ToSvg(label.Barcode, 50));
            column.Item().AlignCenter().Text(label.Barcode).FontSize(7).LetterSpacing(0.15f);
        });
    }

    /// <summary>Fills a sheet with copies of one label (e.g. a single item reprint).</summary>
    public static IReadOnlyList<LabelItem> Repeat(LabelItem label, int count)
        => Enumerable.Repeat(label, count).ToList();
}
