/*
 * Builds a one-page-template A4 quotation PDF with QuestPDF. The header pairs the business block
 * with the title, number and dates. The body holds an optional customer block, a line-item table,
 * right-aligned totals, an optional note and a closing disclaimer, and the footer holds page
 * numbers. Shared formatting comes from DocumentStyles helpers. BusinessRules.ShowsTax decides
 * whether the subtotal and tax rows and the tax wording appear.
 */
using System.Globalization;
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>A4 printable quotation. Displays an existing number; never reserves one.</summary>
public static class QuotationDocument
{
    /// <summary>
    /// When reference is non-null it replaces the "No. {Number}" line verbatim, so an empty string
    /// prints an empty line rather than falling back to the number.
    /// </summary>
    public static IDocument Create(
        BusinessProfile business,
        QuotationDto quotation,
        string? reference = null)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(18, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // QuestPDF repeats page headers on every page, so a long line list carries the
                // business block and the quotation number on each sheet.
                page.Header().PaddingBottom(12).Row(row =>
                {
                    row.RelativeItem().Element(c => DocumentStyles.BusinessHeader(c, business));
                    row.RelativeItem().AlignRight().Column(column =>
                    {
                        column.Item().AlignRight().Text("QUOTATION").FontSize(20).Bold().FontColor(Colors.Blue.Darken2);
                        column.Item().AlignRight().Text(reference ?? $"No. {quotation.Number}");
                        // ToLocalTime uses the rendering machine's time zone and ":d" uses the
                        // current culture's short date, so the printed dates depend on where the
                        // PDF is generated.
                        column.Item().AlignRight().Text($"Date: {quotation.CreatedAt.ToLocalTime():d}");
                        column.Item().AlignRight().Text($"Valid until: {quotation.ValidUntil.ToLocalTime():d}");
                    });
                });

                page.Content().Column(column =>
                {
                    column.Spacing(10);

                    // The whole customer block, address and phone included, is skipped when the
                    // name is empty.
                    if (!string.IsNullOrEmpty(quotation.CustomerName))
                    {
                        column.Item().Column(customer =>
                        {
                            customer.Item().Text("Prepared for:").SemiBold();
                            customer.Item().Text(quotation.CustomerName);
                            if (!string.IsNullOrEmpty(quotation.CustomerAddress))
                                customer.Item().Text(quotation.CustomerAddress);
                            if (!string.IsNullOrEmpty(quotation.CustomerPhone))
                                customer.Item().Text($"Tel: {quotation.CustomerPhone}");
                        });
                    }

                    column.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Six columns have fixed point widths. The space left after them is
                            // split 4:2 between the Item and SKU columns.
                            columns.ConstantColumn(24);
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(2);
                            columns.ConstantColumn(45);
                            columns.ConstantColumn(70);
                            columns.ConstantColumn(65);
                            columns.ConstantColumn(40);
                            columns.ConstantColumn(75);
                        });

                        // A QuestPDF table header repeats at the top of each page the table
                        // continues onto.
                        table.Header(header =>
                        {
                            header.Cell().Element(DocumentStyles.HeaderCell).Text("#");
                            header.Cell().Element(DocumentStyles.HeaderCell).Text("Item");
                            header.Cell().Element(DocumentStyles.HeaderCell).Text("SKU");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Qty");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Unit price");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Discount");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Tax");
                            header.Cell().Element(DocumentStyles.HeaderCell).AlignRight().Text("Amount");
                        });

                        var index = 1;
                        foreach (var line in quotation.Lines)
                        {
                            // Row numbers start at 1 and count lines in list order. Invariant
                            // culture keeps them free of culture-specific formatting.
                            table.Cell().Element(DocumentStyles.BodyCell).Text(index++.ToString(CultureInfo.InvariantCulture));
                            table.Cell().Element(DocumentStyles.BodyCell).Text(line.ProductName);
                            table.Cell().Element(DocumentStyles.BodyCell).Text(line.Sku);
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Quantity(line.Quantity));
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(line.UnitPrice));
                            // A zero or negative discount leaves the cell blank instead of
                            // printing a zero amount.
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(line.Discount > 0 ? DocumentStyles.Money(line.Discount) : "");
                            // With the "0.##" format, 16.00 prints "16%" and 7.5 prints "7.5%".
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text($"{line.TaxRate:0.##}%");
                            table.Cell().Element(DocumentStyles.BodyCell).AlignRight().Text(DocumentStyles.Money(line.LineTotal));
                        }
                    });

                    column.Item().AlignRight().Width(220).Column(totals =>
                    {
                        totals.Spacing(2);

                        if (BusinessRules.ShowsTax)
                        {
                            // The subtotal is derived by treating Total as tax-inclusive. For
                            // example, Total 116 with TaxTotal 16 gives a subtotal of 100.
                            DocumentStyles.TotalRow(totals, "Subtotal (excl. tax)", DocumentStyles.Money(quotation.Total - quotation.TaxTotal), false, 10);
                            DocumentStyles.TotalRow(totals, "Tax", DocumentStyles.Money(quotation.TaxTotal), false, 10);
                        }
                        // The discount row only reports DiscountTotal and is not subtracted again
                        // here. It appears only when the discount is positive.
                        if (quotation.DiscountTotal > 0)
                            DocumentStyles.TotalRow(totals, "Discounts", DocumentStyles.Money(quotation.DiscountTotal), false, 10);

                        totals.Item().PaddingVertical(2).LineHorizontal(1);
                        DocumentStyles.TotalRow(totals, "TOTAL", DocumentStyles.Money(quotation.Total), true, 13);
                    });

                    if (!string.IsNullOrEmpty(quotation.Note))
                    {
                        column.Item().Text(quotation.Note).Italic();
                    }

                    // The disclaimer names tax-inclusive prices only when tax is shown. Both
                    // variants state that the quotation is not an invoice.
                    column.Item().PaddingTop(10).Text(
                        (BusinessRules.ShowsTax
                        ? "Prices include tax and are subject to stock availability. "
                        : "Prices are subject to stock availability. ")
                        + "This quotation is not an invoice.")
                        .FontSize(8.5f)
                        .FontColor(Colors.Grey.Darken1);
                });

                page.Footer().Element(DocumentStyles.PageNumbers);
            });
        });
    }
}
