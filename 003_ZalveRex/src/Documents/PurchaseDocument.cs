/*
 * Builds an A4 PDF for a purchase from a supplier with QuestPDF. The header pairs the business
 * block with the purchase number, date and optional supplier reference. The body has a supplier
 * line, a seven-column table of purchase lines, a right-aligned totals block, an optional payments
 * list and note, and a fixed disclaimer. Page numbers go in the footer. Styling and number
 * formatting come from the DocumentStyles helpers. Create only describes the layout: the lambdas
 * run when the caller generates the document.
 */
using System.Globalization;
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>A4 purchase document, bigger than the receipt.</summary>
public static class PurchaseDocument
{
    public static IDocument Create(BusinessProfile business, PurchaseDto purchase)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(15, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(9.5f));

                page.Header().PaddingBottom(12).Row(row =>
                {
                    row.RelativeItem().Element(c => DocumentStyles.BusinessHeader(c, business));
                    row.RelativeItem().AlignRight().Column(column =>
                    {
                        column.Item().AlignRight().Text("PURCHASE").FontSize(20).Bold().FontColor(Colors.Blue.Darken2);
                        column.Item().AlignRight().Text($"No. {purchase.Number}");
                        // The stored date is shifted to the machine's local time zone, then
                        // printed with the current culture's short date pattern, so the same
                        // purchase can print differently on machines with other regional settings.
                        column.Item().AlignRight().Text("Date: " + purchase.PurchaseDate.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));
                        // The reference row appears only for a non-null, non-empty value; a
                        // whitespace-only reference still prints.
                        if (!string.IsNullOrEmpty(purchase.Reference))
                        {
                            column.Item().AlignRight().Text("Supplier ref: " + purchase.Reference);
                        }
                    });
                });

                page.Content().Column(column =>
                {
                    column.Spacing(10);

                    column.Item().Text(text =>
                    {
                        text.Span("Supplier: ").SemiBold();
                        text.Span(purchase.SupplierName);
                    });

                    column.Item().Table(table =>
                    {
                        // The description column takes whatever width the six fixed columns leave.
                        // Definitions must stay in the same order as the cells added in the header
                        // and each row, because cells fill columns left to right.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(40);
                            columns.RelativeColumn(4);
                            columns.ConstantColumn(40);
                            columns.ConstantColumn(65);
                            columns.ConstantColumn(65);
                            columns.ConstantColumn(72);
                            columns.ConstantColumn(72);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(DocumentStyles.HeaderCell).Text("Item no");
                            header.Cell().Element(DocumentStyles.HeaderCell).Text("Description");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Qty");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Order price");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Selling price");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Total order");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Total selling");
                        });

                        // Each line adds exactly seven cells, one per column; adding or dropping a
                        // cell here would shift every later cell into the wrong column.
                        foreach (var line in purchase.Lines)
                        {
                            // The product number is optional: null gives an empty cell, and
                            // invariant culture keeps its formatting independent of the user's
                            // locale.
                            table.Cell().Element(DocumentStyles.BodyCell).Text(line.ProductNumber?.ToString(CultureInfo.InvariantCulture) ?? "");
                            table.Cell().Element(DocumentStyles.BodyCell).Text(line.ProductName);
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Quantity(line.Quantity));
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(line.UnitCost));
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(line.SellingPrice));
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(line.LineTotal));
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(line.SellingTotal));
                        }
                    });

                    column.Item().AlignRight().Width(240).Column(totals =>
                    {
                        totals.Spacing(2);
                        // The count is the number of lines, not the summed quantities: three lines
                        // of five units each show "Items (3)". The value column is left blank.
                        DocumentStyles.TotalRow(totals, $"Items ({purchase.Lines.Count})", "", false, 10);
                        DocumentStyles.TotalRow(totals, "Total order", DocumentStyles.Money(purchase.Total), true, 12);
                        DocumentStyles.TotalRow(totals, "Selling value", DocumentStyles.Money(purchase.SellingTotal), false, 10);
                        // Profit is derived here rather than stored: a selling value of 150
                        // against an order total of 100 prints 50. A selling value below cost
                        // gives a negative figure.
                        DocumentStyles.TotalRow(totals, "Estimated profit", DocumentStyles.Money(purchase.SellingTotal - purchase.Total), false, 10);

                        totals.Item().PaddingVertical(2).LineHorizontal(1);
                        DocumentStyles.TotalRow(totals, "Paid", DocumentStyles.Money(purchase.Paid), false, 10);
                        DocumentStyles.TotalRow(totals, "Balance owed", DocumentStyles.Money(purchase.Balance), true, 10);
                    });

                    // The Payments heading is written only when at least one payment exists, so a
                    // purchase without payments shows no empty section.
                    if (purchase.Payments.Count > 0)
                    {
                        column.Item().Column(payments =>
                        {
                            payments.Item().Text("Payments").SemiBold();
                            foreach (var payment in purchase.Payments)
                            {
                                payments.Item().Text(payment.DisplayText);
                            }
                        });
                    }

                    if (!string.IsNullOrEmpty(purchase.Note))
                    {
                        column.Item().Text(purchase.Note).Italic();
                    }

                    // This disclaimer is printed on every purchase because the selling columns
                    // reflect current product prices, not the prices at purchase time.
                    column.Item().PaddingTop(6).Text("Selling prices are the current product prices. Profit is an estimate.")
                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                });

                page.Footer().Element(DocumentStyles.PageNumbers);
            });
        });
    }
}
