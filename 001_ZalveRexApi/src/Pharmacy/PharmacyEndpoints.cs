/*
 * Serves the pharmacy routes: expiry batches, expired-stock write-offs, prescription-only checks
 * and loose units sold from a pack. A group filter reads the business settings on every request
 * before any handler runs. A loose unit is its own product, tied to its pack by a BarStockLink
 * holding the units-per-pack count. Its unit name lives in the SKU suffix that SaveLooseAsync
 * writes and UnitFromSku reads back.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Pharmacy;

/// <summary>
/// Medicine-shop features: batches and expiry, loose strips/bottles
/// of a pack, prescription-only checks. All conditional on pharmacy business mode.
/// </summary>
public static class PharmacyEndpoints
{
    public static IEndpointRouteBuilder MapPharmacyEndpoints(this IEndpointRouteBuilder app)
    {
        // Missing settings or any business type other than Pharmacy gives 404, so the routes look
        // absent rather than forbidden.
        var group = app.MapGroup("/pharmacy")
            .AddEndpointFilter(async (ctx, next) =>
            {
                var db = ctx.HttpContext.RequestServices.GetRequiredService<DaltanoDbContext>();
                var settings = await BusinessSettings.GetAsync(db, ctx.HttpContext.RequestAborted);
                return settings?.BusinessType == BusinessType.Pharmacy
                    ? await next(ctx)
                    : Results.NotFound(new { message = "Pharmacy features are only for pharmacies." });
            });

        group.MapGet("/batches", GetBatchesAsync);
        group.MapPost("/batches", AddOpeningBatchAsync).RequireAuthorization(AuthPolicies.Permission("Products"));
        group.MapPost("/batches/{id:guid}/write-off", WriteOffAsync).RequireAuthorization("Admin");
        group.MapPost("/prescription-only", PrescriptionOnlyAsync);
        group.MapGet("/loose/{packId:guid}", GetLooseAsync);
        group.MapPut("/loose/{packId:guid}", SaveLooseAsync).RequireAuthorization(AuthPolicies.Permission("Products"));

        return app;
    }

    private static async Task<IResult> GetBatchesAsync(
        int? days, Guid? productId, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var shopId = ShopContext.From(http);
        // DaysLeft counts from this server-local date, so a batch that expired two days ago shows
        // -2.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Written-off batches have Quantity 0 and drop out here.
        IQueryable<ProductBatch> query = db.ProductBatches.AsNoTracking()
            .Where(b => b.ShopId == shopId && b.Quantity > 0);
        if (productId.HasValue) query = query.Where(b => b.ProductId == productId.Value);
        if (days.HasValue)
        {
            // The window has no lower bound and is clamped to 0..3650: days=30 returns expired
            // batches plus those expiring within 30 days, and days=-5 acts like 0.
            var cutoff = today.AddDays(Math.Clamp(days.Value, 0, 3650));
            query = query.Where(b => b.ExpiryDate <= cutoff);
        }
        // Earliest expiry comes first, then oldest receipt; the 2000-row cap is applied before the
        // product join.
        var rows = await query.OrderBy(b => b.ExpiryDate).ThenBy(b => b.ReceivedAt)
            .Take(2000)
            .Join(db.Products.AsNoTracking(), b => b.ProductId, p => p.Id,
                (b, p) => new { b, p.ProductNumber, p.Name, p.UnitPrice })
            .ToListAsync(ct);
        string? shopName = null;
        if (shopId.HasValue)
            shopName = await db.Shops.AsNoTracking().Where(s => s.Id == shopId.Value)
                .Select(s => s.Name).FirstOrDefaultAsync(ct);
        // Value is remaining quantity times the current unit price, rounded to 2 places: 12 ×
        // 3.456 gives 41.47.
        return Results.Ok(rows.Select(r => new BatchResponse(
            r.b.Id, r.b.ProductId, r.ProductNumber, r.Name, r.b.BatchNumber,
            r.b.ExpiryDate, r.b.ExpiryDate.DayNumber - today.DayNumber,
            r.b.Quantity, r.b.ReceivedQuantity,
            decimal.Round(r.b.Quantity * r.UnitPrice, 2),
            shopName, r.b.ReceivedAt)));
    }

    private static async Task<IResult> AddOpeningBatchAsync(
        OpeningBatchRequest r, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Every field error is collected before returning, so one response lists them all.
        var errors = new Dictionary<string, string[]>();
        // Service products are rejected along with unknown ids.
        if (r.ProductId is null || !await db.Products.AnyAsync(
                p => p.Id == r.ProductId && !p.IsService, ct))
            errors["productId"] = ["Choose a product that has stock."];
        if (r.ExpiryDate is null)
            errors["expiryDate"] = ["Enter the expiry date."];
        if (r.Quantity is null or <= 0)
            errors["quantity"] = ["Enter how many have this expiry date."];
        var batchNo = r.BatchNumber?.Trim();
        if (batchNo is { Length: > 50 })
            errors["batchNumber"] = ["At most 50 characters."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        var batch = new ProductBatch
        {
            Id = Guid.CreateVersion7(),
            ProductId = r.ProductId!.Value,
            ShopId = ShopContext.From(http),
            BatchNumber = string.IsNullOrEmpty(batchNo) ? null : batchNo,
            ExpiryDate = r.ExpiryDate!.Value,
            ReceivedQuantity = r.Quantity!.Value,
            Quantity = r.Quantity!.Value,
            ReceivedAt = DateTimeOffset.UtcNow
        };
        db.ProductBatches.Add(batch);
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { id = batch.Id });
    }

    private static async Task<IResult> WriteOffAsync(
        Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var batch = await db.ProductBatches.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (batch is null) return Results.NotFound(new { message = "Batch not found." });
        // A batch already at zero returns quantity 0 and writes no movement, so repeating the call
        // adds nothing.
        if (batch.Quantity <= 0) return Results.Ok(new { id = batch.Id, quantity = 0m });

        // The lock, the movement and the zeroed batch share one transaction; if anything throws,
        // the finally block disposes it uncommitted and nothing is kept.
        var transaction = await db.Database.BeginTransactionAsync(ct);
        try
        {
            await StockLevels.LockProductsAsync(db, [batch.ProductId], ct);
            // Captured before zeroing so the movement and the response carry the amount removed:
            // 40 left gives a -40 Adjustment with the Expired reason.
            var qty = batch.Quantity;
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(), ProductId = batch.ProductId,
                Type = StockMovementType.Adjustment,
                ReasonCode = StockReasons.Expired.Code, Quantity = -qty,
                Reason = $"Batch {batch.BatchNumber ?? "-"}, expiry {batch.ExpiryDate:dd MMM yyyy}",
                ShopId = batch.ShopId, UserId = CurrentUser.Id(http),
                CreatedAt = DateTimeOffset.UtcNow
            });
            batch.Quantity = 0;
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return Results.Ok(new { id = batch.Id, quantity = qty });
        }
        finally { await transaction.DisposeAsync(); }
    }

    private static async Task<IResult> PrescriptionOnlyAsync(
        PrescriptionCheckRequest r, DaltanoDbContext db, CancellationToken ct)
    {
        // Null counts as empty, duplicates are dropped and at most 500 ids are checked.
        var ids = (r.ProductIds ?? Array.Empty<Guid>()).Distinct().Take(500).ToList();
        // Returns names, not ids, and only for products whose pharmacy details mark them
        // PrescriptionOnly.
        var names = await db.PharmacyDetails.AsNoTracking()
            .Where(d => ids.Contains(d.ProductId) && d.PrescriptionOnly)
            .Join(db.Products.AsNoTracking(), d => d.ProductId, p => p.Id, (d, p) => p.Name)
            .ToListAsync(ct);
        return Results.Ok(names);
    }

    // The sellable units made from a pack: "<sku>-TABLET" etc., linked to the pack.
    private static async Task<IResult> GetLooseAsync(Guid packId, DaltanoDbContext db, CancellationToken ct)
    {
        var rows = await db.BarStockLinks.AsNoTracking()
            .Where(l => l.SourceProductId == packId)
            .Join(db.Products.AsNoTracking(), l => l.ProductId, p => p.Id,
                (l, p) => new { l, p })
            .OrderBy(x => x.l.UnitsPerSource)
            .Select(x => new LooseUnitResponse(x.p.Id, x.p.ProductNumber, x.p.Name, x.p.Sku,
                x.l.UnitsPerSource, x.p.UnitPrice, x.p.IsActive))
            .ToListAsync(ct);
        // The SKU sat in the UnitName position and is replaced here by the unit derived from its
        // suffix.
        return Results.Ok(rows.Select(l => l with { UnitName = UnitFromSku(l.UnitName) }));
    }

    /// <summary>The unit code is the product's "&lt;sku&gt;-XXX" suffix.</summary>
    private static string UnitFromSku(string sku)
    {
        // 'AMOX500-TABLET' gives 'Tablet'; a SKU with no dash is used whole, so 'abc' gives 'Abc';
        // a trailing dash gives 'Unit'.
        var dash = sku.LastIndexOf('-');
        var suffix = dash >= 0 ? sku[(dash + 1)..] : sku;
        return suffix.Length == 0
            ? "Unit"
            : char.ToUpperInvariant(suffix[0]) + suffix[1..].ToLowerInvariant();
    }

    private static async Task<IResult> SaveLooseAsync(
        Guid packId, LooseUnitRequest r, DaltanoDbContext db, CancellationToken ct)
    {
        var pack = await db.Products.Include(p => p.Pharmacy)
            .FirstOrDefaultAsync(p => p.Id == packId, ct);
        if (pack is null || pack.IsService)
            return Results.NotFound(new { message = "Choose a product that has stock (the pack)." });
        // A unit cannot itself be sold on alongside (keeps the links one level deep).
        if (await db.BarStockLinks.AnyAsync(l => l.ProductId == packId, ct))
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["packId"] = ["This is itself sold loose from another pack."]
            });
        // Blank defaults to Tablet; 'STRIP' and 'strip' both become 'Strip'.
        var unit = (r.UnitName ?? "").Trim();
        unit = unit.Length == 0
            ? "Tablet"
            : char.ToUpperInvariant(unit[0]) + unit[1..].ToLowerInvariant();
        // A single word of letters keeps the name recoverable from the SKU suffix.
        if (unit.Length > 20 || !unit.All(char.IsLetter))
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["unitName"] = ["One word, e.g. Tablet, Strip, Capsule."]
            });
        // AMOX500 with Tablet gives AMOX500-TABLET; looking the product up by this SKU makes
        // repeated saves update one unit product.
        var sku = pack.Sku + "-" + unit.ToUpperInvariant();
        if (sku.Length > 64) sku = sku[..64];

        var unitProduct = await db.Products.Include(p => p.Pharmacy)
            .FirstOrDefaultAsync(p => p.Sku == sku, ct);

        // No price: switch the sale off (the product stays).
        if (r.Price is not > 0)
        {
            // A missing, zero or negative price leaves the link as it is; this check comes before
            // the units-per-pack check, so switching off needs no count.
            if (unitProduct is not null) unitProduct.IsActive = false;
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { saved = true });
        }
        // Must be above 0, at most 10000, with at most three decimals: 2.5 passes, while 0.3333
        // fails since it rounds to 0.333.
        if (r.UnitsPerPack is not (> 0 and <= 10000)
            || decimal.Round(r.UnitsPerPack!.Value, 3) != r.UnitsPerPack)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["unitsPerPack"] = ["How many are in one pack, e.g. 100."]
            });
        var now = DateTimeOffset.UtcNow;
        if (unitProduct is null)
        {
            // A new unit is a service product sharing the pack's category and tax category; its id
            // is set here so the link can reference it before the single save.
            unitProduct = new Product { Id = Guid.CreateVersion7(), Sku = sku,
                CategoryId = pack.CategoryId, TaxCategoryId = pack.TaxCategoryId,
                IsService = true, CreatedAt = now };
            db.Products.Add(unitProduct);
        }
        // Rewritten on each priced save: pack 'Paracetamol' with unit Tablet becomes 'Paracetamol
        // (tablet)', and the sale is switched back on.
        unitProduct.Name = pack.Name + " (" + unit.ToLowerInvariant() + ")";
        if (unitProduct.Name.Length > 200) unitProduct.Name = unitProduct.Name[..200];
        unitProduct.UnitPrice = decimal.Round(r.Price!.Value, 2);
        unitProduct.IsActive = true;
        unitProduct.UpdatedAt = now;
        // A pack without pharmacy details leaves the unit's own settings untouched.
        if (pack.Pharmacy is not null)
            PharmacyRules.Apply(unitProduct, PharmacyDto.From(pack.Pharmacy));

        // Found by the unit's id or created, the link is re-pointed to this pack with the new
        // count and saved with the product in one call.
        var link = await db.BarStockLinks.FirstOrDefaultAsync(l => l.ProductId == unitProduct.Id, ct);
        if (link is null)
        {
            link = new BarStockLink { ProductId = unitProduct.Id };
            db.BarStockLinks.Add(link);
        }
        link.SourceProductId = pack.Id;
        link.UnitsPerSource = r.UnitsPerPack!.Value;
        await db.SaveChangesAsync(ct);
        return Results.Ok(new LooseUnitResponse(unitProduct.Id, unitProduct.ProductNumber,
            unitProduct.Name, unit, link.UnitsPerSource, unitProduct.UnitPrice, true));
    }
}
