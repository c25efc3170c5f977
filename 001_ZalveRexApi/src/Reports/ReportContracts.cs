/*
 * Immutable records for a report table: column headers with alignment and width, rows of string
 * cells tagged with a style, plus notes.
 */
namespace ZalveRex.Api.Reports;

public sealed record ReportTable(
    string Key,
    string Title,
    string? Period,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<ReportRow> Rows,
    IReadOnlyList<string> Notes);

public sealed record ReportColumn(string Header, string Align, float Width);

public sealed record ReportRow(IReadOnlyList<string> Cells, string Style = "normal");
