/*
 * Builds a printable sheet of identical price labels, one 50 by 30 millimetre page per copy, each
 * showing the name, an SVG barcode, the digits and the price.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

[Obsolete("Use LabelSheetDocument.")]
public static class BarcodeLabelDocument
{
    public static IDocument Create(string productName, decimal price, string ean13, int copies)
    {
        return Document.Create(container =>
        {
            // If copies is zero or negative, no pages are added.
            for (int i = 0; i < copies; i++)
            {
                container.Page(page =>
                {
                    page.Size(50, 30, Unit.Millimetre);
                    page.Margin(2, Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontSize(7));
                    page.Content().Column(column =>
                    {
                        // A long name is cut to one line ending in an ellipsis, so the barcode
                        // keeps its space.
                        column.Item().Text(productName).SemiBold().ClampLines(1, "…");
                        column.Item().Height(14, Unit.Millimetre).Svg(BarcodeRenderer.ToSvg(ean13, 50));
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Text(ean13).FontSize(7).LetterSpacing(0.1f);
                            // N2 gives two decimals, so 1234.5 prints as K 1,234.50 in an English
                            // culture.
                            row.AutoItem().Text($"K {price:N2}").FontSize(9).Bold();
                        });
                    });
                });
            }
        });
    }
}
