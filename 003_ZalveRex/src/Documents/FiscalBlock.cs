using System.Globalization;
using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>
/// The ZRA Smart Invoice block at the foot of a receipt or credit note: the
/// signed fiscal details and QR code, or a note that the document is not yet
/// confirmed.
/// </summary>
public static class FiscalBlock
{
    public static void Add(ColumnDescriptor column, SaleDto sale,
        float qrSizeMm, float fontSize)
    {
        Add(column, sale.Fiscal, "ZRA invoice no.", "TEST - NOT A ZRA INVOICE",
            "Not yet confirmed by ZRA. Ask for the ZRA receipt: Reprint, receipt number "
            + sale.Number.ToString(CultureInfo.InvariantCulture) + ".",
            qrSizeMm, fontSize);
    }

    /// <summary>A credit note carries its own signed confirmation, kept apart
    /// from the sale's.</summary>
    public static void Add(ColumnDescriptor column, ReturnDto credit,
        float qrSizeMm, float fontSize)
    {
        Add(column, credit.Fiscal, "ZRA credit note no.", "TEST - NOT A ZRA CREDIT NOTE",
            "Not yet confirmed by ZRA. Reprint it later: Reprint, receipt number "
            + credit.SaleNumber.ToString(CultureInfo.InvariantCulture) + ", then the credit note.",
            qrSizeMm, fontSize);
    }

    private static void Add(ColumnDescriptor column, SaleFiscalDto f,
        string numberLabel, string testText, string notYetText,
        float qrSizeMm, float fontSize)
    {
        // A document with no fiscal record prints no divider and no block.
        if (f is null) return;
        column.Item().PaddingTop(4).LineHorizontal(0.5f);

        // The test marker prints whether or not the document is signed.
        if (f.IsTest)
            column.Item().AlignCenter()
                .Text(testText).Bold().FontSize(fontSize + 1);

        // Any status other than Failed counts as pending and shows the reprint hint for that
        // document type.
        if (!f.IsSigned)
        {
            // A failed verdict points the manager to the settings.
            column.Item().AlignCenter()
                .Text(f.Status == "Failed"
                    ? "Not confirmed by ZRA. The manager must check Settings → ZRA Smart Invoice."
                    : notYetText)
                .FontSize(fontSize).Italic();
            // Unsigned documents stop here, with no details and no QR code.
            return;
        }

        column.Item().AlignCenter().Text("ZRA Smart Invoice").SemiBold().FontSize(fontSize + 0.5f);
        Row(column, "TPIN", f.Tpin, fontSize);
        Row(column, numberLabel, f.ReceiptNumber, fontSize);
        Row(column, "SDC ID", f.SdcId, fontSize);
        Row(column, "MRC no.", f.MrcNo, fontSize);
        Row(column, "Internal data", f.InternalData, fontSize);
        Row(column, "Signature", f.Signature, fontSize);
        // The signing time is printed only when it is present.
        if (f.SignedAt is { } signedAt)
            Row(column, "Signed", signedAt.ToLocalTime().ToString("g"), fontSize);

        if (!string.IsNullOrEmpty(f.QrCode))
        {
            // As a vector SVG element (same technique as the barcodes)
            // the QR prints as crisp squares, not a blurry bitmap.
            column.Item().PaddingTop(3).AlignCenter()
                .Width(qrSizeMm, Unit.Millimetre).Height(qrSizeMm, Unit.Millimetre)
                .Svg(BarcodeRenderer.QrToSvg(f.QrCode));
        }
    }

    private static void Row(ColumnDescriptor column, string label, string value, float fontSize)
    {
        // Empty fields are left out rather than printed as blank labelled rows.
        if (string.IsNullOrEmpty(value)) return;
        column.Item().Row(row =>
        {
            // A fixed 70-point label column keeps all values lined up on the same left edge.
            row.ConstantItem(70).Text(label).FontSize(fontSize).FontColor(Colors.Grey.Darken2);
            row.RelativeItem().Text(value).FontSize(fontSize);
        });
    }
}
