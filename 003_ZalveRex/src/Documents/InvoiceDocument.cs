/*
 * Builds an A4 invoice PDF from a business profile and a sale with QuestPDF's fluent layout. The
 * header sets the business block beside the invoice number, local date and server. The content
 * then stacks the customer, a line-item table, right-aligned totals and payments, an optional
 * note, the fiscal block and a closing message. BusinessRules.ShowsTax decides whether the tax
 * rows and the tax-inclusive wording appear, and the sign of the balance chooses between a payment
 * request and a thank-you.
 */
using System.Globalization;
using System.Linq;
using ZalveRex.Services;
using static ZalveRex.Documents.DocumentStyles;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>A4 invoice / receipt: business header, customer, line table, discounts,
/// tax rows (shown only when the business shows tax), and totals.</summary>
public static class InvoiceDocument
{
    public static IDocument Create(BusinessProfile business, SaleDto sale)
    {
        return Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(18, Unit.Millimetre);
            page.DefaultTextStyle(x => x.FontSize(10));

            page.Header().PaddingBottom(12).Row(row =>
            {
                row.RelativeItem().Element(c => BusinessHeader(c, business));

                row.RelativeItem().AlignRight().Column(column =>
                {
                    column.Item().AlignRight().Text("INVOICE").FontSize(20).Bold().FontColor(Colors.Blue.Darken2);
                    column.Item().AlignRight().Text($"No. {sale.Number}");
                    // ToLocalTime converts to the rendering machine's time zone before the current
                    // culture's short-date pattern formats it, so the printed date depends on
                    // where the PDF is made.
                    column.Item().AlignRight().Text("Date: " + sale.CreatedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
                    if (!string.IsNullOrEmpty(sale.ServedBy))
                        column.Item().AlignRight().Text("Served by: " + sale.ServedBy);
                });
            });

            page.Content().Column(column =>
            {
                column.Spacing(10);

                column.Item().Column(customer =>
                {
                    customer.Item().Text("Bill to:").SemiBold();
                    // A null or empty name prints as "Cash customer".
                    customer.Item().Text(string.IsNullOrEmpty(sale.CustomerName) ? "Cash customer" : sale.CustomerName);
                });

                column.Item().Table(table =>
                {
                    // Each sale line below adds exactly eight cells in this order, and the table
                    // wraps to a new row after every eighth, so any added column must change the
                    // definition, header and rows together. The item and SKU columns split the
                    // width left after the fixed columns 4:2.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(24);          // #
                        columns.RelativeColumn(4);           // item
                        columns.RelativeColumn(2);           // sku
                        columns.ConstantColumn(45);          // qty
                        columns.ConstantColumn(70);          // unit price
                        columns.ConstantColumn(65);          // discount
                        columns.ConstantColumn(40);          // tax
                        columns.ConstantColumn(75);          // amount
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderCell).Text("#");
                        header.Cell().Element(HeaderCell).Text("Item");
                        header.Cell().Element(HeaderCell).Text("SKU");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Qty");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Unit price");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Discount");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Tax");
                        header.Cell().Element(HeaderCell).AlignRight().Text("Amount");
                    });

                    var index = 1;
                    foreach (var line in sale.Lines)
                    {
                        table.Cell().Element(BodyCell).Text((index++).ToString(CultureInfo.InvariantCulture));
                        table.Cell().Element(BodyCell).Text(line.NameWithChoices);
                        table.Cell().Element(BodyCell).Text(line.Sku);
                        table.Cell().Element(BodyCell).AlignRight().Text(Quantity(line.Quantity));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(line.UnitPrice));
                        // A zero or negative discount leaves the cell blank.
                        table.Cell().Element(BodyCell).AlignRight().Text(line.Discount > 0 ? Money(line.Discount) : "");
                        // "0.##" drops trailing zeros: 16 prints as "16%", 7.5 as "7.5%".
                        table.Cell().Element(BodyCell).AlignRight().Text($"{line.TaxRate:0.##}%");
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(line.LineTotal));
                    }
                });

                column.Item().AlignRight().Width(240).Column(totals =>
                {
                    totals.Spacing(2);
                    if (BusinessRules.ShowsTax)
                    {
                        // Prices include tax, so the net figure is derived: a Total of 115 with
                        // TaxTotal 15 prints 100.
                        TotalRow(totals, "Subtotal (excl. tax)", Money(sale.Total - sale.TaxTotal), false, 10);

                        // Tax rows grouped by (name, rate).
                        var taxGroups = sale.Lines.Where(l => l.TaxAmount > 0).GroupBy(l => (l.TaxName, l.TaxRate));
                        // Lines with no tax amount add no row. Lines sharing both name and rate
                        // merge into one row carrying their summed tax, and a null name prints as
                        // "Tax".
                        foreach (var group in taxGroups)
                            TotalRow(totals, $"{group.Key.TaxName ?? "Tax"} {group.Key.TaxRate:0.##}%",
                                     Money(group.Sum(l => l.TaxAmount)), false, 10);
                        // A zero TaxTotal still gets an explicit zero "Tax" row under the
                        // subtotal.
                        if (sale.TaxTotal == 0)
                            TotalRow(totals, "Tax", Money(0), false, 10);
                    }

                    if (sale.DiscountTotal > 0)
                        TotalRow(totals, "Discounts", Money(sale.DiscountTotal), false, 10);

                    totals.Item().PaddingVertical(2).LineHorizontal(1);
                    // TOTAL passes true and size 13, unlike the size-10 rows around it.
                    TotalRow(totals, "TOTAL", Money(sale.Total), true, 13);

                    totals.Item().PaddingTop(4);
                    foreach (var payment in sale.Payments)
                    {
                        var label = "Paid: " + PaymentMethods.DisplayName(payment.Method)
                                  + (string.IsNullOrEmpty(payment.Reference) ? "" : $" ({payment.Reference})");
                        TotalRow(totals, label, Money(payment.Amount), false, 10);
                    }
                    // A positive balance gets the "BALANCE DUE" label and a true flag. Zero or
                    // negative balances, such as an overpayment, use the plain "Balance" label.
                    TotalRow(totals, sale.Balance > 0 ? "BALANCE DUE" : "Balance", Money(sale.Balance),
                             sale.Balance > 0, 10);
                });

                if (!string.IsNullOrEmpty(sale.Note))
                    column.Item().Text(sale.Note).Italic();

                // The fiscal block takes the same right alignment and 240-point width as the
                // totals, so the two line up.
                column.Item().AlignRight().Width(240).Column(fiscal =>
                    FiscalBlock.Add(fiscal, sale,
                        qrSizeMm: 32f, fontSize: 8.5f));

                // Repeats the balance test from the totals. Each message gets the tax-inclusive
                // prefix only when tax is shown.
                column.Item().PaddingTop(10)
                    .Text(sale.Balance > 0
                        ? (BusinessRules.ShowsTax ? "Prices include tax. " : "")
                          + "Please pay the balance due."
                        : (BusinessRules.ShowsTax ? "Prices include tax. " : "")
                          + "Paid in full: thank you for your business.")
                    .FontSize(8.5f).FontColor(Colors.Grey.Darken1);
            });

            page.Footer().Element(PageNumbers);
        }));
    }

}
