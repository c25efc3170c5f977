/*
 * Queues fiscal documents (sale invoices and credit notes) and builds the data sent to ZRA for
 * them. The queue methods read the current mode from the fiscal settings and add a Pending
 * document to the context without saving it. LoadSaleAsync and LoadCreditNoteAsync later turn a
 * sale or a return into a FiscalSale or FiscalCreditNote, with BuildLinesAsync attaching a ZRA tax
 * code and item data to each line. RegisterItemsAsync registers unregistered products through the
 * VSDC gateway one at a time, saving after each, and returns a copy of the sale with the item
 * codes filled in.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Fiscal;

public static class FiscalData
{
    /// <summary>Queue a sale invoice in the current mode. The caller saves it.</summary>
    public static async Task<FiscalDocument?> QueueSaleAsync(DaltanoDbContext db, Guid saleId, CancellationToken ct)
    {
        // A missing settings row gives a null mode, which is treated like Off, so nothing is
        // queued and null is returned.
        var mode = await db.FiscalSettings.AsNoTracking().Select(s => (FiscalMode?)s.Mode).FirstOrDefaultAsync(ct);
        if (mode is null or FiscalMode.Off) return null;

        var doc = NewDocument(saleId, FiscalDocumentKind.Sale, mode.Value);
        db.FiscalDocuments.Add(doc);
        return doc;
    }

    /// <summary>
    /// Queue a credit note for this return, but only when the sale's invoice was queued in the same mode.
    /// </summary>
    public static async Task<FiscalDocument?> QueueCreditNoteAsync(
        DaltanoDbContext db, Guid saleId, Guid returnId, CancellationToken ct)
    {
        var mode = await db.FiscalSettings.AsNoTracking().Select(s => (FiscalMode?)s.Mode).FirstOrDefaultAsync(ct);
        if (mode is null or FiscalMode.Off) return null;

        // A credit note is queued only if a sale invoice exists in the current mode. If the mode
        // changed since the sale, or the sale was made while Off, the return gets no credit note.
        var invoiced = await db.FiscalDocuments.AnyAsync(d =>
            d.SaleId == saleId && d.Kind == FiscalDocumentKind.Sale && d.Mode == mode, ct);
        if (!invoiced) return null;

        var doc = NewDocument(saleId, FiscalDocumentKind.CreditNote, mode.Value);
        // LoadCreditNoteAsync later finds the return through this id.
        doc.ReturnId = returnId;
        db.FiscalDocuments.Add(doc);
        return doc;
    }

    private static FiscalDocument NewDocument(Guid saleId, FiscalDocumentKind kind, FiscalMode mode)
    {
        // One timestamp is used for both fields, so NextAttemptAt equals CreatedAt exactly.
        var now = DateTimeOffset.UtcNow;
        return new FiscalDocument
        {
            Id = Guid.CreateVersion7(),
            SaleId = saleId,
            Kind = kind,
            Status = FiscalStatus.Pending,
            Mode = mode,
            CreatedAt = now,
            NextAttemptAt = now,
        };
    }

    // ---------------------------------------------------------------------
    // Building the document

    /// <summary>Everything about one sale, resolved to ZRA's column names.</summary>
    public static async Task<FiscalSale?> LoadSaleAsync(
        DaltanoDbContext db, Guid saleId, FiscalSettings settings, CancellationToken ct)
    {
        // Split queries load lines, payments and customer separately, so lines are not multiplied
        // by payments in one joined result.
        var sale = await db.Sales.AsNoTracking()
            .Include(s => s.Lines).Include(s => s.Payments).Include(s => s.Customer)
            .AsSplitQuery()
            .FirstOrDefaultAsync(s => s.Id == saleId, ct);
        if (sale is null) return null;

        var branch = await BranchAsync(db, sale.ShopId, settings, ct);
        var user = await UserAsync(db, sale.UserId, ct);

        // Lines are ordered by Id so the sequence numbers BuildLinesAsync assigns match between
        // loads. Sale lines never restock, so Restock is false.
        var lines = await BuildLinesAsync(
            db, sale.Lines.OrderBy(l => l.Id).Select(l => new LineSource(
                l.ProductId, l.Sku, l.ProductName, l.Quantity, l.UnitPrice, l.Discount,
                l.LineTotal, l.TaxRate, l.TaxAmount, l.IsService, false)).ToList(), ct);

        // Payments with zero or negative amounts are left out.
        var payments = sale.Payments.Where(p => p.Amount > 0)
            .Select(p => new FiscalPayment(p.Method.ToString(), p.Amount, p.ReceivedAt)).ToList();

        // No customer TPIN is sent. The phone is normalised by Phone, which gives null for numbers
        // it cannot read.
        return new FiscalSale(
            sale.Id, sale.Number, sale.CreatedAt, sale.RecordedAt,
            sale.ShopId, branch,
            CustomerName: sale.Customer?.Name,
            CustomerTpin: null,
            Phone(sale.Customer?.Phone),
            user?.Username, user?.DisplayName,
            sale.Total, sale.TaxTotal, payments, lines);
    }

    /// <summary>The return, the sale it comes off, and the device's open credit sale reference.</summary>
    public static async Task<FiscalCreditNote?> LoadCreditNoteAsync(
        DaltanoDbContext db, FiscalDocument doc, FiscalSettings settings, CancellationToken ct)
    {
        // Takes the newest sale invoice for the same sale and mode. A missing invoice, one still
        // Pending, or one Failed or without a receipt number each throw before the return is
        // loaded.
        var invoice = await db.FiscalDocuments.AsNoTracking()
            .Where(d => d.SaleId == doc.SaleId && d.Kind == FiscalDocumentKind.Sale && d.Mode == doc.Mode)
            .OrderByDescending(d => d.CreatedAt)
            .FirstOrDefaultAsync(ct)
            ?? throw new FiscalException("The sale's invoice was never sent to ZRA, so there is nothing to credit.", true);
        if (invoice.Status == FiscalStatus.Pending)
            throw new FiscalException("Waiting for ZRA to sign the sale's invoice first.", false);
        if (invoice.Status == FiscalStatus.Failed || string.IsNullOrEmpty(invoice.ReceiptNumber))
            throw new FiscalException("The sale's invoice was refused by ZRA: fix it and send it again first, "
                                          + "then send this credit note again.", true);

        var ret = await db.SaleReturns.AsNoTracking()
                      .Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == doc.ReturnId, ct)
                  ?? throw new FiscalException("The return no longer exists.", true);

        // The sale supplies branch, customer and sale identity. The with-expression below swaps in
        // the return's times, user, totals, payments and lines.
        var sale = await LoadSaleAsync(db, doc.SaleId, settings, ct)
                   ?? throw new FiscalException("The sale no longer exists.", true);

        var lines = await BuildLinesAsync(
            db, ret.Lines.OrderBy(l => l.Id).Select(l => new LineSource(
                l.ProductId, l.Sku, l.ProductName, l.Quantity, l.UnitPrice, l.Discount,
                l.LineTotal, l.TaxRate, l.TaxAmount, l.IsService, l.Restock)).ToList(), ct);

        // Refund payments are those tied to this return. Amounts are negated (a 50 refund becomes
        // -50) and dated at the return's creation time.
        var payments = (await db.SalePayments.AsNoTracking()
            .Where(p => p.ReturnId == ret.Id)
            .Select(p => new { p.Method, p.Amount }).ToListAsync(ct))
            .Select(p => new FiscalPayment(p.Method.ToString(), -p.Amount, ret.CreatedAt))
            .ToList();

        var user = await UserAsync(db, ret.UserId, ct);

        var creditSale = sale with
        {
            SoldAt = ret.CreatedAt, RecordedAt = ret.CreatedAt,
            UserId = user?.Username, UserName = user?.DisplayName,
            Total = ret.Total, TaxTotal = ret.TaxTotal,
            Payments = payments, Lines = lines,
        };

        // ReceiptNumber cannot be null here, because the check above throws when it is empty.
        return new FiscalCreditNote(
            creditSale, ret.Number, invoice.ReceiptNumber!, invoice.SdcId, ret.ReasonCode);
    }

    /// <summary>Lines carry a category id each; ZRA wants its own tax code and an item code.</summary>
    private static async Task<IReadOnlyList<FiscalLine>> BuildLinesAsync(
        DaltanoDbContext db, IReadOnlyList<LineSource> source, CancellationToken ct)
    {
        // Each product is fetched once even if several lines share it. A line whose product row is
        // missing makes the indexer below throw.
        var productIds = source.Select(l => l.ProductId).Distinct().ToList();

        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.TaxCategoryId, p.ProductNumber, p.Barcode })
            .ToDictionaryAsync(p => p.Id, ct);

        var taxCodes = await db.FiscalTaxCodes.AsNoTracking()
            .ToDictionaryAsync(t => t.TaxCategoryId, t => t.ZraTaxCode, ct);

        var items = await db.FiscalItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId))
            .ToDictionaryAsync(i => i.ProductId, ct);

        // Under turnover tax, every line gets "TOT" whatever its category. Otherwise the category
        // is looked up, and a null category (keyed as Guid.Empty) or an unmapped one gives a null
        // tax code.
        var turnoverTax = (await BusinessSettings.GetAsync(db, ct))?.TaxStatus == TaxStatus.TurnoverTax;

        // The counter is captured by the lambda, and ToList evaluates it once, so lines are
        // numbered 1 to n in source order.
        var seq = 0;
        return source.Select(l =>
        {
            // With no FiscalItems row, class and item code are null, the unit codes fall back to
            // defaults, and the line counts as unregistered.
            items.TryGetValue(l.ProductId, out var item);
            var product = products[l.ProductId];
            return new FiscalLine(
                ++seq,
                l.ProductId, product.ProductNumber, l.Sku, product.Barcode, l.Name, l.Quantity, l.UnitPrice, l.Discount, l.LineTotal,
                l.TaxRate, l.TaxAmount,
                turnoverTax
                    ? "TOT"
                    : taxCodes.TryGetValue(product.TaxCategoryId ?? Guid.Empty, out var taxCode)
                        ? taxCode
                        : null,
                item?.ItemClassCode, item?.PackagingUnitCode ?? FiscalItem.DefaultPackagingUnit,
                item?.QuantityUnitCode ?? FiscalItem.DefaultQuantityUnit,
                item?.ZraItemCode, item?.RegisteredAt != null, l.IsService, l.Restock);
        }).ToList();
    }

    private static async Task<string?> BranchAsync(
        DaltanoDbContext db, Guid? shopId, FiscalSettings settings, CancellationToken ct)
    {
        // A sale with no shop uses the settings' branch id. A shop without a mapped branch throws.
        if (shopId is not { } id) return settings.BranchId;

        return await db.FiscalShopBranches.AsNoTracking()
                   .Where(b => b.ShopId == id)
                   .Select(b => b.BranchId)
                   .FirstOrDefaultAsync(ct)
               ?? throw new FiscalException("This shop has no ZRA branch id. Set it on Settings → ZRA Smart Invoice.", true);
    }

    private static async Task<UserNames?> UserAsync(DaltanoDbContext db, Guid? userId, CancellationToken ct)
    {
        // Null for no user id, and also when no user row matches.
        if (userId is not { } id) return null;

        return await db.Users.AsNoTracking()
            .Where(u => u.Id == id)
            .Select(u => new UserNames(u.Username, u.DisplayName))
            .FirstOrDefaultAsync(ct);
    }

    // ---------------------------------------------------------------------
    // Registering items

    /// <summary>
    /// Every distinct product yet to be registered, one at a time. Registered lines come back
    /// with their item code.
    /// </summary>
    public static async Task<FiscalSale> RegisterItemsAsync(
        DaltanoDbContext db, VsdcFiscalGateway vsdc, FiscalSale sale, FiscalSettings settings, CancellationToken ct)
    {
        // Only lines not yet registered, having an item class code and a supported tax code, are
        // registered. The first line per product stands for that product.
        var pending = sale.Lines
            .Where(l => !l.ItemRegistered && !string.IsNullOrEmpty(l.ItemClassCode) && ZraTax.IsSupported(l.ZraTaxCode))
            .GroupBy(l => l.ProductId)
            .Select(g => g.First())
            .ToList();
        if (pending.Count == 0) return sale;

        var done = new Dictionary<Guid, string>();
        foreach (var l in pending)
        {
            var row = await db.FiscalItems.FirstOrDefaultAsync(i => i.ProductId == l.ProductId, ct);
            // A product without a FiscalItems row is skipped and stays unregistered in the
            // returned sale.
            if (row is null) continue;

            // A row that already has a code is sent as an update under that code. Otherwise a new
            // code is built from the line.
            var update = row.ZraItemCode is not null;
            var code = row.ZraItemCode ?? ItemCode(l);
            // The product's current catalogue price is sent, not the line's price. A missing
            // product yields 0.
            var price = await db.Products.AsNoTracking()
                .Where(p => p.Id == l.ProductId)
                .Select(p => p.UnitPrice)
                .FirstOrDefaultAsync(ct);

            await vsdc.RegisterItemAsync(settings, sale.BranchId, new FiscalItemRegistration(
                code, l.ItemClassCode, l.IsService, l.Name, l.PackagingUnitCode, l.QuantityUnitCode,
                l.ZraTaxCode.ToUpperInvariant(), l.Barcode, price, update), ct);

            row.ZraItemCode = code;
            row.RegisteredAt = DateTimeOffset.UtcNow;
            // Saving after each product keeps earlier registrations if a later gateway call
            // throws. The failing product's row is left unchanged.
            await db.SaveChangesAsync(ct);
            done[l.ProductId] = code;
        }

        // Every line of a registered product gets the code, not only the line that was sent.
        return sale with
        {
            Lines = sale.Lines
                .Select(l => done.TryGetValue(l.ProductId, out var itemCode)
                    ? l with { ZraItemCode = itemCode, ItemRegistered = true }
                    : l)
                .ToList(),
        };
    }

    public static string ItemCode(FiscalLine l)
    {
        // A goods line with packaging code P, quantity code Q and product number 42 gives
        // "ZM2PQ0000042". D7 pads the number to seven digits.
        return $"ZM{(l.IsService ? 3 : 2)}{l.PackagingUnitCode}{l.QuantityUnitCode}{l.ProductNumber:D7}";
    }

    public static async Task<long> NextStockNumberAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // The counter is raised in the database by a single UPDATE, outside change tracking, then
        // read back. FirstAsync throws if no settings row has Id 1.
        await db.FiscalSettings
            .Where(s => s.Id == 1)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.LastStockNumber, s => s.LastStockNumber + 1L), ct);

        return await db.FiscalSettings.AsNoTracking()
            .Where(s => s.Id == 1)
            .Select(s => s.LastStockNumber)
            .FirstAsync(ct);
    }

    private static string? Phone(string? raw)
    {
        // "+260 97 1234567" gives digits "260971234567", which has 12 digits and starts with 260,
        // so it becomes "0971234567". Nine digits get a leading 0. Any other result not 10 digits
        // starting with 0 gives null.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length == 12 && digits.StartsWith("260"))
            digits = "0" + digits.Substring(3);
        else if (digits.Length == 9)
            digits = "0" + digits;

        return digits.Length != 10 || digits[0] != '0' ? null : digits;
    }

    /// <summary>
    /// The common shape of sale and return lines fed to BuildLinesAsync. Only return lines set
    /// Restock.
    /// </summary>
    private sealed record LineSource(
        Guid ProductId, string Sku, string Name, decimal Quantity, decimal UnitPrice, decimal Discount,
        decimal LineTotal, decimal TaxRate, decimal TaxAmount, bool IsService, bool Restock);

    private sealed record UserNames(string Username, string DisplayName);
}
