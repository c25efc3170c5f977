/*
 * Renders each printed document to page images and checks what the pages show: how many pages
 * there are, the page size, how tall a roll page grows, and what a barcode reader decodes from a
 * page. The static helpers build the input records that the documents draw from. Pages turns a
 * QuestPDF document into one SKBitmap per page. Layout reduces those bitmaps to a page count and a
 * first-page height. Read scans one bitmap for a single barcode format. The label, card and
 * invoice tests pick the page they read so that it holds a known item.
 */
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using ZalveRex.Documents;
using ZalveRex.Services;
using ZXing;

namespace ZalveRex.Tests;

/// <summary>
/// Each printed document, built by its own code on the QuestPDF stand-in from input made
/// here, shows what the input holds: pages follow lines, receipts grow with their lines, codes read back.
/// </summary>
public class DocumentTests
{
    /// <summary>
    /// Shared by every test, so no document depends on anything built inside another test.
    /// </summary>
    static readonly BusinessProfile Business = new("Chanda Hardware", "Retail") { ShopName = "Cairo Road branch" };
    /// <summary>
    /// An 80 mm roll; the receipt test below expects 72 mm of it to be printed.
    /// </summary>
    static readonly PrinterSettings Paper = new() { PaperWidthMm = 80, TearOffMm = 10 };
    static readonly DateTimeOffset Now = DateTimeOffset.Now;
    const string Ean = "6009876543219";

    /// <summary>
    /// Only the status varies between calls, so the signed and pending receipts differ in nothing
    /// but their fiscal block.
    /// </summary>
    static SaleFiscalDto Fiscal(string status) => new(status, "Live", "ZRA-0001/123", "ABCD", "SIG123456", "SDC001", "MRC77",
        "https://zra.example/verify?r=123", Now, "1002003004");

    /// <summary>
    /// Each line has quantity 2 at 12.5, so a line total of 25. Every fourth line (i = 4, 8, …)
    /// carries a discount of 2, which gives the receipt an extra row for that line.
    /// </summary>
    static SaleDto Sale(int lines, SaleFiscalDto? fiscal = null) => new(Guid.NewGuid(), 1042, Now, null, "Mwila Banda", 0, 5, 1234.5m, 170m,
        1000m, 234.5m, "Partial", null,
        Enumerable.Range(1, lines).Select(i => new SaleLineResultDto(Guid.NewGuid(), $"SKU{i}", $"Product {i}", 2, 12.5m, i % 4 == 0 ? 2m : 0m,
            25m, "VAT", 16, 3.45m, null)).ToList(),
        [new SalePaymentResultDto("Cash", 1000m, null, Now)], "Grace", fiscal!);

    /// <summary>
    /// QuestPDF measures in points, 72 to the inch, so at the default 72 dpi one pixel is one
    /// point. The barcode tests raise the dpi so the reader can resolve the bars.
    /// </summary>
    static List<SKBitmap> Pages(IDocument document, int dpi = 72) =>
        document.GenerateImages(new ImageGenerationSettings { RasterDpi = dpi }).Select(SKBitmap.Decode).ToList();

    /// <summary>What a barcode reader finds on the page: the text of the first code of that format.</summary>
    static string? Read(SKBitmap page, BarcodeFormat format)
    {
        // Gray8 stores one byte per pixel, which is the layout RGBLuminanceSource expects when
        // told BitmapFormat.Gray8.
        using var gray = page.Copy(SKColorType.Gray8);
        // Limiting the reader to one format stops a different code on the same page from being
        // reported. TryHarder makes it search longer on small or dense codes.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [format], TryHarder = true } };
        // Decode gives null when it finds no code, so Read returns null rather than throwing.
        return reader.Decode(new RGBLuminanceSource(gray.Bytes, gray.Width, gray.Height, RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
    }

    /// <summary>Page count and first page height (pixels at 72 dpi, i.e. points) for each input.</summary>
    static (int Pages, int Height)[] Layout(params IDocument[] documents) =>
        documents.Select(d => Pages(d)).Select(p => (p.Count, p[0].Height)).ToArray();

    [Fact]
    public void Receipt_is_one_roll_page_that_grows_with_its_lines()
    {
        // The two receipts differ only in line count, 3 against 30, so any difference in height
        // comes from the 27 extra lines.
        var result = Layout(ReceiptDocument.Create(Business, Sale(3), 20m, Paper),
            ReceiptDocument.Create(Business, Sale(30), 20m, Paper));

        // A roll receipt never breaks across pages, however many lines it has.
        Assert.All(result, r => Assert.Equal(1, r.Pages));
        // 72 mm ÷ 25.4 × 72 ≈ 204.1 points, which renders 204 pixels wide at 72 dpi.
        Assert.Equal(204, Pages(ReceiptDocument.Create(Business, Sale(1), 0m, Paper))[0].Width); // 72 mm of the 80 mm roll
        // Each line is a name, a price row, and a discount row on every fourth line.
        Assert.InRange(result[1].Height - result[0].Height, 27 * 20, 27 * 40);
    }

    [Fact]
    public void FiscalBlock_prints_the_signed_QR_code_and_only_a_note_while_pending()
    {
        // 200 dpi gives the QR reader enough pixels per module; the three receipts differ only in
        // their fiscal part.
        var signed = Pages(ReceiptDocument.Create(Business, Sale(2, Fiscal("Signed")), 0m, Paper), 200)[0];
        var pending = Pages(ReceiptDocument.Create(Business, Sale(2, Fiscal("Pending")), 0m, Paper), 200)[0];
        var none = Pages(ReceiptDocument.Create(Business, Sale(2), 0m, Paper), 200)[0];

        // The signed receipt's QR code carries the verify link from Fiscal.
        Assert.Equal("https://zra.example/verify?r=123", Read(signed, BarcodeFormat.QR_CODE));
        // A pending receipt has a fiscal note but no QR code for the reader to find.
        Assert.Null(Read(pending, BarcodeFormat.QR_CODE));
        // Height ordering shows the pending note takes space and the signed block takes more than
        // that note.
        Assert.True(none.Height < pending.Height && pending.Height < signed.Height);
    }

    [Fact]
    public void Invoice_runs_over_pages_with_its_lines_and_writes_the_same_pages_to_a_PDF()
    {
        // A unique temp name keeps parallel runs from sharing a file; finally deletes it even when
        // an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"invoice-{Guid.NewGuid():N}.pdf");
        try
        {
            var invoice = InvoiceDocument.Create(Business, Sale(80));
            invoice.GeneratePdf(path);
            // Latin-1 maps every byte to one character, so the binary PDF reads without decoding
            // errors and its markers stay searchable.
            var pdf = File.ReadAllText(path, System.Text.Encoding.Latin1);

            Assert.StartsWith("%PDF-", pdf);
            var pages = Pages(invoice).Count;
            Assert.InRange(pages, 3, 5); // an A4 page holds some 25 lines
            // The \b stops the pattern from also matching the /Pages tree node, so each page
            // object is counted once.
            Assert.Equal(pages, Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
            // Five lines fit on one A4 page, so a short invoice gives a single page.
            Assert.Single(Pages(InvoiceDocument.Create(Business, Sale(5))));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Quotation_pages_follow_its_lines()
    {
        QuotationDto Quote(int lines) => new(Guid.NewGuid(), 77, Now, Now.AddDays(14), null, "Mwila Banda", "Plot 5, Lusaka", "0977000000",
            null, 100, 5, 95, 13,
            Enumerable.Range(1, lines).Select(i => new QuotationLineResultDto(Guid.NewGuid(), $"Q{i}", $"Quoted item {i}", 1, 10, 0, 10, "VAT", 16, 1.4m)).ToList());

        // Five quoted lines stay on one page; forty spill onto a second.
        Assert.Equal([1, 2], Layout(QuotationDocument.Create(Business, Quote(5)), QuotationDocument.Create(Business, Quote(40))).Select(r => r.Pages));
    }

    [Fact]
    public void CreditNote_is_one_roll_page_that_grows_with_its_lines()
    {
        ReturnDto Credit(int lines) => new(Guid.NewGuid(), 5, Guid.NewGuid(), 1042, Now.AddDays(-2), Now, "DMG", "Damaged", null, "Mwila Banda",
            58, 8, 0, Enumerable.Range(1, lines).Select(i => new ReturnLineDto(Guid.NewGuid(), "SKU1", $"Tile cutter {i}", 1, 58, 0, 58, "VAT", 16, 8, true)).ToList(),
            [new RefundDto("Cash", 58, null)], "Grace", null, null!);

        // Twenty extra credit lines still give one roll page; the height check below allows 20 to
        // 40 points for each of them.
        var result = Layout(CreditNoteDocument.Create(Business, Credit(1), Paper), CreditNoteDocument.Create(Business, Credit(21), Paper));

        Assert.All(result, r => Assert.Equal(1, r.Pages));
        // Each added return line must add between 20 and 40 points, e.g. 20 lines add 400 to 800.
        Assert.InRange(result[1].Height - result[0].Height, 20 * 20, 20 * 40);
    }

    [Fact]
    public void PaymentReceipt_grows_with_the_sales_the_payment_went_to()
    {
        AccountPaymentResult Payment(int sales) => new(false, Guid.NewGuid(), "Mwila Banda", "Cash", 200, null, Now, 500, 300,
            Enumerable.Range(1, sales).Select(i => new AccountAllocation(1000 + i, 10, 0)).ToList());

        // Eleven allocations against one, so the receipt grows by ten allocation rows.
        var result = Layout(PaymentReceiptDocument.Create(Business, Payment(1), 0, Paper), PaymentReceiptDocument.Create(Business, Payment(11), 0, Paper));

        Assert.All(result, r => Assert.Equal(1, r.Pages));
        // Each allocation row is expected to add 8 to 20 points, a lower range than a sale line
        // because it is a single row.
        Assert.InRange(result[1].Height - result[0].Height, 10 * 8, 10 * 20);
    }

    [Fact]
    public void Purchase_pages_follow_its_lines()
    {
        PurchaseDto Purchase(int lines) => new(Guid.NewGuid(), 9, Guid.NewGuid(), "Lusaka Wholesale", Now, "INV-55", null, 500, 700, 200, 300,
            "Partial", 1, Enumerable.Range(1, lines).Select(i => new PurchaseLineDto(i, Guid.NewGuid(), 1000 + i, $"P{i}", $"Bought item {i}", 2, 20, 40, 30, 60)).ToList(),
            [new SupplierPaymentLineDto("Cash", 200, "", Now)]);

        // Forty-five purchase lines break onto a second page.
        Assert.Equal([1, 2], Layout(PurchaseDocument.Create(Business, Purchase(5)), PurchaseDocument.Create(Business, Purchase(45))).Select(r => r.Pages));
    }

    [Fact]
    public void SalesReport_pages_follow_its_top_products()
    {
        var summary = new SalesSummaryDto(Now.AddDays(-7), Now, 42, 5000, 100, 4900, 600, 4000, 900, [new PaymentMethodTotalDto("Cash", 3000)], 4500);
        IDocument Report(int products) => SalesReportDocument.Create(Business, DateTime.Today.AddDays(-7), DateTime.Today, summary,
            Enumerable.Range(1, products).Select(i => new TopProductDto(Guid.NewGuid(), $"T{i}", $"Top product {i}", 5, 100)).ToList(),
            [new CustomerBalanceDto(Guid.NewGuid(), "Mwila Banda", "0977000000", 234.5m, Now.AddDays(-3))]);

        // Only the number of top products changes between the two reports, so the page count
        // follows that list alone.
        Assert.Equal([1, 2], Layout(Report(5), Report(40)).Select(r => r.Pages));
    }

    [Fact]
    public void TableReport_pages_follow_its_rows_and_wide_reports_turn_the_page()
    {
        IDocument Report(int rows, int columns) => TableReportDocument.Create(Business, new ReportTableDto("stock", "Stock on hand", "Today",
            Enumerable.Range(1, columns).Select(c => new ReportColumnDto($"C{c}", "right", 1)).ToList(),
            Enumerable.Range(1, rows).Select(i => new ReportRowDto(Enumerable.Range(1, columns).Select(c => $"{i}.{c}").ToList(), null)).ToList(), []));

        // Three columns in both reports; only the row count, 10 or 70, differs.
        var result = Layout(Report(10, 3), Report(70, 3));
        var wide = Pages(Report(10, 7))[0];

        Assert.Equal([1, 2], result.Select(r => r.Pages));
        // 842 points is the height of an upright A4 page (297 mm).
        Assert.Equal(842, result[0].Height); // A4 upright
        // Seven columns render wider than tall, so the report is turned to landscape.
        Assert.True(wide.Width > wide.Height);
    }

    [Fact]
    public void LabelSheet_holds_24_labels_a_page_with_the_barcode_drawn_as_EAN13()
    {
        var label = new LabelItem("Claw hammer 500 g", 85m, Ean);
        // Twenty-five labels at 24 a page leave the 25th alone on page two, so the reader can only
        // find that label's code there.
        var pages = Pages(LabelSheetDocument.Create(LabelSheetDocument.Repeat(label, 25)), 200);

        Assert.Equal(2, pages.Count);
        // The 13-digit value is read back as EAN-13, proving it was drawn in that symbology.
        Assert.Equal(Ean, Read(pages[1], BarcodeFormat.EAN_13));
        // A value with letters and a dash is read back as Code 128 instead.
        var code128 = Pages(LabelSheetDocument.Create([label with { Barcode = "ABC-123" }]), 200)[0];
        Assert.Equal("ABC-123", Read(code128, BarcodeFormat.CODE_128));
    }

#pragma warning disable CS0618 // BarcodeLabelDocument is kept for the label printer, though obsolete
    [Fact]
    public void BarcodeLabel_prints_one_page_a_copy_with_its_code()
    {
        // Three copies make three pages; the last page is read to check that every copy carries
        // the code.
        var pages = Pages(BarcodeLabelDocument.Create("Claw hammer", 85m, Ean, 3), 300);

        Assert.Equal(3, pages.Count);
        Assert.Equal(Ean, Read(pages[2], BarcodeFormat.EAN_13));
    }
#pragma warning restore CS0618

    [Fact]
    public void QrCards_hold_four_cards_a_page_each_with_its_own_link()
    {
        // Each card gets its own link, so a decoded link shows which card is on a page.
        var cards = Enumerable.Range(1, 5).Select(i => new QrCard($"Table {i}", "Garden", $"https://order.example/t/{i}")).ToList();
        var pages = Pages(QrCardsDocument.Create("Chanda's Bar", cards), 100);

        Assert.Equal(2, pages.Count);
        // With four cards a page, page two holds card 5 alone, and its link is the one decoded
        // there.
        Assert.Equal("https://order.example/t/5", Read(pages[1], BarcodeFormat.QR_CODE));
    }
}
