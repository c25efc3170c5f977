using ZalveRex.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Documents;

/// <summary>
/// Printable table cards (A6, four to an A4 sheet), one per card, with the scan-to-order QR
/// code. Staff cut the sheet along the card borders and set the cards on each table.
/// </summary>
public static class QrCardsDocument
{
    /// <summary>A6 card height: half an A4 sheet.</summary>
    private const float CardHeightMm = 147;

    private const string Navy = "#0F1B2D";
    private const string Orange = "#F26B1D";

    /// <summary>
    /// Cards flow left to right, two per row; a row that does not fit on the sheet moves to the
    /// next page. An empty list yields a page with no cards.
    /// </summary>
    public static IDocument Create(string businessName, IReadOnlyList<QrCard> cards) =>
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontColor(Navy));

                // Two columns of fixed-height cells: each cell is one card and
                // its border is the cut line.
                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Two equal columns split the 210 mm A4 width into 105 mm cells, the A6
                        // card width.
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    foreach (var card in cards)
                    {
                        // ScaleToFit: content that is too tall shrinks instead of
                        // being cut off at the bottom of the cell.
                        table.Cell().Height(CardHeightMm, Unit.Millimetre).Border(0.3f)
                            .BorderColor(Colors.Grey.Lighten2)
                            .Padding(7, Unit.Millimetre)
                            .ScaleToFit()
                            .Element(cell => Card(cell, businessName, card));
                    }
                });
            });
        });

    private static void Card(IContainer container, string businessName, QrCard card)
    {
        container.Column(column =>
        {
            // ClampLines keeps a long business name from pushing the QR code and instructions down
            // the card.
            column.Item().AlignCenter().Text(businessName).FontSize(13).SemiBold().ClampLines();

            column.Item().PaddingTop(3, Unit.Millimetre).AlignCenter()
                .Background(Orange)
                .PaddingVertical(1.5f, Unit.Millimetre).PaddingHorizontal(6, Unit.Millimetre)
                .Text(card.Label)
                .FontSize(24).Bold().FontColor(Colors.White)
                .ClampLines();

            // Cards without an area skip the line instead of leaving an empty gap.
            if (!string.IsNullOrEmpty(card.Area))
            {
                column.Item().PaddingTop(1, Unit.Millimetre).AlignCenter()
                    .Text(card.Area)
                    .FontSize(10)
                    .FontColor(Colors.Grey.Darken1);
            }

            // A fixed 58 mm square keeps the code the same printed size on every card, whatever
            // the length of the URL.
            column.Item().PaddingTop(4, Unit.Millimetre).AlignCenter()
                .Width(58, Unit.Millimetre).Height(58, Unit.Millimetre)
                .Svg(BarcodeRenderer.QrToSvg(card.Url));

            column.Item().PaddingTop(4, Unit.Millimetre).AlignCenter()
                .Text("Scan to order from your phone")
                .FontSize(15).Bold();

            column.Item().PaddingTop(1, Unit.Millimetre).AlignCenter()
                .Text("Open your camera, point it at the code, tap the link.")
                .FontSize(9)
                .FontColor(Colors.Grey.Darken2);

            column.Item().AlignCenter()
                .Text("You pay when your order comes, as usual.")
                .FontSize(9)
                .FontColor(Colors.Grey.Darken2);

            // Only the https scheme is stripped, giving a shorter human-readable fallback for
            // customers who cannot scan; other schemes print unchanged.
            column.Item().PaddingTop(3, Unit.Millimetre).AlignCenter()
                .Text(card.Url.Replace("https://", ""))
                .FontSize(7)
                .FontColor(Colors.Grey.Medium);
        });
    }
}
