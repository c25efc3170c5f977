/*
 * Maps the purchase HTTP routes under "/purchases": listing, fetching by id or by number,
 * creating, updating, deleting, and a per-supplier often-bought list. Reads use no-tracking
 * queries and add per-line product data and the sum of supplier payment allocations. Create,
 * update and delete follow one pattern: validate, compute line and header VAT totals, then adjust
 * each product's stock, last purchase price and weighted average cost in BasePrice before saving.
 * Update first undoes the stored lines' stock and cost effect and then applies the new lines.
 * Update and delete both refuse once any payment allocation exists for the purchase.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Permissions;
using ZalveRex.Api.Security;

namespace ZalveRex.Api.Purchases;

/// <summary>
/// Static holder for the extension method; it keeps no state, and every handler receives its
/// database context and services per request.
/// </summary>
public static class PurchaseEndpoints
{
    /// <summary>
    /// Registers every route on a "/purchases" subgroup of the given builder.
    /// </summary>
    public static void MapPurchaseEndpoints(this IEndpointRouteBuilder group)
    {
        var sub = group.MapGroup("/purchases");

        // Lists up to 300 purchases, newest purchase date first, with creation time breaking ties;
        // when supplierId is absent the filter is true for every row, so all suppliers are
        // returned.
        sub.MapGet("", async (
            Guid? supplierId,
            DaltanoDbContext db,
            CancellationToken ct) =>
        {
            // The projection runs inside the query, so only these columns are read; Supplier!.Name
            // becomes a join instead of loading the supplier entity.
            var list = await db.Purchases
                .AsNoTracking()
                .Where(p => supplierId == null || p.SupplierId == supplierId.Value)
                .OrderByDescending(p => p.PurchaseDate)
                .ThenByDescending(p => p.CreatedAt)
                .Take(300)
                .Select(p => new PurchaseListResponse(
                    p.Id,
                    p.PurchaseNumber,
                    p.SupplierId,
                    p.Supplier!.Name,
                    p.PurchaseDate,
                    p.Status,
                    p.TotalVatExclusive,
                    p.TotalVat,
                    p.TotalVatInclusive,
                    p.Notes,
                    p.CreatedAt,
                    p.RemarksToHq,
                    p.CoverPhotoUrl))
                .ToListAsync(ct);
            return Results.Ok(list);
        });

        // Returns one purchase with its lines and payment status, or 404 when the id is unknown.
        sub.MapGet("/{id:guid}", async (Guid id, DaltanoDbContext db, CancellationToken ct) =>
        {
            var p = await db.Purchases
                .AsNoTracking()
                .Include(x => x.Supplier)
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == id, ct);
            if (p is null) return Results.NotFound();

            var lines = new List<PurchaseLineResponse>();
            // Runs one product query per line; a line whose product no longer exists still
            // appears, with product number 0 and name "?".
            foreach (var ln in p.Lines)
            {
                var prod = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == ln.ProductId, ct);
                lines.Add(new PurchaseLineResponse(
                    ln.Id,
                    ln.ProductId,
                    prod?.ProductNumber ?? 0,
                    prod?.Name ?? "?",
                    ln.Quantity,
                    ln.UnitCost,
                    ln.LineDiscountPercent,
                    ln.LineVatRate,
                    ln.LineSortOrder,
                    ln.GiftPortions,
                    ln.RemarkNote));
            }

            // Paid is the sum of all allocations recorded against this purchase; with no
            // allocations the sum is 0.
            var paid = await db.SupplierBillPurchaseAllocations.AsNoTracking()
                .Where(a => a.PurchaseId == id)
                .SumAsync(a => a.AmountReceived, ct);
            // Unpaid is clamped at zero when allocations exceed the total, so a total of 100.00
            // with 120.00 paid gives 0 rather than -20.00; fullyPaid allows a remainder of up to
            // 0.0001.
            var unpaid = p.TotalVatInclusive - paid;
            if (unpaid < 0) unpaid = 0;
            var fullyPaid = unpaid <= 0.0001m;

            return Results.Ok(new PurchaseDetailResponse(
                p.Id,
                p.PurchaseNumber,
                p.SupplierId,
                p.Supplier?.Name ?? "?",
                p.PurchaseDate,
                p.Status,
                p.TotalVatExclusive,
                p.TotalVat,
                p.TotalVatInclusive,
                p.Notes,
                p.CreatedAt,
                p.RemarksToHq,
                p.CoverPhotoUrl,
                lines,
                paid,
                unpaid,
                fullyPaid,
                p.DiscountPercent));
        });

        // Finds a purchase by its number, optionally narrowed by ?year= matched against the
        // creation year, not the purchase date; the rest mirrors the by-id handler.
        sub.MapGet("/by-number/{purchaseNumber:long}", async (
            long purchaseNumber,
            DaltanoDbContext db,
            Microsoft.AspNetCore.Http.HttpContext http,
            CancellationToken cancellationToken) =>
        {
            var yearParam = http.Request.Query["year"];
            // A non-blank year that is not an integer is rejected, so the TryParse below fails
            // only when the parameter is blank, and then no year filter applies.
            if (!string.IsNullOrWhiteSpace(yearParam) && !int.TryParse(yearParam, out _))
                return Results.BadRequest(new { error = "Invalid year." });
            var q = db.Purchases.AsNoTracking().Where(p => p.PurchaseNumber == purchaseNumber);
            if (int.TryParse(yearParam, out var year))
                q = q.Where(p => p.CreatedAt.Year == year);
            // Only ids are fetched first, so a number that matches several purchases returns 400
            // "Ambiguous" instead of picking one; for example, the same number in two years with
            // no year filter.
            var ids = await q.Select(p => p.Id).ToListAsync(cancellationToken);
            if (ids.Count == 0) return Results.NotFound();
            if (ids.Count > 1)
                return Results.BadRequest(new { error = "Ambiguous" });
            // The purchase is loaded again with supplier and lines; the null check covers a row
            // removed between the two queries.
            var p = await db.Purchases
                .AsNoTracking()
                .Include(x => x.Supplier)
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == ids[0], cancellationToken);
            if (p is null) return Results.NotFound();

            var lines = new List<PurchaseLineResponse>();
            foreach (var ln in p.Lines)
            {
                var prod = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == ln.ProductId, cancellationToken);
                lines.Add(new PurchaseLineResponse(
                    ln.Id,
                    ln.ProductId,
                    prod?.ProductNumber ?? 0,
                    prod?.Name ?? "?",
                    ln.Quantity,
                    ln.UnitCost,
                    ln.LineDiscountPercent,
                    ln.LineVatRate,
                    ln.LineSortOrder,
                    ln.GiftPortions,
                    ln.RemarkNote));
            }

            // Uses p.Id, the id resolved above; unpaid and fullyPaid follow the same clamping as
            // the by-id route.
            var paid = await db.SupplierBillPurchaseAllocations.AsNoTracking()
                .Where(a => a.PurchaseId == p.Id)
                .SumAsync(a => a.AmountReceived, cancellationToken);
            var unpaid = p.TotalVatInclusive - paid;
            if (unpaid < 0) unpaid = 0;
            var fullyPaid = unpaid <= 0.0001m;

            return Results.Ok(new PurchaseDetailResponse(
                p.Id,
                p.PurchaseNumber,
                p.SupplierId,
                p.Supplier?.Name ?? "?",
                p.PurchaseDate,
                p.Status,
                p.TotalVatExclusive,
                p.TotalVat,
                p.TotalVatInclusive,
                p.Notes,
                p.CreatedAt,
                p.RemarksToHq,
                p.CoverPhotoUrl,
                lines,
                paid,
                unpaid,
                fullyPaid,
                p.DiscountPercent));
        });

        // Creates a purchase: validates the request, builds the lines, computes totals, adds the
        // stock to products, and stores all of it in one SaveChangesAsync.
        sub.MapPost("", async (
            CreatePurchaseRequest body,
            DaltanoDbContext db,
            CatalogBarcodeSyncService barcodeSync,
            HttpContext http,
            PermissionChecker perms,
            CancellationToken ct) =>
        {
            // Both checks return 403 with no body; the request needs an active effective sub-user
            // and the PurchaseCreate permission.
            if (!http.TryGetActiveEffectiveSubUserId(out _))
                return Results.Forbid();
            if (!await perms.TryRequireAsync(http, PermissionCatalog.PurchaseCreate, ct))
                return Results.Forbid();

            // Exactly one of the two tax flags must be true; both true or both false is rejected,
            // so the code below branches on SupplierTaxExclusive alone.
            if (body.SupplierTaxExclusive == body.SupplierTaxInclusive)
                return Results.BadRequest(new { error = "Choose exactly one tax treatment." });

            // The supplier must exist and be active.
            var supValid = await db.Suppliers.AnyAsync(s => s.Id == body.SupplierId && s.IsActive, ct);
            if (!supValid) return Results.BadRequest(new { error = "Invalid supplier." });

            // Each line costs one existence query; the first failing line ends the request with
            // 400 and nothing is written.
            foreach (var ln in body.Lines)
            {
                var pok = await db.Products.AnyAsync(x => x.Id == ln.ProductId, ct);
                if (!pok) return Results.BadRequest(new { error = $"Unknown product {ln.ProductId}" });
                if (ln.Quantity <= 0) return Results.BadRequest(new { error = "Quantity must be positive." });
                if (ln.UnitCost <= 0) return Results.BadRequest(new { error = "Unit cost must be positive." });
                if (ln.LineDiscountPercent < 0 || ln.LineDiscountPercent > 100)
                    return Results.BadRequest(new { error = "Line discount must be between 0 and 100 percent." });
                if (ln.GiftPortions < 0 || ln.GiftPortions > 999)
                    return Results.BadRequest(new { error = "Gift portions must be between 0 and 999." });
            }

            // The header discount is rounded to two places before the range check, so 100.004
            // becomes 100.00 and passes while 100.005 becomes 100.01 and fails; a missing value
            // means no discount.
            var headerPercent = Math.Round(body.DiscountPercent ?? 0m, 2, MidpointRounding.AwayFromZero);
            if (headerPercent < 0 || headerPercent > 100)
                return Results.BadRequest(new { error = "Bill discount must be between 0 and 100 percent." });

            // PurchaseNumber starts at 0 and Status at "Recorded"; the request's Status is applied
            // only after the totals are computed.
            var purchase = new Purchase
            {
                InternalSubUserId = http.GetInternalSubUserId(),
                SupplierId = body.SupplierId,
                PurchaseDate = body.PurchaseDate,
                PurchaseNumber = 0,
                Status = "Recorded",
                Notes = body.Notes?.Trim(),
                RemarksToHq = string.IsNullOrWhiteSpace(body.RemarksToHq) ? null : body.RemarksToHq.Trim(),
                DiscountPercent = headerPercent
            };

            // The cover photo comes from the first line with a photo in request order, before the
            // lines are sorted below.
            if (body.Lines.Any(l => !string.IsNullOrWhiteSpace(l.PhotoUrl)))
            {
                purchase.CoverPhotoUrl = body.Lines.First(l => !string.IsNullOrWhiteSpace(l.PhotoUrl))
                    .PhotoUrl!.Trim();
            }

            // Lines with a positive SortOrder come first in ascending order; lines without one go
            // last. The Guid key puts tied lines, including equal SortOrder values, in random
            // order.
            var orderedLines = body.Lines
                .OrderBy(l => l.SortOrder is > 0 ? l.SortOrder!.Value : int.MaxValue)
                .ThenBy(_ => Guid.NewGuid())
                .ToList();

            // idx numbers only the lines without a positive SortOrder, starting at 1, so such a
            // line can get the same number as an explicitly ordered line.
            var idx = 0;
            foreach (var ln in orderedLines)
            {
                // A missing line discount defaults to 0 and a missing VAT rate to 7 percent; the
                // discount is rounded to two places, like the header value.
                purchase.Lines.Add(new PurchaseLine
                {
                    ProductId = ln.ProductId,
                    Quantity = ln.Quantity,
                    UnitCost = ln.UnitCost,
                    PhotoUrl = ln.PhotoUrl,
                    ExpiryDate = ln.ExpiryDate,
                    LineDiscountPercent = Math.Round(ln.LineDiscountPercent ?? 0m, 2, MidpointRounding.AwayFromZero),
                    LineVatRate = ln.LineVatRate ?? 7.0m,
                    LineSortOrder = ln.SortOrder is > 0 ? ln.SortOrder.Value : ++idx,
                    GiftPortions = ln.GiftPortions,
                    RemarkNote = string.IsNullOrWhiteSpace(ln.RemarkNote) ? null : ln.RemarkNote.Trim()
                });
            }

            // Fills LineTotal, NetVat and GrossVat on each line, and the three header totals from
            // the lines. It uses each line's VAT rate, the tax treatment and headerPercent. It
            // captures purchase and body, so it must run after the lines are added.
            void RecomputeTotals()
            {
                decimal vatR = 0.07m;
                decimal billDiscountPercent;
                decimal factor;
                decimal sumVatExclusive;
                decimal vat;
                decimal sumVatInclusive;

                // First pass, per line: only Quantity minus GiftPortions is charged, then the line
                // discount applies. Example: UnitCost 100, Quantity 5, GiftPortions 1 and discount
                // 10 give gross 400, and 360 after the discount.
                foreach (var line in purchase.Lines)
                {
                    var nonGiftQty = line.Quantity - line.GiftPortions;
                    var gross = line.UnitCost * nonGiftQty;
                    var pct = Math.Clamp(line.LineDiscountPercent, 0m, 100m);
                    var afterLineLevel = gross * (1m - pct / 100m);

                    line.LineTotal = afterLineLevel;

                    // Tax-exclusive prices add VAT on top: 360 at rate 7 gives NetVat 25.2 and
                    // GrossVat 385.2.
                    if (body.SupplierTaxExclusive)
                    {
                        line.NetVat = afterLineLevel * (line.LineVatRate / 100m);
                        line.GrossVat = line.LineTotal + line.NetVat;
                    }
                    else
                    {
                        // Tax-inclusive prices already contain VAT, so it is backed out: 107 at
                        // rate 7 gives net 100, NetVat 7 and GrossVat 107. LineTotal keeps the
                        // VAT-inclusive 107 until the second pass.
                        var net = afterLineLevel / (1m + line.LineVatRate / 100m);
                        line.NetVat = afterLineLevel - net;
                        line.GrossVat = afterLineLevel;
                    }
                }

                billDiscountPercent = headerPercent;
                // The bill discount becomes a multiplier: 5 percent gives 0.95, 0 gives 1 and 100
                // gives 0.
                factor = (100m - billDiscountPercent) / 100m;

                foreach (var line in purchase.Lines)
                {
                    // Per-line VAT amounts are rounded to cents before the bill discount applies;
                    // LineTotal stays unrounded at this point.
                    line.GrossVat = Math.Round(line.GrossVat, 2, MidpointRounding.AwayFromZero);
                    line.NetVat = Math.Round(line.NetVat, 2, MidpointRounding.AwayFromZero);
                }

                // Paid branch: totals come from line sums and the fixed 7 percent in vatR, not
                // each line's rate, and line LineTotal values keep their first-pass values. It
                // returns early, skipping the cent truncation at the end. When called below,
                // Status still holds its initial "Recorded".
                if (string.Equals(purchase.Status, "Paid", StringComparison.OrdinalIgnoreCase))
                {
                    if (factor < 0m) factor = 0m;
                    if (factor > 1m) factor = 1m;
                    var sumL = purchase.Lines.Sum(l => l.LineTotal);
                    var sumN = purchase.Lines.Sum(l => l.NetVat);
                    var sumV = purchase.Lines.Sum(l => l.GrossVat);
                    purchase.TotalVatExclusive = body.SupplierTaxExclusive
                        ? Math.Round(sumL * factor, 4, MidpointRounding.AwayFromZero)
                        : Math.Round(sumL * factor / (1m + vatR), 4, MidpointRounding.AwayFromZero);
                    purchase.TotalVat = body.SupplierTaxExclusive
                        ? Math.Round(purchase.TotalVatExclusive * vatR, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(sumV * factor, 2, MidpointRounding.AwayFromZero);
                    purchase.TotalVatInclusive = body.SupplierTaxExclusive
                        ? Math.Round(purchase.TotalVatExclusive + purchase.TotalVat, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(sumV * factor, 2, MidpointRounding.AwayFromZero);
                    return;
                }

                // Default branch: each line's VAT and gross are scaled by the bill factor and
                // rounded to cents, and LineTotal becomes their difference. Example with factor
                // 0.95: NetVat 25.20 and GrossVat 385.20 give n 23.94, gv 365.94 and LineTotal
                // 342.00.
                sumVatExclusive = 0m;
                vat = 0m;
                foreach (var line in purchase.Lines)
                {
                    var n = Math.Round(line.NetVat * factor, 2, MidpointRounding.AwayFromZero);
                    var gv = Math.Round(line.GrossVat * factor, 2, MidpointRounding.AwayFromZero);
                    if (body.SupplierTaxExclusive)
                    {
                        var discountedGross = Math.Round(gv, 4, MidpointRounding.AwayFromZero);
                        line.LineTotal = Math.Round(discountedGross - n, 4, MidpointRounding.AwayFromZero);
                    }
                    else
                        line.LineTotal = Math.Round(gv - n, 4, MidpointRounding.AwayFromZero);
                    sumVatExclusive += line.LineTotal;
                    vat += n;
                }

                // Header totals add up the rounded per-line figures, so they match the lines to
                // the cent: in the example, 342.00 exclusive, 23.94 VAT and 365.94 inclusive.
                purchase.TotalVatExclusive = Math.Round(sumVatExclusive, 4, MidpointRounding.AwayFromZero);
                purchase.TotalVat = Math.Round(vat, 2, MidpointRounding.AwayFromZero);
                if (body.SupplierTaxExclusive)
                {
                    purchase.TotalVatInclusive = Math.Round(
                        purchase.TotalVatExclusive + purchase.TotalVat,
                        2,
                        MidpointRounding.AwayFromZero);
                }
                else
                {
                    // For tax-inclusive bills, the inclusive total sums each line's discounted,
                    // rounded gross instead of adding the exclusive total and VAT.
                    sumVatInclusive = purchase.Lines.Sum(l => Math.Round(l.GrossVat * factor, 2, MidpointRounding.AwayFromZero));
                    purchase.TotalVatInclusive = Math.Round(sumVatInclusive, 2, MidpointRounding.AwayFromZero);
                }
                // Truncates a positive inclusive total to whole cents; the value is already
                // rounded to two places, so 365.94 stays 365.94.
                if (purchase.TotalVatInclusive > 0.001m)
                    purchase.TotalVatInclusive = Math.Floor(purchase.TotalVatInclusive * 100m) * 0.01m;
            }

            // Totals are computed while Status is still "Recorded"; the request's status replaces
            // it just after.
            RecomputeTotals();

            // Any non-blank status text is stored as given, after trimming.
            if (!string.IsNullOrWhiteSpace(body.Status))
                purchase.Status = body.Status.Trim();

            // Adds stock and updates cost per line. Lines for the same product get the same
            // tracked entity, so each later line builds on the stock and BasePrice left by the
            // earlier one.
            foreach (var line in purchase.Lines)
            {
                var product = await db.Products.FirstAsync(p => p.Id == line.ProductId, ct);
                var qty = line.Quantity;
                // Cost uses the full Quantity, gift portions included, at UnitCost, and stock also
                // grows by the full Quantity.
                var lineCost = line.UnitCost * qty;
                var oldStock = product.StockQuantity;
                var oldPortion = product.BasePrice;
                var newStock = product.TrackInventory ? oldStock + qty : oldStock;

                // LastPurchasePrice follows the line even for products that do not track
                // inventory.
                product.LastPurchasePrice = line.UnitCost;

                // BasePrice is a weighted average cost: 10 in stock at 50 plus 5 bought at 80
                // gives (500 + 400) / 15 = 60. It is recalculated only when the new stock is
                // positive, which avoids division by zero, e.g. stock -5 plus 5.
                if (product.TrackInventory && newStock > 0)
                {
                    var newPortion = ((oldStock * oldPortion) + lineCost) / newStock;
                    product.BasePrice = newPortion;
                }

                if (product.TrackInventory)
                    product.StockQuantity += qty;
                product.UpdatedAt = DateTimeOffset.UtcNow;
            }

            // The purchase is added after the product changes; the single save below persists both
            // together.
            db.Purchases.Add(purchase);
            await db.SaveChangesAsync(ct);
            // Barcode sync runs after the save, once the purchase exists in the database.
            await barcodeSync.SyncAfterPurchaseAsync(purchase.Id, ct);
            // Records the acting sub-user with a direct SQL update; any exception here is caught
            // and ignored, so the purchase stays saved and the response is still 200.
            try
            {
                var scope = http.GetAccessScope();
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $@"UPDATE purchases SET created_by_sub_user_id = {scope.EffectiveSubUserId} WHERE id = {purchase.Id}",
                    ct);
            }
            catch { }
            // Returns the id and PurchaseNumber as the entity holds them after saving.
            return Results.Ok(new CreatedIdResponse(purchase.Id, purchase.PurchaseNumber));
        });

        // Replaces a purchase. It checks permissions and ownership, reverses the stock and cost
        // effect of the stored lines, swaps in the new lines, recomputes totals, then applies the
        // new lines to stock.
        sub.MapPut("/{id:guid}", async (
            Guid id,
            UpdatePurchaseRequest body,
            DaltanoDbContext db,
            CatalogBarcodeSyncService barcodeSync,
            HttpContext http,
            PermissionChecker perms,
            CancellationToken ct) =>
        {
            if (!http.TryGetActiveEffectiveSubUserId(out _))
                return Results.Forbid();
            if (!await perms.TryRequireAsync(http, PermissionCatalog.PurchaseEdit, ct))
                return Results.Forbid();

            // Loaded with tracking, because its fields and lines are changed and saved below.
            var p = await db.Purchases
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == id, ct);
            if (p is null) return Results.NotFound();

            if (body.SupplierTaxExclusive == body.SupplierTaxInclusive)
                return Results.BadRequest(new { error = "Choose exactly one tax treatment." });

            var supValid = await db.Suppliers.AnyAsync(s => s.Id == body.SupplierId && s.IsActive, ct);
            if (!supValid) return Results.BadRequest(new { error = "Invalid supplier." });

            foreach (var ln in body.Lines)
            {
                var pok = await db.Products.AnyAsync(x => x.Id == ln.ProductId, ct);
                if (!pok) return Results.BadRequest(new { error = $"Unknown product {ln.ProductId}" });
                if (ln.Quantity <= 0) return Results.BadRequest(new { error = "Quantity must be positive." });
                if (ln.UnitCost <= 0) return Results.BadRequest(new { error = "Unit cost must be positive." });
                if (ln.LineDiscountPercent < 0 || ln.LineDiscountPercent > 100)
                    return Results.BadRequest(new { error = "Line discount must be between 0 and 100 percent." });
                if (ln.GiftPortions < 0 || ln.GiftPortions > 999)
                    return Results.BadRequest(new { error = "Gift portions must be between 0 and 999." });
            }

            var headerPercent = Math.Round(body.DiscountPercent ?? 0m, 2, MidpointRounding.AwayFromZero);
            if (headerPercent < 0 || headerPercent > 100)
                return Results.BadRequest(new { error = "Bill discount must be between 0 and 100 percent." });

            // Edits are blocked while any supplier payment allocation points at this purchase.
            if (await db.SupplierBillPurchaseAllocations.AnyAsync(a => a.PurchaseId == id, ct))
                return Results.BadRequest(new
                {
                    error = "Cannot edit — a supplier payment is recorded. Reverse it on the payment screen first."
                });

            // Ownership rules: a brand owner may always edit. A sub-user may edit another
            // sub-user's purchase only when the plan includes stock reversal. A purchase without
            // an owner id is open to any sub-user.
            var access = http.GetAccessScope();
            var canReverse = PlanEntitlements.IncludesStockReverse(http);
            if (!access.IsBrandOwner)
            {
                if (access.EffectiveSubUserId is int writerId)
                {
                    if (p.InternalSubUserId is int ownerId)
                    {
                        if (ownerId != writerId && !canReverse)
                        {
                            return Results.Json(
                                new
                                {
                                    error =
                                        "This purchase was entered by another user. Delete is only available on plan Sirimongkol or higher."
                                },
                                statusCode: 403);
                        }
                    }
                }
                else
                {
                    // With no effective sub-user id, the request passes only when no active
                    // sub-user exists other than one named "admin".
                    var hasUserSubs = await db.InternalSubUsers
                        .AnyAsync(x => x.IsActive && x.Username != "admin", ct);
                    if (hasUserSubs)
                        return Results.Forbid();
                }
            }

            // Reverses each stored line before it is removed. Example: stock 15 at BasePrice 60,
            // removing 5 bought at 80, leaves 10 in stock and (900 - 400) / 10 = 50.
            foreach (var line in p.Lines)
            {
                var product = await db.Products.FirstAsync(x => x.Id == line.ProductId, ct);
                var qty = line.Quantity;
                var lineCost = line.UnitCost * qty;
                var oldStock = product.StockQuantity;
                var invAfter = product.TrackInventory ? oldStock - qty : oldStock;
                // LastPurchasePrice falls back to the unit cost of the newest line for this
                // product in any other purchase, or 0 when there is none.
                var lastCost = await db.PurchaseLines
                    .Where(l => l.ProductId == product.Id && l.PurchaseId != p.Id)
                    .OrderByDescending(l => l.CreatedAt)
                    .Select(l => l.UnitCost)
                    .FirstOrDefaultAsync(ct);

                decimal oldPortion;
                oldPortion = product.BasePrice;

                product.LastPurchasePrice = lastCost;

                // When the stock after removal is zero, or inventory is not tracked, BasePrice
                // stays unchanged, avoiding division by zero.
                var newPortion = !product.TrackInventory || invAfter == 0 ? product.BasePrice : ((oldStock * oldPortion) - lineCost) / invAfter;
                product.BasePrice = newPortion;

                if (product.TrackInventory)
                    product.StockQuantity -= qty;

                product.UpdatedAt = DateTimeOffset.UtcNow;
            }

            p.SupplierId = body.SupplierId;
            p.PurchaseDate = body.PurchaseDate;
            p.Notes = body.Notes;
            p.DiscountPercent = headerPercent;
            // A null status keeps the stored status; any other text becomes "Paid" when it matches
            // case-insensitively, and "Recorded" otherwise.
            if (body.Status is not null)
            {
                var t = body.Status.Trim();
                if (t.Equals("Paid", StringComparison.OrdinalIgnoreCase))
                    p.Status = "Paid";
                else
                    p.Status = "Recorded";
            }

            // This save commits the stock reversal, the header changes and the removal of the old
            // lines before the new lines are added.
            db.PurchaseLines.RemoveRange(p.Lines);
            await db.SaveChangesAsync(ct);

            // New lines are ordered and numbered by the same rules as in create; each gets an
            // explicit Id and PurchaseId.
            var orderedLines = body.Lines
                .OrderBy(l => l.SortOrder is > 0 ? l.SortOrder!.Value : int.MaxValue)
                .ThenBy(_ => Guid.NewGuid())
                .ToList();

            var idx = 0;
            foreach (var ln in orderedLines)
            {
                p.Lines.Add(new PurchaseLine
                {
                    Id = Guid.NewGuid(),
                    PurchaseId = p.Id,
                    ProductId = ln.ProductId,
                    Quantity = ln.Quantity,
                    UnitCost = ln.UnitCost,
                    PhotoUrl = ln.PhotoUrl,
                    ExpiryDate = ln.ExpiryDate,
                    LineDiscountPercent = Math.Round(ln.LineDiscountPercent ?? 0m, 2, MidpointRounding.AwayFromZero),
                    LineVatRate = ln.LineVatRate ?? 7.0m,
                    LineSortOrder = ln.SortOrder is > 0 ? ln.SortOrder.Value : ++idx,
                    GiftPortions = ln.GiftPortions,
                    RemarkNote = string.IsNullOrWhiteSpace(ln.RemarkNote) ? null : ln.RemarkNote.Trim()
                });
            }

            // Same computation as the create handler's totals, applied to p; here Status may
            // already be "Paid" from the request, so the Paid branch can run.
            void RecomputeUpdate()
            {
                decimal vatR = 0.07m;
                decimal billDiscountPercent;
                decimal factor;

                foreach (var line in p.Lines)
                {
                    var nonGiftQty = line.Quantity - line.GiftPortions;
                    var gross = line.UnitCost * nonGiftQty;
                    var pct = Math.Clamp(line.LineDiscountPercent, 0m, 100m);
                    var afterLineLevel = gross * (1m - pct / 100m);

                    line.LineTotal = afterLineLevel;

                    if (body.SupplierTaxExclusive)
                    {
                        line.NetVat = afterLineLevel * (line.LineVatRate / 100m);
                        line.GrossVat = line.LineTotal + line.NetVat;
                    }
                    else
                    {
                        var net = afterLineLevel / (1m + line.LineVatRate / 100m);
                        line.NetVat = afterLineLevel - net;
                        line.GrossVat = afterLineLevel;
                    }
                }

                billDiscountPercent = headerPercent;
                factor = (100m - billDiscountPercent) / 100m;

                foreach (var line in p.Lines)
                {
                    line.GrossVat = Math.Round(line.GrossVat, 2, MidpointRounding.AwayFromZero);
                    line.NetVat = Math.Round(line.NetVat, 2, MidpointRounding.AwayFromZero);
                }

                // In this Paid branch, VAT for tax-inclusive bills comes from the summed line
                // NetVat times the factor.
                if (string.Equals(p.Status, "Paid", StringComparison.OrdinalIgnoreCase))
                {
                    if (factor < 0m) factor = 0m;
                    if (factor > 1m) factor = 1m;
                    var sumL = p.Lines.Sum(l => l.LineTotal);
                    var sumN = p.Lines.Sum(l => l.NetVat);
                    var sumV = p.Lines.Sum(l => l.GrossVat);
                    p.TotalVatExclusive = body.SupplierTaxExclusive
                        ? Math.Round(sumL * factor, 4, MidpointRounding.AwayFromZero)
                        : Math.Round(sumL * factor / (1m + vatR), 4, MidpointRounding.AwayFromZero);
                    p.TotalVat = body.SupplierTaxExclusive
                        ? Math.Round(p.TotalVatExclusive * vatR, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(sumN * factor, 2, MidpointRounding.AwayFromZero);
                    p.TotalVatInclusive = body.SupplierTaxExclusive
                        ? Math.Round(p.TotalVatExclusive + p.TotalVat, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(sumV * factor, 2, MidpointRounding.AwayFromZero);
                    return;
                }

                var sumVatExclusive = 0m;
                var vat = 0m;
                foreach (var line in p.Lines)
                {
                    // Default path: the same per-line scaling and rounding as in create.
                    var n = Math.Round(line.NetVat * factor, 2, MidpointRounding.AwayFromZero);
                    var gv = Math.Round(line.GrossVat * factor, 2, MidpointRounding.AwayFromZero);
                    if (body.SupplierTaxExclusive)
                    {
                        var discountedGross = Math.Round(gv, 4, MidpointRounding.AwayFromZero);
                        line.LineTotal = Math.Round(discountedGross - n, 4, MidpointRounding.AwayFromZero);
                    }
                    else
                        line.LineTotal = Math.Round(gv - n, 4, MidpointRounding.AwayFromZero);
                    sumVatExclusive += line.LineTotal;
                    vat += n;
                }

                p.TotalVatExclusive = Math.Round(sumVatExclusive, 4, MidpointRounding.AwayFromZero);
                p.TotalVat = Math.Round(vat, 2, MidpointRounding.AwayFromZero);
                if (body.SupplierTaxExclusive)
                {
                    p.TotalVatInclusive = Math.Round(p.TotalVatExclusive + p.TotalVat, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    var sumVatInclusive = p.Lines.Sum(l => Math.Round(l.GrossVat * factor, 2, MidpointRounding.AwayFromZero));
                    p.TotalVatInclusive = Math.Round(sumVatInclusive, 2, MidpointRounding.AwayFromZero);
                }
                // Same cent truncation as in create, skipped for totals of 0.001 or less.
                if (p.TotalVatInclusive > 0.001m)
                    p.TotalVatInclusive = Math.Floor(p.TotalVatInclusive * 100m) * 0.01m;
            }

            RecomputeUpdate();

            // Applies the new lines to stock and average cost. The products are the tracked
            // entities already adjusted by the reversal above, so the average starts from the
            // reversed stock and BasePrice.
            foreach (var line in p.Lines)
            {
                var product = await db.Products.FirstAsync(x => x.Id == line.ProductId, ct);
                var qty = line.Quantity;
                var lineCost = line.UnitCost * qty;
                var newStock = product.StockQuantity + (product.TrackInventory ? qty : 0);

                product.LastPurchasePrice = line.UnitCost;

                // Uses StockQuantity before it is increased below; these two statements must stay
                // in this order.
                if (product.TrackInventory && newStock > 0)
                    product.BasePrice = ((product.StockQuantity * product.BasePrice) + lineCost) / newStock;

                if (product.TrackInventory)
                    product.StockQuantity += qty;

                product.UpdatedAt = DateTimeOffset.UtcNow;
            }

            // The second save stores the new lines, totals and stock changes; barcode sync follows
            // once they are saved.
            await db.SaveChangesAsync(ct);
            await barcodeSync.SyncAfterPurchaseAsync(p.Id, ct);
            return Results.NoContent();
        });

        // Deletes a purchase after the same permission, payment and ownership checks as update,
        // reversing each line's stock and average cost first.
        sub.MapDelete("/{id:guid}", async (Guid id, DaltanoDbContext db, HttpContext http, PermissionChecker perms, CancellationToken ct) =>
        {
            if (!http.TryGetActiveEffectiveSubUserId(out _))
                return Results.Forbid();
            if (!await perms.TryRequireAsync(http, PermissionCatalog.PurchaseDelete, ct))
                return Results.Forbid();

            var p = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
            if (p is null) return Results.NotFound();

            if (await db.SupplierBillPurchaseAllocations.AnyAsync(a => a.PurchaseId == id, ct))
                return Results.BadRequest(new
                {
                    error = "Cannot delete — a supplier payment is recorded. Reverse it on the payment screen first."
                });

            var access = http.GetAccessScope();
            var canReverse = PlanEntitlements.IncludesStockReverse(http);
            if (!access.IsBrandOwner)
            {
                if (access.EffectiveSubUserId is int writerId)
                {
                    if (p.InternalSubUserId is int ownerId)
                    {
                        if (ownerId != writerId && !canReverse)
                        {
                            return Results.Json(
                                new
                                {
                                    error =
                                        "This purchase was entered by another user. Delete is only available on plan Sirimongkol or higher."
                                },
                                statusCode: 403);
                        }
                    }
                }
                else
                {
                    var hasUserSubs = await db.InternalSubUsers
                        .AnyAsync(x => x.IsActive && x.Username != "admin", ct);
                    if (hasUserSubs)
                        return Results.Forbid();
                }
            }

            // Same reversal as in update; nothing is applied afterwards, so each product keeps the
            // reversed stock and cost.
            foreach (var line in p.Lines)
            {
                var product = await db.Products.FirstAsync(x => x.Id == line.ProductId, ct);
                var qty = line.Quantity;
                var lineCost = line.UnitCost * qty;
                var oldStock = product.StockQuantity;
                var invAfter = product.TrackInventory ? oldStock - qty : oldStock;
                var lastCost = await db.PurchaseLines
                    .Where(l => l.ProductId == product.Id && l.PurchaseId != p.Id)
                    .OrderByDescending(l => l.CreatedAt)
                    .Select(l => l.UnitCost)
                    .FirstOrDefaultAsync(ct);

                product.LastPurchasePrice = lastCost;

                var newPortion = !product.TrackInventory || invAfter == 0
                    ? product.BasePrice
                    : ((oldStock * product.BasePrice) - lineCost) / invAfter;
                product.BasePrice = newPortion;

                if (product.TrackInventory)
                    product.StockQuantity -= qty;
                product.UpdatedAt = DateTimeOffset.UtcNow;
            }

            // The product changes and the removal are saved together in one call.
            db.Purchases.Remove(p);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        // Suggests up to 12 products bought from the given supplier in the last 12 months, ranked
        // by how many distinct purchases included them.
        sub.MapGet("/often-bought", async (
            Guid supplierId,
            DaltanoDbContext db,
            CancellationToken ct) =>
        {
            var since = DateTimeOffset.UtcNow.AddMonths(-12);
            // The join and the date filter run in the database; grouping and ranking run in memory
            // over the returned rows.
            var rows = await db.PurchaseLines
                .Join(db.Purchases, l => l.PurchaseId, p => p.Id, (l, p) => new
                {
                    l.ProductId,
                    l.PurchaseId,
                    l.UnitCost,
                    p.SupplierId,
                    p.PurchaseDate,
                    p.CreatedAt
                })
                .Where(x => x.SupplierId == supplierId && x.PurchaseDate >= since)
                .ToListAsync(ct);

            if (rows.Count == 0)
                return Results.Ok(Array.Empty<OftenBoughtResponse>());

            // Times counts purchases, not lines, so two lines of one product on one bill count
            // once; UnitCost comes from the latest purchase date, then the latest creation time.
            var top = rows
                .GroupBy(x => x.ProductId)
                .Select(g => new
                {
                    ProductId = g.Key,
                    Times = g.Select(x => x.PurchaseId).Distinct().Count(),
                    UnitCost = g.OrderByDescending(x => x.PurchaseDate).ThenByDescending(x => x.CreatedAt).First().UnitCost
                })
                .OrderByDescending(x => x.Times)
                .Take(30)
                .ToList();

            // Thirty candidates are fetched so the final 12 can still be filled after inactive and
            // service products are dropped by this query.
            var ids = top.Select(x => x.ProductId).ToList();
            var products = await db.Products
                .AsNoTracking()
                .Where(p => ids.Contains(p.Id) && p.IsActive && !p.IsService)
                .ToDictionaryAsync(p => p.Id, p => new { p.ProductNumber, p.Name, p.UnitPrice }, ct);

            // Candidates whose product is missing, inactive or a service are skipped; the ranking
            // by Times is kept, and UnitPrice is returned next to the last unit cost.
            var list = top
                .Where(x => products.ContainsKey(x.ProductId))
                .Select(x => new OftenBoughtResponse(
                    x.ProductId,
                    products[x.ProductId].ProductNumber,
                    products[x.ProductId].Name,
                    products[x.ProductId].UnitPrice,
                    x.UnitCost,
                    x.Times))
                .Take(12)
                .ToList();

            return Results.Ok(list);
        });
    }
}
