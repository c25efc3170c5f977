using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZalveRex.Services;

namespace ZalveRex.Documents;

/// <summary>
/// Generic printable renderer for the reports we don't have bespoke documents for. Those
/// server reports return a ReportTableDto; this paints the business header, a title + period
/// line, then a proper Table with a repeating header row and column widths taken from the
/// server's suggested widths (at least 0.3). Rows carry styles: "group"/"subtotal"/"total"
/// rows render bold; everything else is a body row.
/// </summary>
public static class TableReportDocument
{
    public static IDocument Create(BusinessProfile business, ReportTableDto report) =>
        Document.Create(container => container.Page(page =>
        {
            // Wide reports (more than six columns) get landscape.
            page.Size(report.Columns.Count > 6 ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(15);
            page.DefaultTextStyle(x => x.FontSize(9));

            page.Header().PaddingBottom(8).Column(column =>
            {
                column.Item().Element(c => DocumentStyles.BusinessHeader(c, business));
                column.Item().PaddingTop(4).Text(report.Title).FontSize(14).SemiBold().FontColor(Colors.Blue.Darken2);
                // Stamped with local time at render, so two prints of the same report can differ
                // here.
                column.Item().Text($"{report.Period}   (printed {System.DateTime.Now:g})").FontSize(8.5f).FontColor(Colors.Grey.Darken1);
            });

            page.Content().Column(column =>
            {
                column.Spacing(8);
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Widths are relative, so a column of width 2 gets twice the space of
                        // width 1; the 0.3 floor keeps a zero or negative server width from
                        // collapsing a column.
                        foreach (var col in report.Columns)
                            columns.RelativeColumn(System.Math.Max(col.Width, 0.3f));
                    });

                    // Declared as the table header so QuestPDF repeats it at the top of every page
                    // the table spans.
                    table.Header(header =>
                    {
                        foreach (var col in report.Columns)
                        {
                            var cell = header.Cell().Element(DocumentStyles.HeaderCell);
                            // Only the exact string "right" right-aligns; any other or missing
                            // value leaves the cell left-aligned.
                            cell = col.Align == "right" ? cell.AlignRight() : cell;
                            cell.Text(col.Header);
                        }
                    });

                    foreach (var row in report.Rows)
                    {
                        for (var i = 0; i < report.Columns.Count; i++)
                        {
                            // Rows shorter than the column list are padded with blank cells, so
                            // every row still fills exactly one table row; extra cells beyond the
                            // columns are never drawn.
                            var value = i < row.Cells.Count ? row.Cells[i] : "";
                            var cell = table.Cell().Element(c => RowCell(c, row.Style));
                            cell = report.Columns[i].Align == "right" ? cell.AlignRight() : cell;
                            var text = cell.Text(value);
                            // Bold comes on top of the container styling from RowCell, so both
                            // must agree on the same three style names.
                            if (row.Style is "group" or "subtotal" or "total")
                                text.SemiBold();
                        }
                    }
                });

                // The table still prints its header with no rows; this line tells the reader the
                // period was empty rather than cut off.
                if (report.Rows.Count == 0)
                    column.Item().PaddingTop(10).Text("No data for this period.").Italic();

                foreach (var note in report.Notes)
                    column.Item().Text(note).FontSize(8).FontColor(Colors.Grey.Darken1);
            });

            page.Footer().Element(DocumentStyles.PageNumbers);
        }));

    /// <summary>
    /// Unknown or null styles fall back to a plain body cell.
    /// </summary>
    private static IContainer RowCell(IContainer container, string? style) => style switch
    {
        // Group row: shaded background (section header)
        "group" => container.Background(Colors.Grey.Lighten4).PaddingTop(6).PaddingBottom(3).PaddingHorizontal(3),
        // Subtotal row: a light rule below
        "subtotal" => container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingVertical(3).PaddingHorizontal(3),
        // Grand total row: a heavier rule above
        "total" => container.BorderTop(1.0f).BorderColor(Colors.Grey.Darken1).PaddingVertical(4).PaddingHorizontal(3),
        _ => DocumentStyles.BodyCell(container)
    };
}
