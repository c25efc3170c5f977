/*
 * Builds the printable credit note for a return as a QuestPDF document on receipt paper, in one
 * centred column: business header, credit note number and the sale it reverses, who did and
 * approved it and why, the returned lines, the totals, how each amount went back to the customer,
 * the ZRA fiscal block and a signature line. The optional printer settings set up the page, size
 * the logo and decide the tear-off at the end. A reprint passes isCopy to add a COPY marker under
 * the number.
 */
using System.Linq;
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>The other side of a receipt: what came back, what it put right,
/// who did it and why.</summary>
public static class CreditNoteDocument
{
    public static IDocument Create(BusinessProfile business, ReturnDto credit,
        PrinterSettings? paper = null, bool isCopy = false)
        => Document.Create(container => container.Page(page =>
        {
            ReceiptPaper.Setup(page, paper);

            page.Content().Column(column =>
            {
                column.Spacing(2);

                // The pattern skips both a null and an empty logo, so a business without one gets
                // no blank gap.
                if (business.Logo is { Length: > 0 } logo)
                    column.Item().AlignCenter().Height(ReceiptPaper.LogoHeightMm(paper), Unit.Millimetre)
                        .Image(logo).FitArea();

                column.Item().AlignCenter().Text(business.Name).Bold().FontSize(12);
                if (!string.IsNullOrEmpty(business.ShopName))
                    column.Item().AlignCenter().Text(business.ShopName);

                column.Item().AlignCenter().Text($"CREDIT NOTE #{credit.Number}").Bold().FontSize(11);
                if (isCopy) column.Item().AlignCenter().Text("COPY").Bold();
                column.Item().AlignCenter().Text(credit.CreatedAt.ToLocalTime().ToString("g"));

                column.Item().AlignCenter().Text(
                    $"Return from receipt #{credit.SaleNumber} of {credit.SaleDate.ToLocalTime():d}");
                if (!string.IsNullOrEmpty(credit.CustomerName))
                    column.Item().AlignCenter().Text("Customer: " + credit.CustomerName);

                if (!string.IsNullOrEmpty(credit.DoneBy))
                    column.Item().AlignCenter().Text("Done by: " + credit.DoneBy);
                if (!string.IsNullOrEmpty(credit.ApprovedBy))
                    column.Item().AlignCenter().Text("Approved by: " + credit.ApprovedBy);

                column.Item().AlignCenter().Text("Reason: " + credit.ReasonName);
                if (!string.IsNullOrEmpty(credit.Note))
                    column.Item().AlignCenter().Text(credit.Note).Italic();

                column.Item().PaddingVertical(3).LineHorizontal(0.5f);
                foreach (var line in credit.Lines)
                {
                    column.Item().Text(line.ProductName).SemiBold();
                    column.Item().Row(row =>
                    {
                        // Lines whose stock was not put back are flagged, so the note shows which
                        // goods went back on the shelf.
                        row.RelativeItem().Text(DocumentStyles.Quantity(line.Quantity) + " x " +
                            DocumentStyles.Money(line.UnitPrice) + (line.Restock ? "" : "  (not restocked)"));
                        row.AutoItem().Text(DocumentStyles.Money(line.LineTotal));
                    });
                }
                column.Item().PaddingVertical(3).LineHorizontal(0.5f);

                // Tax is broken out only where the business shows tax;
                // otherwise just the total credited is stated.
                if (BusinessRules.ShowsTax)
                {
                    // Total includes tax, so the subtotal is derived by subtraction: a Total of
                    // 116 with TaxTotal 16 prints 100 here.
                    DocumentStyles.TotalRow(column, "Subtotal (excl. tax)",
                        DocumentStyles.Money(credit.Total - credit.TaxTotal), false, 8.5f);
                    DocumentStyles.TotalRow(column, "Tax", DocumentStyles.Money(credit.TaxTotal), false, 8.5f);
                }
                DocumentStyles.TotalRow(column, "TOTAL CREDITED", DocumentStyles.Money(credit.Total), true, 11f);

                column.Item().PaddingVertical(3).LineHorizontal(0.5f);
                foreach (var r in credit.Refunds)
                {
                    // Method "Account" is tested first, so an account refund always reads as taken
                    // off the debt, even with reference "Exchange". Otherwise, if the method's
                    // display name were "Cash" and the reference "R12", the label would be
                    // "Refunded by cash (R12)".
                    string label = r.Method == "Account"
                        ? "Taken off what is owed"
                        : r.Reference == "Exchange"
                            ? "Exchanged for other goods"
                            : "Refunded by " + Services.PaymentMethods.DisplayName(r.Method).ToLowerInvariant()
                            + (string.IsNullOrEmpty(r.Reference) ? "" : " (" + r.Reference + ")");
                    DocumentStyles.TotalRow(column, label, DocumentStyles.Money(r.Amount), false, 8.5f);
                }

                // The credit-note overload is used, so the fiscal labels and the not-yet-confirmed
                // hint point to the credit note, not the sale.
                FiscalBlock.Add(column, credit, qrSizeMm: 30, fontSize: 7);

                // A credit note is signed by the customer.
                column.Item().PaddingTop(10).Text("Customer signature: ____________________").FontSize(8);
                column.Item().AlignCenter().PaddingTop(4).Text(DocumentStyles.GeneratedBy)
                    .FontSize(6.5f).FontColor(Colors.Grey.Darken1);

                // Added last, so the tear-off follows all the content.
                ReceiptPaper.TearOff(column, paper);
            });
        }));
}
