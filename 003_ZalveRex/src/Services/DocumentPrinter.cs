using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using ZalveRex.Documents;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalveRex.Services;

/// <summary>
/// Prints QuestPDF documents on exact paper sizes. QuestPDF rasterises the
/// document at a thermal printer's native resolution, so a receipt's width is
/// what the paper's width is: 72mm of paper gets exactly 72mm of content, edge
/// to edge, with no margin guessing left to the printer driver.
/// </summary>
public static class DocumentPrinter
{
    /// <summary>Thermal printers are driven at their native 203 dpi.</summary>
    private const int Dpi = 203;

    /// <summary>
    /// Pages narrower than this, in device-independent units, are treated as
    /// roll paper rather than sheets.
    /// </summary>
    private const double RollPaperMaxWidth = 420;

    /// <summary>Prints straight to <paramref name="printerName"/>, no dialog. Returns an error message, or null on success.</summary>
    public static string? PrintTo(IDocument document, string printerName, string jobName)
    {
        // Every failure, including a missing printer, comes back as a message instead of an
        // exception.
        try
        {
            var queue = FindQueue(printerName);
            if (queue is null)
            {
                return $"printer \"{printerName}\" was not found on this computer.";
            }

            var pages = Render(document);
            Send(ForQueue(queue), pages, jobName);
            return null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    /// <summary>Prints through the standard dialog, seeded from the receipt printer when it exists. Returns an error message, or null on success.</summary>
    public static string? PrintWithDialog(IDocument document, string jobName, Window? owner = null)
    {
        try
        {
            var pages = Render(document);

            // A roll page is narrow: seed the dialog from the receipt printer
            // so its default media size is a matching strip.
            var dialog = new PrintDialog();
            // Only the first page decides; a sheet document keeps the system's default printer in
            // the dialog.
            if (pages.Count > 0 && IsRoll(pages[0]))
            {
                var name = PrinterSettings.Load().ReceiptPrinter;
                // A saved receipt printer that no longer exists is ignored, and the dialog falls
                // back to the default printer.
                if (!string.IsNullOrEmpty(name) && FindQueue(name) is { } queue)
                {
                    dialog = ForQueue(queue);
                }
            }

            if (dialog.ShowDialog() != true)
            {
                return null;     // the cashier cancelled
            }

            Send(dialog, pages, jobName);
            return null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// A short receipt-shaped document used to check that a printer actually
    /// prints, whatever the main documents' layout.
    /// </summary>
    public static IDocument TestReceipt(string printerName, PrinterSettings paper) =>
        Document.Create(container => container.Page(page =>
        {
            ReceiptPaper.Setup(page, paper);

            page.Content().Column(column =>
            {
                column.Spacing(3);
                column.Item().AlignCenter().Text("ZalveRex").FontSize(12).Bold();
                column.Item().AlignCenter().Text($"Receipt printer test ({paper.PaperWidthMm} mm paper)");
                column.Item().AlignCenter().Text(DateTime.Now.ToString("d MMM yyyy HH:mm"));
                column.Item().LineHorizontal(0.5f);
                column.Item().Text(printerName);

                column.Item().Row(row =>
                {
                    row.RelativeItem().Text("1 x Test item");
                    row.AutoItem().AlignRight().Text("K 10.00");
                });
                column.Item().Row(row =>
                {
                    row.RelativeItem().Text("TOTAL").Bold();
                    row.AutoItem().AlignRight().Text("K 10.00").Bold();
                });

                // The two markers sit either end of the content width, so a
                // mis-set paper width shows at once, against the right edge.
                column.Item().LineHorizontal(0.5f);
                column.Item().AlignCenter().Text("Left and right edges should both show:");
                column.Item().Row(row =>
                {
                    row.RelativeItem().Text("|<");
                    row.RelativeItem().AlignRight().Text(">|");
                });

                column.Item().PaddingTop(4).AlignCenter().Text("Tear off below this line");
                ReceiptPaper.TearOff(column, paper);
            });
        }));

    /// <summary>
    /// Matches on FullName ignoring case, across local and connected (network) queues.
    /// </summary>
    private static PrintQueue? FindQueue(string printerName)
        => new LocalPrintServer()
            .GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .FirstOrDefault(q => string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase));

    private static PrintDialog ForQueue(PrintQueue queue) =>
        new()
        {
            PrintQueue = queue,
            PrintTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket,
        };

    /// <summary>
    /// Converts pixels to 96-dpi DIPs: 72mm at 203 dpi is about 575 px, which is about 272 DIPs,
    /// under 420, so it counts as roll.
    /// </summary>
    private static bool IsRoll(BitmapSource page) =>
        page.PixelWidth * 96.0 / Dpi < RollPaperMaxWidth;

    /// <summary>Every page of the document as a 203-dpi image.</summary>
    private static List<BitmapSource> Render(IDocument document)
    {
        var settings = new ImageGenerationSettings { RasterDpi = Dpi };
        return document.GenerateImages(settings).Select(ImageTools.ToBitmap).ToList<BitmapSource>();
    }

    /// <summary>
    /// Asks the driver for a page <paramref name="length"/> DIPs long, plus a
    /// small allowance, so a driver told its media really is that tall does
    /// not paginate.
    /// </summary>
    private static void RequestPageLength(PrintDialog dialog, double length)
    {
        try
        {
            var queue = dialog.PrintQueue;
            var ticket = dialog.PrintTicket.Clone();
            var width = ticket.PageMediaSize?.Width ?? dialog.PrintableAreaWidth;
            if (width <= 0)
            {
                return;
            }

            // 15 DIPs is about 4mm of slack, so rounding in the driver does not push a last line
            // onto a second page.
            ticket.PageMediaSize = new PageMediaSize(width, length + 15);
            // The driver can change or reject the requested size; only its validated ticket is
            // applied.
            var merged = queue.MergeAndValidatePrintTicket(
                queue.UserPrintTicket ?? queue.DefaultPrintTicket, ticket);
            dialog.PrintTicket = merged.ValidatedPrintTicket;
        }
        catch (Exception)
        {
            // The driver keeps its own page length; Send then cuts the
            // receipt into strips that fit it.
        }
    }

    private static void Send(PrintDialog dialog, IReadOnlyList<BitmapSource> pages, string jobName)
    {
        // Page length is asked for only for a single roll page; several pages keep the driver's
        // own length.
        if (pages.Count == 1 && IsRoll(pages[0]))
        {
            RequestPageLength(dialog, pages[0].PixelHeight * 96.0 / Dpi);
        }

        var pageWidth = dialog.PrintableAreaWidth;
        var pageHeight = dialog.PrintableAreaHeight;

        // GetCapabilities works in WPF device units with a top-left origin;
        // FixedPage children are placed by exactly those coordinates, so the
        // printable area's origin is folded into every page's left/top.
        double left = 0;
        double top = 0;
        try
        {
            if (dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket).PageImageableArea is { } area)
            {
                left = area.OriginWidth;
                top = area.OriginHeight;
            }
        }
        catch (Exception)
        {
            // fall back to the full page area at its 0,0 origin
        }

        var document = new FixedDocument();
        var pageSize = new Size(pageWidth, pageHeight);

        void AddPage(BitmapSource source, double imageWidth, double imageHeight, double pageWidth, double pageHeight)
        {
            var image = new Image
            {
                Source = source,
                Width = imageWidth,
                Height = imageHeight,
            };

            var page = new FixedPage { Width = pageWidth, Height = pageHeight };
            FixedPage.SetLeft(image, left);
            FixedPage.SetTop(image, top);
            page.Children.Add(image);

            document.Pages.Add(new PageContent { Child = page });
            // The last page added sets the paginator's size, which suits pages of one size.
            pageSize = new Size(pageWidth, pageHeight);
        }

        foreach (var page in pages)
        {
            var basicWidth = page.PixelWidth * 96.0 / Dpi;
            var basicHeight = page.PixelHeight * 96.0 / Dpi;

            // A driver that reports zero width means no scaling; the image prints at its natural
            // size.
            var availableWidth = pageWidth > 0 ? pageWidth - left : basicWidth;
            // Only ever shrinks, never enlarges: with 500 DIPs of room, a 272-DIP receipt keeps
            // scale 1.
            var shrink = Math.Min(1, availableWidth / basicWidth);
            var imageWidth = basicWidth * shrink;
            // The page is widened, never cut, when the image plus the left offset overruns it.
            var pageExtentHorizontal = Math.Max(pageWidth, left + imageWidth);

            // A4/letter fallback: the page cannot be stretched, so shrink it to
            // fit rather than spill off the sheet.
            if (!IsRoll(page))
            {
                if (pageHeight > 0)
                {
                    // Also fit the height; the smaller of the two scales wins, so the aspect ratio
                    // holds.
                    shrink = Math.Min(shrink, (pageHeight - top) / basicHeight);
                }
                AddPage(page, basicWidth * shrink, basicHeight * shrink, pageExtentHorizontal,
                    Math.Max(pageHeight, top + basicHeight * shrink));
            }
            else
            {
                // Defensive fallback for a driver that still paginates: cut
                // the image into printable-height strips and print each on
                // its own page. Rounded down, so no strip overflows the
                // printable height.
                var usable = pageHeight - top;
                // A usable height of 20 DIPs or less is treated as unknown, and the whole image
                // goes on one page. Otherwise DIPs become source pixels at the current scale: 1000
                // DIPs at scale 1 is floor(1000 × 203 / 96) = 2114 px a strip.
                var stripPixels = usable > 20
                    ? Math.Max(1, (int)Math.Floor(usable / shrink * Dpi / 96.0))
                    : page.PixelHeight;

                for (var y = 0; y < page.PixelHeight; y += stripPixels)
                {
                    var height = Math.Min(stripPixels, page.PixelHeight - y);
                    // When the image fits in one strip the original is used and no crop is made.
                    BitmapSource strip = height == page.PixelHeight
                        ? page
                        : new CroppedBitmap(page, new Int32Rect(0, y, page.PixelWidth, height));
                    strip.Freeze();

                    var imageHeight = height * 96.0 / Dpi * shrink;
                    // Each strip's page is exactly as tall as the strip, so no blank space trails
                    // it on roll paper.
                    AddPage(strip, imageWidth, imageHeight, pageExtentHorizontal, top + imageHeight);
                }
            }
        }

        document.DocumentPaginator.PageSize = pageSize;
        dialog.PrintDocument(document.DocumentPaginator, jobName);
    }
}
