/*
 * Wires the admin-only /fiscal API: the settings and shop branches, the connection test, queue
 * status, the document list and retry, and the tax-code and item-code mappings. Settings live in a
 * single FiscalSettings row. LoadOrNewAsync supplies an unsaved default when that row is missing,
 * so read paths still answer. Endpoints that change what the queue should do call
 * FiscalWorker.Wake after saving. Saving a tax code clears the product registrations it affects,
 * so those products get registered again.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Fiscal;

public static partial class FiscalEndpoints
{
    /// <summary>
    /// Accepts exactly ten digits and nothing else.
    /// </summary>
    [GeneratedRegex(@"^\d{10}$")]
    private static partial Regex TpinFormat();

    /// <summary>
    /// A ZRA branch id is usually digits ("002"); letters are allowed too.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z]{1,10}$")]
    private static partial Regex BranchFormat();

    /// <summary>
    /// Every route sits under /fiscal behind the Admin policy. The {id:guid} style constraints make
    /// malformed ids fail to match instead of reaching the handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapFiscalEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/fiscal").RequireAuthorization("Admin");

        group.MapGet("/settings", GetSettingsAsync);
        group.MapPut("/settings", SaveSettingsAsync);
        group.MapPost("/test", TestAsync);
        group.MapGet("/status", GetStatusAsync);
        group.MapGet("/documents", GetDocumentsAsync);
        group.MapPost("/documents/{id:guid}/retry", RetryAsync);

        group.MapGet("/codes/taxes", GetTaxCodesAsync);
        group.MapPut("/codes/taxes/{taxCategoryId:guid}", SaveTaxCodeAsync);
        group.MapGet("/codes/items", GetItemCodesAsync);
        group.MapPut("/codes/items/{productId:guid}", SaveItemCodeAsync);

        group.MapPost("/codes/refresh", RefreshCodesAsync);
        group.MapGet("/codes/list/{classCode}", GetCodeListAsync);
        group.MapGet("/codes/item-classes", FindItemClassesAsync);

        return app;
    }

    /// <summary>
    /// The returned new FiscalSettings is not added to the context. Callers can therefore tell an
    /// unsaved default apart through its entity state.
    /// </summary>
    private static async Task<FiscalSettings> LoadOrNewAsync(DaltanoDbContext db, CancellationToken ct) =>
        await db.FiscalSettings.FirstOrDefaultAsync(ct)
            ?? new FiscalSettings();

    private static async Task<IResult> GetSettingsAsync(DaltanoDbContext db, CancellationToken ct)
        => Results.Ok(await ToResponseAsync(db, await LoadOrNewAsync(db, ct), ct));

    private static async Task<FiscalSettingsResponse> ToResponseAsync(
        DaltanoDbContext db, FiscalSettings s, CancellationToken ct)
    {
        // Branch ids are read for every shop. Only active shops, sorted by name, appear in the
        // response. A shop with no entry gets the dictionary's default value.
        var branches = await db.FiscalShopBranches.ToDictionaryAsync(b => b.ShopId, b => b.BranchId, ct);

        var shops = await db.Shops.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new { x.Id, x.Name })
            .ToListAsync(ct);

        return new FiscalSettingsResponse(
            s.Mode.ToString(),
            s.Tpin,
            s.BranchId,
            s.VsdcUrl,
            s.DeviceSerial,
            s.SdcId,
            s.MrcNo,
            s.InitializedAt,
            shops.Select(x => new ShopBranchResponse(x.Id, x.Name,
                    branches.GetValueOrDefault(x.Id))).ToList(),
            s.CodesUpdatedAt);
    }

    private static async Task<IResult> SaveSettingsAsync(
        SaveFiscalSettingsRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();

        // Enum.TryParse also accepts numeric strings such as "7", so IsDefined rejects numbers
        // that name no mode. When parsing fails, mode keeps its default value for the checks
        // below. The errors found still stop the save.
        if (!Enum.TryParse<FiscalMode>(request.Mode, ignoreCase: true, out var mode) ||
            !Enum.IsDefined(mode))
            errors["mode"] = ["Choose Off, Test or Live."];

        var tpin = request.Tpin?.Trim();
        // A blank TPIN is stored as null, which the mode checks below treat as absent.
        if (string.IsNullOrEmpty(tpin)) tpin = null;
        if (tpin is not null && !TpinFormat().IsMatch(tpin))
            errors["tpin"] = ["The TPIN has 10 digits."];

        // A blank branch id defaults to "000" before the format check, so only a non-blank value
        // can fail it.
        var branch = string.IsNullOrWhiteSpace(request.BranchId) ? "000" : request.BranchId.Trim();
        if (!BranchFormat().IsMatch(branch))
            errors["branchId"] = ["The branch id is ZRA's code for the shop, usually 000."];

        var url = request.VsdcUrl?.Trim();
        if (string.IsNullOrEmpty(url)) url = null;
        // Only absolute http or https addresses pass. Relative paths and other schemes get the
        // vsdcUrl error.
        if (url is not null && (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                                (uri.Scheme != "http" && uri.Scheme != "https")))
            errors["vsdcUrl"] = ["Enter the VSDC address, e.g. http://localhost:8080/..."];

        // Turning it on needs a TPIN, and Live needs the VSDC address.
        if (mode != FiscalMode.Off && tpin is null)
            errors["tpin"] = ["Enter the business's TPIN."];
        // These checks reuse the same keys, so a later message replaces an earlier one. For
        // example, a blank TPIN in Test mode shows only "Enter the business's TPIN."
        if (mode == FiscalMode.Live && url is null)
            errors["vsdcUrl"] = ["Enter the VSDC address for Live."];

        // Live is refused while the business is not registered for tax.
        if (mode == FiscalMode.Live)
        {
            // Only an explicit NotRegistered status blocks Live. Missing business settings do not.
            var business = await Business.BusinessSettings.GetAsync(db, ct);
            if (business?.TaxStatus == Business.TaxStatus.NotRegistered)
                errors["mode"] =
                    ["The business is not registered for tax (Settings → Business), so it doesn't send invoices to ZRA."];
        }

        // Every bad shop entry writes the same single message, so one error covers any number of
        // bad entries.
        foreach (var entry in request.Shops ?? [])
            if (!string.IsNullOrWhiteSpace(entry.BranchId) && !BranchFormat().IsMatch(entry.BranchId.Trim()))
                errors["shops"] = ["A shop's branch id is ZRA's code for that shop, e.g. 001."];

        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // The settings are loaded again with tracking, and the row is created on first save. This
        // keeps a single settings row.
        var settings = await db.FiscalSettings.FirstOrDefaultAsync(ct);
        if (settings is null)
        {
            settings = new FiscalSettings();
            db.FiscalSettings.Add(settings);
        }

        settings.Mode = mode;
        settings.Tpin = tpin;
        settings.BranchId = branch;
        settings.VsdcUrl = url;
        // A blank device serial is stored as null.
        settings.DeviceSerial = string.IsNullOrWhiteSpace(request.DeviceSerial) ? null : request.DeviceSerial.Trim();
        settings.UpdatedAt = DateTimeOffset.UtcNow;

        // null leaves the shops untouched; an empty branch id removes a
        // shop's entry.
        if (request.Shops is { } shops)
        {
            // All existing branch rows are loaded once and matched in memory by ShopId. Shops
            // missing from the request keep their rows.
            var existing = await db.FiscalShopBranches.ToListAsync(ct);
            foreach (var entry in shops)
            {
                var row = existing.FirstOrDefault(e => e.ShopId == entry.ShopId);
                var value = entry.BranchId?.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    if (row is not null) db.FiscalShopBranches.Remove(row);
                }
                else if (row is null)
                    db.FiscalShopBranches.Add(new FiscalShopBranch { ShopId = entry.ShopId, BranchId = value });
                else
                    row.BranchId = value;
            }
        }

        // The settings and the shop branch changes are written in one SaveChangesAsync. Wake then
        // runs after the save, so the worker sees the new mode.
        await db.SaveChangesAsync(ct);
        FiscalWorker.Wake();

        // The response is rebuilt from the database, so it shows the stored shop branches.
        return Results.Ok(await ToResponseAsync(db, settings, ct));
    }

    private static async Task<IResult> TestAsync(
        DaltanoDbContext db, TestFiscalGateway test, VsdcFiscalGateway vsdc, CancellationToken ct)
    {
        // If no settings row exists, the default object is unsaved and its mode is whatever
        // FiscalSettings defaults to.
        var settings = await LoadOrNewAsync(db, ct);
        try
        {
            string message;
            if (settings.Mode == FiscalMode.Live)
            {
                // Initialising is the connection test.
                var device = await vsdc.InitializeAsync(settings, ct);

                // A detached entity means settings were never saved. In that case the device ids
                // are shown but not stored.
                if (!device.AlreadyInitialized && db.Entry(settings).State != EntityState.Detached)
                {
                    settings.SdcId = device.SdcId;
                    settings.MrcNo = device.MrcNo;
                    settings.InitializedAt = DateTimeOffset.UtcNow;
                    await db.SaveChangesAsync(ct);
                }

                // For an already initialised device, the ids in the message come from the stored
                // settings, not from the VSDC reply.
                message = device.AlreadyInitialized
                    ? "The VSDC answered. This device was already initialised with ZRA" +
                      (settings.SdcId is null ? "." : $" (SDC id {settings.SdcId}, MRC {settings.MrcNo}).")
                    : $"The VSDC is initialised for {device.TaxpayerName} ({device.BranchName}). " +
                      $"SDC id {device.SdcId}, MRC {device.MrcNo}.";

                return Results.Ok(new { Ok = true, Message = message });
            }

            message = settings.Mode == FiscalMode.Test
                ? await test.TestAsync(settings, ct)
                : "Smart Invoice is off: nothing is sent.";

            return Results.Ok(new { Ok = true, Message = message });
        }
        catch (FiscalException ex)
        {
            // Gateway failures still return 200, with Ok set to false, so the screen can show the
            // message.
            return Results.Ok(new { Ok = false, Message = ex.Message });
        }
    }

    private static async Task<IResult> GetStatusAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await LoadOrNewAsync(db, ct);

        // The queue is counted once per status. A status with no documents has no group and reads
        // as 0 below.
        var counts = await db.FiscalDocuments.AsNoTracking()
            .GroupBy(d => d.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // "Today" starts at midnight UTC.
        var today = DateTimeOffset.UtcNow;
        // UtcNow carries a zero offset, so Date is the UTC date. At 23:30 UTC, startOfDay is 00:00
        // of that same UTC day.
        var startOfDay = new DateTimeOffset(today.Date, TimeSpan.Zero);

        // This is the newest pending document that has already been tried and has an error
        // recorded.
        var lastError = await db.FiscalDocuments.AsNoTracking()
            .Where(d => d.Status == FiscalStatus.Pending && d.LastError != null && d.Attempts > 0)
            .OrderByDescending(d => d.CreatedAt)
            .Select(d => new { d.CreatedAt, d.LastError })
            .FirstOrDefaultAsync(ct);

        // The nullable cast makes MinAsync return null on an empty queue instead of throwing.
        var oldestPendingAt = await db.FiscalDocuments.AsNoTracking()
            .Where(d => d.Status == FiscalStatus.Pending)
            .MinAsync(d => (DateTimeOffset?)d.CreatedAt, ct);

        // Only Live signatures since midnight UTC count. Test-mode documents are left out.
        var signedToday = await db.FiscalDocuments.CountAsync(d =>
            d.Status == FiscalStatus.Signed && d.Mode == FiscalMode.Live && d.SignedAt >= startOfDay, ct);

        // This query is built once and run twice, for the count and for the first stock error. The
        // oldest signed document with an error supplies that error.
        var stock = db.FiscalDocuments.AsNoTracking()
            .Where(d => d.Status == FiscalStatus.Signed && d.Mode == FiscalMode.Live
                        && d.Kind == FiscalDocumentKind.Sale && d.StockSentAt == null);

        int awaitingStock = await stock.CountAsync(ct);
        var stockError = await stock.Where(d => d.StockError != null)
            .OrderBy(d => d.SignedAt)
            .Select(d => d.StockError)
            .FirstOrDefaultAsync(ct);

        return Results.Ok(new FiscalStatusResponse(
            settings.Mode.ToString(),
            counts.FirstOrDefault(c => c.Status == FiscalStatus.Pending)?.Count ?? 0,
            counts.FirstOrDefault(c => c.Status == FiscalStatus.Failed)?.Count ?? 0,
            signedToday,
            oldestPendingAt,
            lastError?.LastError,
            awaitingStock,
            stockError));
    }

    private static async Task<IResult> GetDocumentsAsync(
        string? status,
        int? days,
        DaltanoDbContext db,
        CancellationToken ct)
    {
        var query = db.FiscalDocuments.AsNoTracking();

        // Without a status filter, "Signed" is capped to the recent window;
        // anything else shows whatever state it's in.
        if (Enum.TryParse<FiscalStatus>(status, ignoreCase: true, out var parsed))
            query = query.Where(d => d.Status == parsed);
        else
        {
            // days defaults to 7 and is clamped to between 1 and 90. For example, 0 becomes 1 and
            // 365 becomes 90. A null or unknown status ends up in this branch.
            var since = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 7, 1, 90));
            query = query.Where(d => d.Status != FiscalStatus.Signed || d.CreatedAt >= since);
        }

        // This is an inner join on SaleId, so only documents whose SaleId matches a sale row are
        // listed. Rows are newest first, at most 500.
        var rows = await query
            .Join(db.Sales, d => d.SaleId, sale => sale.Id,
                (d, sale) => new { d, sale.Number, sale.Total, sale.CreatedAt })
            .OrderByDescending(x => x.d.CreatedAt)
            .Take(500)
            .ToListAsync(ct);

        return Results.Ok(rows.Select(x => new FiscalDocumentResponse(
            x.d.Id, x.d.SaleId, x.Number, x.Total, x.CreatedAt,
            x.d.Status.ToString(), x.d.Mode.ToString(), x.d.Attempts, x.d.LastError,
            x.d.ReceiptNumber, x.d.SignedAt, x.d.Kind.ToString())));
    }

    private static async Task<IResult> RetryAsync(Guid id, DaltanoDbContext db, CancellationToken ct)
    {
        var doc = await db.FiscalDocuments.FirstOrDefaultAsync(d => d.Id == id, ct);
        if (doc is null) return Results.NotFound(new { Error = "Not in the queue." });
        // Pending and Failed documents can both be retried. Attempts is left as it is.
        if (doc.Status == FiscalStatus.Signed)
            return Results.Conflict(new { Error = "Already signed by ZRA." });

        doc.Status = FiscalStatus.Pending;
        // Setting the next attempt to now, and then calling Wake, has the worker pick the document
        // up without waiting for its schedule.
        doc.NextAttemptAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        FiscalWorker.Wake();

        return Results.NoContent();
    }

    private static async Task<IResult> GetTaxCodesAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // The mappings are keyed by tax category id, including Guid.Empty for the no-tax row.
        var codes = await db.FiscalTaxCodes.AsNoTracking()
            .ToDictionaryAsync(t => t.TaxCategoryId, t => t.ZraTaxCode, ct);

        // Only active categories are listed, sorted by name. A mapping for an inactive category is
        // read but not shown.
        var categories = await db.TaxCategories.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

        // Products with no tax at all are listed under Guid.Empty.
        return Results.Ok(categories
            .Select(t => new TaxCodeResponse(t.Id, t.Name, t.RatePercent, codes.GetValueOrDefault(t.Id)))
            .Append(new TaxCodeResponse(Guid.Empty, "Products with no tax", 0m, codes.GetValueOrDefault(Guid.Empty)))
            .ToList());
    }

    private static async Task<IResult> SaveTaxCodeAsync(
        Guid taxCategoryId, SaveTaxCodeRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // The code is trimmed and upper-cased, so "v " is stored as "V". Blank or null removes the
        // mapping.
        var value = request.ZraTaxCode?.Trim().ToUpperInvariant();

        var row = await db.FiscalTaxCodes.FirstOrDefaultAsync(t => t.TaxCategoryId == taxCategoryId, ct);

        if (string.IsNullOrEmpty(value))
        {
            if (row is not null) db.FiscalTaxCodes.Remove(row);
        }
        else
        {
            // An unsupported code returns the validation error before anything is saved.
            if (!ZraTax.IsSupported(value))
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["zraTaxCode"] = [$"Use one of ZRA's tax types: {string.Join(", ", ZraTax.Codes)}."],
                });

            if (row is null)
                db.FiscalTaxCodes.Add(new FiscalTaxCode { TaxCategoryId = taxCategoryId, ZraTaxCode = value });
            else
                row.ZraTaxCode = value;
        }

        // The mapping is saved first. The registration reset below is a separate statement run
        // directly in the database.
        await db.SaveChangesAsync(ct);

        // Every product in the category takes it on its next ItemSave, so wipe
        // the registrations.
        var taxId = taxCategoryId == Guid.Empty ? (Guid?)null : taxCategoryId;
        // This runs even when the code did not change. Guid.Empty maps to a null TaxCategoryId, so
        // the no-tax row resets products that have no tax category.
        await db.FiscalItems
            .Where(i => i.RegisteredAt != null)
            .Where(i => db.Products.Any(p => p.Id == i.ProductId && p.TaxCategoryId == taxId))
            .ExecuteUpdateAsync(u => u.SetProperty(i => i.RegisteredAt, (DateTimeOffset?)null), ct);

        return Results.NoContent();
    }
}
