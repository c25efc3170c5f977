using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;

namespace ZalveRex.Api.Fiscal;

/// <summary>
/// Sends invoices to the fiscal device in the background.
///
/// The sale is booked first. This worker then picks up everything that is
/// pending and reports it to ZRA. A failure keeps the invoice pending and
/// tries again, later each time, so a dead network never loses a sale.
/// Permanent refusals stop being retried.
///
/// Once a Live invoice is signed, the stock it moved is reported as well, for
/// its goods only: a service line moves no stock. The slip number of that
/// report is decided once and kept on the invoice (StockNumber), so a retry
/// carries the same number.
/// </summary>
public sealed class FiscalWorker(IServiceScopeFactory scopes, ILogger<FiscalWorker> log) : BackgroundService
{
    // A sale nudges this loop so the device sees it right after the tap;
    // the interval below is only the safety net.
    private static readonly SemaphoreSlim Signal = new(0);

    // Between retries: quick at first, patient later.
    private static readonly TimeSpan[] Pauses =
    [
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15)
    ];

    public static void Wake()
    {
        // Releasing only while the count is 0 keeps it at most 1, so many sales between passes
        // cause one extra pass, not a burst.
        if (Signal.CurrentCount == 0) Signal.Release();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The startup delay and readiness wait keep the first pass from running before the
        // database can answer.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        await DatabaseStartup.WhenReadyAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SendPendingAsync(stoppingToken);
                // Stock goes after signing in the same pass, so invoices signed just now get their
                // report without waiting another cycle.
                await SendStockAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Sending invoices to ZRA failed");
            }
            // Waits up to 30 seconds, or less if Wake is called in the meantime.
            await Signal.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    private async Task SendPendingAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();

        var settings = await db.FiscalSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (settings is null || settings.Mode == FiscalMode.Off) return;
        var now = DateTimeOffset.UtcNow;

        // When the oldest waiting invoice is not due yet (a backoff after a
        // failure), stop here and leave them untouched.
        var due = await db.FiscalDocuments.AsNoTracking()
            .Where(d => d.Status == FiscalStatus.Pending)
            .OrderBy(d => d.CreatedAt)
            .Select(d => (DateTimeOffset?)d.NextAttemptAt)
            .FirstOrDefaultAsync(ct);
        // Invoices are taken strictly oldest first: if the oldest pending one is still in its
        // backoff, newer ones wait behind it too, so sales reach the device in order.
        if (due is null || due > now) return;

        var pending = await db.FiscalDocuments
            .Where(d => d.Status == FiscalStatus.Pending && d.NextAttemptAt <= now)
            .OrderBy(d => d.CreatedAt)
            .Take(25)
            .ToListAsync(ct);
        var vsdc = scope.ServiceProvider.GetRequiredService<VsdcFiscalGateway>();

        foreach (var doc in pending)
        {
            // Each invoice goes to the gateway for the mode it was booked under, not the current
            // setting.
            IFiscalGateway gateway = doc.Mode == FiscalMode.Test
                ? scope.ServiceProvider.GetRequiredService<TestFiscalGateway>()
                : vsdc;
            // The attempt is counted before the call, so a failure's backoff step already includes
            // this try.
            doc.Attempts++;
            try
            {
                FiscalSignature signed;
                if (doc.Kind == FiscalDocumentKind.CreditNote)
                {
                    var credit = await FiscalData.LoadCreditNoteAsync(db, doc, settings, ct);
                    if (doc.Mode == FiscalMode.Live)
                        credit = credit with { Sale = await FiscalData.RegisterItemsAsync(db, vsdc, credit.Sale, settings, ct) };
                    signed = await gateway.SignCreditNoteAsync(credit, settings, ct);
                }
                else
                {
                    var full = await FiscalData.LoadSaleAsync(db, doc.SaleId, settings, ct)
                        // The sale vanished: a permanent surprise, no point retrying.
                        ?? throw new FiscalException("The sale no longer exists.", permanent: true);
                    // A Live invoice has its items registered first.
                    if (doc.Mode == FiscalMode.Live)
                        full = await FiscalData.RegisterItemsAsync(db, vsdc, full, settings, ct);
                    signed = await gateway.SignSaleAsync(full, settings, ct);
                }

                doc.Status = FiscalStatus.Signed;
                doc.SignedAt = DateTimeOffset.UtcNow;
                doc.ReceiptNumber = Clip(signed.ReceiptNumber);
                doc.InternalData = Clip(signed.InternalData);
                doc.Signature = Clip(signed.Signature);
                doc.SdcId = Clip(signed.SdcId);
                doc.MrcNo = Clip(signed.MrcNo);
                doc.QrCode = signed.QrCode;
                doc.ResponseJson = signed.ResponseJson;
                doc.LastError = null;
                // The machine keeps the id it was first initialised under.
                if (doc.Mode == FiscalMode.Live && settings.SdcId is null)
                {
                    var sdcId = signed.SdcId;
                    if (sdcId is not null)
                    {
                        settings.SdcId = sdcId;
                        settings.MrcNo ??= signed.MrcNo;
                        // The update only applies while the stored id is still empty, so if two
                        // passes race, the first id written stays and a later one cannot replace
                        // it. The in-memory copy is changed too, so later invoices in this batch
                        // skip this block.
                        await db.FiscalSettings.Where(s => s.Id == 1 && s.SdcId == null)
                            .ExecuteUpdateAsync(u => u
                                .SetProperty(s => s.SdcId, sdcId)
                                .SetProperty(s => s.MrcNo, s => s.MrcNo ?? signed.MrcNo), ct);
                    }
                }
                // The stock report may go out right away.
                doc.NextAttemptAt = DateTimeOffset.UtcNow;
                // Only Live invoices have their stock reported over the device.
                if (doc.Mode != FiscalMode.Live) doc.StockSentAt = doc.SignedAt;
            }
            catch (FiscalException ex)
            {
                doc.LastError = Clip(ex.Message);
                if (ex.Permanent)
                {
                    doc.Status = FiscalStatus.Failed;
                }
                else
                {
                    // The wait grows with the attempt count and then holds at the last step: the
                    // first failure waits 30 seconds, the third 2 minutes, and the sixth and every
                    // later one 15 minutes.
                    doc.NextAttemptAt = DateTimeOffset.UtcNow
                        + Pauses[Math.Min(doc.Attempts - 1, Pauses.Length - 1)];
                    await db.SaveChangesAsync(ct);
                    // The failed invoice's new time is saved before leaving; the rest of the batch
                    // stays untouched and keeps its own attempt count.
                    return; // device/network is down — no point trying the rest now
                }
            }
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Reports what a signed Live invoice did to stock: one report per
    /// invoice, carrying its goods and what is on hand now.
    /// </summary>
    private async Task SendStockAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
        var settings = await db.FiscalSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // Stock is only reported while the settings themselves are Live; in any other mode, signed
        // Live invoices wait.
        if (settings is null || settings.Mode != FiscalMode.Live) return;
        var now = DateTimeOffset.UtcNow;

        var list = await db.FiscalDocuments
            .Where(d => d.Status == FiscalStatus.Signed && d.Mode == FiscalMode.Live
                && d.StockSentAt == null && d.NextAttemptAt <= now)
            .OrderBy(d => d.SignedAt)
            .Take(25)
            .ToListAsync(ct);
        if (list.Count == 0) return;
        var vsdc = scope.ServiceProvider.GetRequiredService<VsdcFiscalGateway>();

        foreach (var doc in list)
        {
            try
            {
                // A credit note brings restocked goods back in; a sale sends
                // its goods out.
                FiscalSale sale;
                IReadOnlyList<FiscalLine> goods;
                string stockType, remark;
                if (doc.Kind == FiscalDocumentKind.CreditNote)
                {
                    var credit = await FiscalData.LoadCreditNoteAsync(db, doc, settings, ct);
                    sale = credit.Sale;
                    goods = sale.Lines.Where(l => !l.IsService && l.Restock).ToList();
                    stockType = "03";
                    remark = "Return " + VsdcFiscalGateway.CisNumber(credit);
                }
                else
                {
                    sale = await FiscalData.LoadSaleAsync(db, doc.SaleId, settings, ct)
                        ?? throw new FiscalException("The sale no longer exists.", permanent: true);
                    goods = sale.Lines.Where(l => !l.IsService).ToList();
                    stockType = "11";
                    remark = "Sale " + VsdcFiscalGateway.CisNumber(sale);
                }
                // An invoice with no goods, such as one made only of service lines or a credit
                // note with nothing restocked, sends nothing but is still marked as reported.
                if (goods.Count > 0)
                {
                    // The slip's number, decided once: a retry repeats it.
                    if (doc.StockNumber is null)
                    {
                        // The number is saved before the report is sent, so a failed send followed
                        // by a retry reuses it rather than drawing a new one.
                        doc.StockNumber = await FiscalData.NextStockNumberAsync(db, ct);
                        await db.SaveChangesAsync(ct);
                    }
                    // What is on hand now goes with the report.
                    var closing = await StockLevels.GetOnHandAsync(
                        db, goods.Select(l => l.ProductId).Distinct(), sale.ShopId, ct);
                    await vsdc.SendStockAsync(settings, sale, goods, stockType, remark,
                        doc.StockNumber.Value, closing, ct);
                }
                doc.StockSentAt = DateTimeOffset.UtcNow;
                doc.StockError = null;
            }
            catch (FiscalException ex)
            {
                doc.StockError = Clip(ex.Message);
                if (ex.Permanent)
                {
                    // A refusal: ask again in an hour rather than on every pass.
                    doc.NextAttemptAt = DateTimeOffset.UtcNow.AddHours(1);
                }
                else
                {
                    // The device or the network is down: no point with the rest.
                    doc.NextAttemptAt = DateTimeOffset.UtcNow.AddMinutes(2);
                    await db.SaveChangesAsync(ct);
                    return;
                }
            }
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Device text is cut to 200 characters; null stays null. The QR code and response JSON are
    /// stored whole.
    /// </summary>
    private static string? Clip(string? s) => s is not null && s.Length > 200 ? s[..200] : s;
}
