/*
 * Builds an A4 PDF sales report for a date range. The header shows the business block, the title,
 * the range and the time of printing, and the footer shows page numbers. The content stacks a
 * summary block, a money-received-by-method block, a top products table and a table of customers
 * who owe money. Every figure arrives precomputed in the DTOs; this code only formats them and
 * lays them out, printing rows in the order the lists supply them.
 */
using System.Globalization;
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

public static class SalesReportDocument
{
    /// <summary>
    /// fromDate and toDate only appear in the header and are never used to filter anything here. An
    /// empty list still produces its table, with just the header row.
    /// </summary>
    public static IDocument Create(
        BusinessProfile business,
        DateTime fromDate, DateTime toDate,
        SalesSummaryDto summary,
        IReadOnlyList<TopProductDto> topProducts,
        IReadOnlyList<CustomerBalanceDto> balances)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Unlike the receipt, the page size here is fixed, so long tables flow onto
                // further pages.
                page.Size(PageSizes.A4);
                page.Margin(18, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // The page header is repeated on every page of the report.
                page.Header().PaddingBottom(10).Column(column =>
                {
                    column.Item().Element(c => DocumentStyles.BusinessHeader(c, business));
                    column.Item().Text("Sales report").FontSize(13).SemiBold().FontColor(Colors.Blue.Darken2);
                    // The printed time is taken from DateTime.Now when the content is composed,
                    // not from the report's date range.
                    column.Item()
                        .Text($"{fromDate.ToString("d", CultureInfo.CurrentCulture)} to {toDate.ToString("d", CultureInfo.CurrentCulture)}   (printed {DateTime.Now.ToString("g", CultureInfo.CurrentCulture)})")
                        .FontSize(9).FontColor(Colors.Grey.Darken1);
                });

                page.Content().Column(column =>
                {
                    column.Spacing(14);

                    // Totals and payments are narrow blocks, one below the other.
                    column.Item().Width(300).Column(totals =>
                    {
                        totals.Spacing(2);
                        totals.Item().Text("Summary").FontSize(11).SemiBold();
                        DocumentStyles.TotalRow(totals, "Number of sales", summary.SaleCount.ToString(CultureInfo.CurrentCulture));
                        DocumentStyles.TotalRow(totals, "Sales before discounts", DocumentStyles.Money(summary.Subtotal));
                        DocumentStyles.TotalRow(totals, "Discounts", DocumentStyles.Money(summary.DiscountTotal));
                        // The total already includes tax, so the tax row below shows the portion
                        // it contains rather than an amount to add.
                        DocumentStyles.TotalRow(totals, "Sales total (incl. tax)", DocumentStyles.Money(summary.Total), bold: true);
                        DocumentStyles.TotalRow(totals, "Tax included", DocumentStyles.Money(summary.TaxTotal));
                        DocumentStyles.TotalRow(totals, "Paid at time of sale", DocumentStyles.Money(summary.PaidAtSale));
                        DocumentStyles.TotalRow(totals, "Still owed on these sales", DocumentStyles.Money(summary.OutstandingFromTheseSales));
                    });

                    column.Item().Width(300).Column(payments =>
                    {
                        payments.Spacing(2);
                        payments.Item().Text("Money received by method").FontSize(11).SemiBold();
                        // There is one row per method entry. The total row takes
                        // summary.TotalPaymentsReceived directly instead of summing these rows.
                        foreach (var method in summary.PaymentsReceived)
                            DocumentStyles.TotalRow(payments, method.DisplayName, DocumentStyles.Money(method.Amount));
                        DocumentStyles.TotalRow(payments, "Total received", DocumentStyles.Money(summary.TotalPaymentsReceived), bold: true);
                        // Because older credit sales are included, money received can differ from
                        // the "Paid at time of sale" figure above.
                        payments.Item().Text("Includes payments received on older credit sales.")
                            .FontSize(8).FontColor(Colors.Grey.Darken1);
                    });

                    // ---- Top products ----
                    column.Item().Text("Top products").FontSize(11).SemiBold();
                    column.Item().Table(table =>
                    {
                        // The two fixed columns take 60 and 90 points. The remaining width is
                        // split 2:4 between SKU and Product.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(2);
                            cols.RelativeColumn(4);
                            cols.ConstantColumn(60);
                            cols.ConstantColumn(90);
                        });
                        // The header row repeats at the top of each page when the table breaks
                        // across pages.
                        table.Header(h =>
                        {
                            h.Cell().Element(DocumentStyles.HeaderCell).Text("SKU");
                            h.Cell().Element(DocumentStyles.HeaderCell).Text("Product");
                            h.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Qty");
                            h.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Sales");
                        });
                        foreach (var product in topProducts)
                        {
                            table.Cell().Element(DocumentStyles.BodyCell).Text(product.Sku);
                            table.Cell().Element(DocumentStyles.BodyCell).Text(product.Name);
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Quantity(product.Quantity));
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(product.Total));
                        }
                    });

                    // ---- Outstanding balances ----
                    column.Item().Text("Customers who owe money (all periods)").FontSize(11).SemiBold();
                    column.Item().Table(table =>
                    {
                        // Customer and Phone share the leftover width 4:2, while both money and
                        // date columns are fixed at 90 points.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(4);
                            cols.RelativeColumn(2);
                            cols.ConstantColumn(90);
                            cols.ConstantColumn(90);
                        });
                        table.Header(h =>
                        {
                            h.Cell().Element(DocumentStyles.HeaderCell).Text("Customer");
                            h.Cell().Element(DocumentStyles.HeaderCell).Text("Phone");
                            h.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Owes");
                            h.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Oldest unpaid");
                        });
                        foreach (var balance in balances)
                        {
                            table.Cell().Element(DocumentStyles.BodyCell).Text(balance.Name);
                            // A null phone prints as an empty cell.
                            table.Cell().Element(DocumentStyles.BodyCell).Text(balance.Phone ?? "");
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(balance.Balance));
                            // OldestUnpaidSaleLocal is printed exactly as supplied, with no
                            // formatting applied here.
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(balance.OldestUnpaidSaleLocal);
                        }
                    });
                });

                page.Footer().Element(DocumentStyles.PageNumbers);
            });
        });
    }
}
