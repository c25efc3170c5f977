/*
 * Lays out kitchen and bar tickets and customer bills as WPF flow documents and prints them. Order
 * lines are filtered to the Kitchen and Bar stations and grouped per station. Each group's printer
 * name comes from the settings, and Print finds that queue among local and connected printers and
 * sizes the ticket to its printable width. Bills go through a print dialog where the user picks
 * the printer. Ticket failures come back as message text rather than exceptions.
 */
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalveRex.Services;

/// <summary>
/// A kitchen or bar ticket.
/// </summary>
public sealed record Ticket(
    string Station, // "Kitchen" | "Bar"
    string Heading, // "Table 3" | "Tab 12"
    string? SubHeading,
    string? Waiter,
    IReadOnlyList<TicketLine> Lines);

/// <summary>One line of a printed bill.</summary>
public sealed record BillLine(decimal Quantity, string Name, decimal Amount);

/// <summary>Prints to a printer chosen by name, so nothing depends on which printer is the Windows default.</summary>
public static class TicketPrinter
{
    /// <summary>Every printer installed on this computer.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        // If the print server cannot be queried, this returns an empty list instead of throwing.
        try
        {
            using var server = new LocalPrintServer();
            // Connection queues are included so that shared network printers appear. Names are
            // sorted by full name, which is the value Print later matches against.
            return server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                })
                .Select(q => q.FullName)
                .OrderBy(n => n)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Sends each line of an order to the station it belongs to, one ticket per station, and says what
    /// happened. Lines with neither a Kitchen nor a Bar station are not on any ticket.
    /// </summary>
    public static string PrintTickets(
        PrinterSettings settings, string heading, string? subHeading, string? waiter,
        IEnumerable<(string Station, TicketLine Line)> items)
    {
        var outcome = new List<string>();
        // GroupBy keeps stations in order of first appearance and keeps line order inside each
        // group. For example, items Kitchen A, Bar B, Kitchen C give a kitchen ticket with A and
        // C, then a bar ticket with B.
        foreach (var group in items.Where(i => i.Station is "Kitchen" or "Bar").GroupBy(i => i.Station))
        {
            var printer = settings.PrinterFor(group.Key);
            var label = group.Key == "Bar" ? "bar" : "kitchen";

            // A station with no printer set adds a message and is skipped, but the other station
            // still prints.
            if (string.IsNullOrWhiteSpace(printer))
            {
                outcome.Add("No " + label + " printer is set on this computer (Bar setup).");
                continue;
            }

            var ticket = new Ticket(group.Key, heading, subHeading, waiter, group.Select(i => i.Line).ToList());
            // Print returns null on success and an error message otherwise.
            var error = Print(printer, BuildTicket(ticket), group.Key + " ticket");
            outcome.Add(error is null
                ? "Ticket sent to the " + label + "."
                : "The " + label + " ticket did not print: " + error);
        }
        // The messages are joined into one status sentence. With no Kitchen or Bar lines at all,
        // the result is an empty string.
        return string.Join(" ", outcome);
    }

    /// <summary>
    /// Sends a one-line ticket to the named printer. It returns null on success or the failure
    /// message, and the station text appears upper-cased at the top.
    /// </summary>
    public static string? PrintTest(string printer, string station) =>
        Print(printer, BuildTicket(new Ticket(station, "Test ticket", DateTime.Now.ToString("d MMM yyyy HH:mm"), null,
            [new TicketLine(1, "ZalveRex test", "If you can read this, the printer works.")])), "Test ticket");

    public static void PrintBill(string businessName, string title, long tabNumber, IReadOnlyList<BillLine> lines,
        decimal total)
    {
        // If the user cancels the dialog, nothing prints and the method returns without any
        // message.
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var doc = NewDocument(dialog.PrintableAreaWidth);
        doc.Blocks.Add(Para(businessName, 16, FontWeights.Bold, TextAlignment.Center));
        doc.Blocks.Add(Para("BILL - " + title, 14, FontWeights.SemiBold, TextAlignment.Center));
        doc.Blocks.Add(Para("Tab " + tabNumber + "   " + DateTime.Now.ToString("d MMM yyyy HH:mm"),
            12, FontWeights.Normal, TextAlignment.Center));
        doc.Blocks.Add(Rule());
        foreach (var line in lines)
        {
            // "0.###" drops trailing zeros, so 2.500 prints as 2.5 and 3 as 3. N2 always shows two
            // decimals with the current culture's group separators.
            doc.Blocks.Add(Row(line.Quantity.ToString("0.###") + " x " + line.Name,
                "K " + line.Amount.ToString("N2"), 13));
        }
        doc.Blocks.Add(Rule());
        doc.Blocks.Add(Row("TOTAL", "K " + total.ToString("N2"), 16, FontWeights.Bold));
        doc.Blocks.Add(Para("This is not a receipt.", 11, FontWeights.Normal, TextAlignment.Center));

        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Bill tab " + tabNumber);
    }

    // ---------- formatting ----------

    private static string? Print(string printerName, Func<double, FlowDocument> build, string jobName)
    {
        // Every exception, including a missing print server, becomes the returned message, so
        // callers can show it instead of failing.
        try
        {
            using var server = new LocalPrintServer();
            // The name is matched ignoring case, and the first matching queue is used.
            var queue = server.GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                })
                .FirstOrDefault(q => string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase));

            if (queue is null)
            {
                return "printer \"" + printerName + "\" was not found.";
            }

            // The width is read only after the queue is set, so the layout follows that printer's
            // printable area.
            var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue };
            var document = build(dialog.PrintableAreaWidth);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, jobName);
            return null; // printed
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Builds a station ticket for the printable width.</summary>
    private static Func<double, FlowDocument> BuildTicket(Ticket ticket) => width =>
    {
        var doc = NewDocument(width);
        doc.Blocks.Add(Para(ticket.Station.ToUpperInvariant(), 13, FontWeights.Bold, TextAlignment.Center));
        doc.Blocks.Add(Para(ticket.Heading, 20, FontWeights.Bold, TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(ticket.SubHeading))
        {
            doc.Blocks.Add(Para(ticket.SubHeading!, 12, FontWeights.Normal, TextAlignment.Center));
        }
        // Only the time is shown. The waiter is appended after three spaces whenever it is not
        // null, even if it is empty.
        doc.Blocks.Add(Para(DateTime.Now.ToString("HH:mm") + (ticket.Waiter is null ? "" : "   " + ticket.Waiter),
            12, FontWeights.Normal, TextAlignment.Center));
        doc.Blocks.Add(Rule());

        foreach (var line in ticket.Lines)
        {
            doc.Blocks.Add(Para(line.Quantity.ToString("0.###") + "  " + line.Name, 17, FontWeights.Bold, TextAlignment.Left));
            if (!string.IsNullOrWhiteSpace(line.Note))
            {
                // The note sits indented under its item in a slightly smaller font.
                doc.Blocks.Add(Para("     >> " + line.Note, 15, FontWeights.SemiBold, TextAlignment.Left));
            }
        }
        doc.Blocks.Add(Rule());
        return doc;
    };

    private static FlowDocument NewDocument(double width)
    {
        // A width that is zero, negative, infinite or NaN falls back to 280.
        var pageWidth = width > 0 && !double.IsInfinity(width) ? width : 280;
        // Setting ColumnWidth to the page width keeps the text in one column.
        return new FlowDocument
        {
            PageWidth = pageWidth,
            ColumnWidth = pageWidth,
            PagePadding = new Thickness(6),
            FontFamily = new FontFamily("Segoe UI"),
            Foreground = Brushes.Black,
        };
    }

    private static Paragraph Para(string text, double size, FontWeight weight, TextAlignment align) => new(new Run(text))
    {
        FontSize = size,
        FontWeight = weight,
        TextAlignment = align,
        Margin = new Thickness(0, 1, 0, 1),
    };

    /// <summary>
    /// The divider is always 32 dashes, whatever the page width.
    /// </summary>
    private static Paragraph Rule() => new(new Run(new string('-', 32)))
    {
        FontSize = 12,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 2, 0, 2),
    };

    private static Block Row(string left, string right, double size, FontWeight? weight = null)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        // Star widths split the row 3 to 1.3. A 280-wide page less 6 padding on each side leaves
        // 268, which is about 187 for the text and 81 for the amount.
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        var row = new TableRow();
        // When no weight is given, both cells use normal weight.
        row.Cells.Add(new TableCell(new Paragraph(new Run(left)) { FontSize = size, FontWeight = weight ?? FontWeights.Normal }));
        row.Cells.Add(new TableCell(new Paragraph(new Run(right)) { FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextAlignment = TextAlignment.Right }));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }
}
