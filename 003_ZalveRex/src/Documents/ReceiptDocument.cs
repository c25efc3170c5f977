/*
 * Builds the customer receipt as a PDF on a thermal roll. ReceiptDocument.Create lays out one
 * continuous page as a single column of rows, in this order: header, item lines, totals, payments,
 * fiscal block and closing text. ReceiptPaper turns printer settings into the page width, margins,
 * font size, logo height and a blank tear-off gap. When Create gets a null paper argument, each
 * ReceiptPaper helper falls back to PrinterSettings.Load on its own.
 */
using System.Globalization;
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>
/// Customer receipt for the thermal printer; the page height grows with the content.
/// </summary>
public static class ReceiptDocument
{
    /// <summary>
    /// The change amount is passed in separately rather than read from the sale. When paper is
    /// null, every helper below loads the saved printer settings itself.
    /// </summary>
    public static IDocument Create(BusinessProfile business, SaleDto sale,
        decimal change, PrinterSettings? paper = null, bool isCopy = false)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Setup gives the page a continuous size, so its height follows however many rows
                // the column below adds.
                ReceiptPaper.Setup(page, paper);
                page.Content().Column(column =>
                {
                    column.Spacing(2);

                    // Optional logo, shorter on small rolls.
                    if (business.Logo is { Length: > 0 } logo)
                    {
                        // The height is fixed in millimetres by LogoHeightMm, and FitArea scales
                        // the image to fit inside that box while keeping its aspect ratio.
                        column.Item().AlignCenter().Height(ReceiptPaper.LogoHeightMm(paper), Unit.Millimetre)
                            .Image(logo).FitArea();
                    }

                    column.Item().AlignCenter().Text(business.Name).Bold().FontSize(12);
                    if (!string.IsNullOrEmpty(business.ShopName))
                        column.Item().AlignCenter().Text(business.ShopName);
                    column.Item().AlignCenter().Text($"Receipt #{sale.Number}");
                    if (isCopy)
                        column.Item().AlignCenter().Text("COPY").Bold();
                    column.Item().AlignCenter()
                        .Text(sale.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                    if (!string.IsNullOrEmpty(sale.ServedBy))
                        column.Item().AlignCenter().Text("Served by: " + sale.ServedBy);
                    if (!string.IsNullOrEmpty(sale.CustomerName))
                        column.Item().AlignCenter().Text("Customer: " + sale.CustomerName);

                    column.Item().PaddingVertical(3).LineHorizontal(0.5f);

                    foreach (var line in sale.Lines)
                    {
                        column.Item().Text(line.NameWithChoices).SemiBold();
                        // Line shown before its discount; the discount gets its own row below.
                        var gross = line.LineTotal + line.Discount;
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Text($"{DocumentStyles.Quantity(line.Quantity)} x {DocumentStyles.Money(line.UnitPrice)}");
                            row.AutoItem().Text(DocumentStyles.Money(gross));
                        });
                        // A line with a zero or negative discount gets no discount row.
                        if (line.Discount > 0)
                            column.Item().Row(row =>
                            {
                                row.RelativeItem().Text("  Discount");
                                row.AutoItem().Text("-" + DocumentStyles.Money(line.Discount));
                            });
                    }

                    column.Item().PaddingVertical(3).LineHorizontal(0.5f);

                    if (BusinessRules.ShowsTax)
                    {
                        // The subtotal is derived from the tax-inclusive total. For example, a
                        // Total of 115 with a TaxTotal of 15 prints a subtotal of 100.
                        DocumentStyles.TotalRow(column, "Subtotal (excl. tax)",
                            DocumentStyles.Money(sale.Total - sale.TaxTotal), size: 8.5f);
                        DocumentStyles.TotalRow(column, "Tax", DocumentStyles.Money(sale.TaxTotal), size: 8.5f);
                    }
                    if (sale.DiscountTotal > 0)
                        DocumentStyles.TotalRow(column, "Discounts given", DocumentStyles.Money(sale.DiscountTotal), size: 8.5f);
                    DocumentStyles.TotalRow(column, "TOTAL", DocumentStyles.Money(sale.Total), bold: true, size: 11f);

                    column.Item().PaddingVertical(3).LineHorizontal(0.5f);
                    // Each payment prints as one row, labelled with its display name plus the
                    // reference in parentheses when a reference is present.
                    foreach (var payment in sale.Payments)
                        DocumentStyles.TotalRow(column,
                            PaymentMethods.DisplayName(payment.Method)
                                + (string.IsNullOrEmpty(payment.Reference) ? "" : $" ({payment.Reference})"),
                            DocumentStyles.Money(payment.Amount), size: 8.5f);
                    // Change and an owed balance each print only when they are positive.
                    if (change > 0)
                        DocumentStyles.TotalRow(column, "Change", DocumentStyles.Money(change), bold: true, size: 8.5f);
                    if (sale.Balance > 0)
                        DocumentStyles.TotalRow(column, "On account (owed)", DocumentStyles.Money(sale.Balance),
                            bold: true, size: 8.5f);

                    FiscalBlock.Add(column, sale, 30f, 7f);

                    if (BusinessRules.ShowsTax)
                        column.Item().PaddingTop(6).AlignCenter().Text("Prices include tax.").FontSize(7.5f);
                    column.Item().AlignCenter().Text("Thank you for your business!").FontSize(8.5f);
                    column.Item().PaddingTop(4).AlignCenter()
                        .Text("Generated by ZalveRex, +000 555 010 010")
                        .FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                    // TearOff is added last, so the blank gap comes after all the printed content.
                    ReceiptPaper.TearOff(column, paper);
                });
            });
        });
    }
}

/// <summary>
/// Shared page setup for thermal receipts.
/// </summary>
public static class ReceiptPaper
{
    /// <summary>Page width for an 80mm thermal roll, in mm.</summary>
    public const int Normal = 80;
    /// <summary>Page width for a 58mm thermal roll, in mm.</summary>
    public const int Small = 58;

    /// <summary>True for 58mm (or narrower) rolls.</summary>
    public static bool IsSmall(PrinterSettings settings) => settings.PaperWidthMm <= Small;

    /// <summary>
    /// Only two widths exist: any roll of 58 mm or less gets a 48 mm page at 8 pt, and every other
    /// roll gets a 72 mm page at 8.5 pt. For example, a 76 mm setting is laid out like an 80 mm
    /// roll.
    /// </summary>
    public static void Setup(PageDescriptor page, PrinterSettings? settings = null)
    {
        var resolved = settings ?? PrinterSettings.Load();
        var small = IsSmall(resolved);
        page.ContinuousSize(small ? 48 : 72, Unit.Millimetre);
        page.MarginHorizontal(1.5f, Unit.Millimetre);
        page.MarginVertical(2, Unit.Millimetre);
        page.DefaultTextStyle(x => x.FontSize(small ? 8f : 8.5f));
    }

    /// <summary>Logo height in mm: small on slips so text stays readable.</summary>
    public static float LogoHeightMm(PrinterSettings? settings = null)
        => IsSmall(settings ?? PrinterSettings.Load()) ? 13 : 18;

    /// <summary>
    /// Blank space left below the content so the ticket can be torn off the roll.
    /// </summary>
    public static void TearOff(ColumnDescriptor column, PrinterSettings? settings = null)
    {
        // The setting is clamped to 0–50 mm. For example, 80 becomes 50, and a negative value
        // becomes 0, which adds no item at all. When a gap is added, a tiny dot is printed below
        // it.
        var mm = Math.Clamp((settings ?? PrinterSettings.Load()).TearOffMm, 0, 50);
        if (mm > 0)
            column.Item().PaddingTop(mm, Unit.Millimetre).AlignCenter().Text(".").FontSize(5);
    }
}
