/*
 * Handles recording stock received from a supplier, and answers price and buying lookups that read
 * the history of purchase lines. Create and update share one pipeline: Validate checks the request
 * fields, then the supplier check, BuildLinesAsync and ApplySellingPricesAsync add their problems
 * to the same error dictionary, so one validation response can list every problem at once. Only
 * when that dictionary stays empty is the purchase written, together with its lines, its receipt
 * stock movements and the PharmacyBatches sync, in a single SaveChangesAsync call. The lookup
 * endpoints load the matching purchase lines and then group, pick the latest row and sort in
 * memory.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Suppliers;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Purchases;

/// <summary>
/// Receiving stock. A purchase is what arrived from a supplier: supplier + receiving shop +
/// line items (product, quantity, order price) + date + optional supplier reference/note.
/// Saving it puts the stock in that shop and writes one "received" stock movement per product.
///
/// Access: list/read/create/update, last-cost and the buying trays need "Purchases"; a
/// product's buying prices need "Products". A new purchase is recorded in the logged-in
/// user's shop.
/// </summary>
public static partial class PurchaseEndpoints
{
    /// <summary>
    /// Upper bound checked in Validate; a request with 301 lines is refused with a "lines" error,
    /// although each of its lines is still checked too.
    /// </summary>
    private const int MaxLines = 300;
    /// <summary>
    /// Compared with today's date taken in the request date's own offset, so a day exactly 3660
    /// days back passes and 3661 days back is refused.
    /// </summary>
    private const int MaxBackdateDays = 3660; // ~10 years of back-dating
    private const int TrayCap = 20; // chips in the often-bought strip

    /// <summary>
    /// Every route in the /purchases group needs the "Purchases" permission. Only the buying-prices
    /// route, which is mapped on the app itself rather than on the group, is guarded by "Products".
    /// The builder is returned so that registrations can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPurchaseEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/purchases");

        group.MapGet("/", GetAll).RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapGet("/{id:guid}", GetPurchaseAsync).RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapPost("/", CreatePurchaseAsync).RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapPut("/{id:guid}", UpdatePurchaseAsync).RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapGet("/last-cost", GetLastCostAsync).RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapGet("/often-bought", GetOftenBoughtAsync).RequireAuthorization(AuthPolicies.Permission("Purchases"));
        group.MapGet("/running-low", RunningLow).RequireAuthorization(AuthPolicies.Permission("Purchases"));

        // Filled by the Products form. Lists cost history, so it travels with Products.
        app.MapGet("/products/{id:guid}/buying-prices", GetBuyingPricesAsync)
            .RequireAuthorization(AuthPolicies.Permission("Products"));

        return app;
    }

    /// <summary>
    /// An unknown id gives 404 with an error message; a found purchase is shaped for the client by
    /// ToResponseAsync.
    /// </summary>
    private static async Task<IResult> GetPurchaseAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var purchase = await LoadAsync(db, id, cancellationToken: cancellationToken);
        return purchase is null
            ? TypedResults.NotFound(new { error = "Purchase not found." })
            : TypedResults.Ok(await ToResponseAsync(db, purchase, cancellationToken));
    }

    private static async Task<IResult> CreatePurchaseAsync(
        SavePurchaseRequest request, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // ShopContext.ForWriteAsync supplies the shop that the new purchase goes to; when it
        // returns an error result, that result is sent back unchanged and nothing else runs.
        var (shopId, scopeError) = await ShopContext.ForWriteAsync(http, db, cancellationToken);
        if (scopeError is not null) return scopeError;

        var errors = new Dictionary<string, string[]>();
        var fields = Validate(request, errors);
        // Returning here lets the later steps read ProductId, Quantity and UnitCost of every line
        // with the null-forgiving operator.
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // A missing supplier and an inactive supplier get the same message; it is only recorded
        // here and reported together with any line errors at the next check.
        var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId, cancellationToken);
        if (supplier is null || !supplier.IsActive)
            errors["supplierId"] = ["The selected supplier does not exist or is inactive."];

        var now = DateTimeOffset.UtcNow;

        // The Id is a version 7 Guid created before the lines are built, so each line can carry it
        // as PurchaseId. PurchaseDate goes through BusinessTime: a purchase dated today keeps the
        // current instant, and a back-dated one is set to noon of its day.
        var purchase = new Purchase
        {
            Id = Guid.CreateVersion7(),
            SupplierId = request.SupplierId!.Value,
            ShopId = shopId,
            UserId = CurrentUser.Id(http),
            PurchaseDate = BusinessTime(fields.Date, now),
            Reference = fields.Reference,
            Note = fields.Note,
            CreatedAt = now,
            UpdatedAt = now
        };

        var lines = await BuildLinesAsync(db, purchase.Id, request.Lines, errors, cancellationToken);
        // ApplySellingPricesAsync changes tracked product entities, so an accepted price change is
        // only stored by the SaveChangesAsync call further down.
        await ApplySellingPricesAsync(db, http, request.Lines, errors, cancellationToken);

        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // The total is the sum of the line totals, which are already rounded; lines of 2 × 1.25
        // and 3 × 0.50 give 2.50 + 1.50 = 4.00.
        purchase.Total = lines.Sum(l => l.LineTotal);

        // The purchase, its lines, its movements and the batch sync are saved by one
        // SaveChangesAsync inside this transaction and then committed together.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        db.Purchases.Add(purchase);
        foreach (var line in lines)
        {
            db.PurchaseLines.Add(line);
            // Each line is added to the DbSet and to purchase.Lines, so the purchase held in
            // memory also holds its lines.
            purchase.Lines.Add(line);
        }

        // supplier is non-null here because a null or inactive supplier put an error in the
        // dictionary, and the method returned at the previous check. Every movement of this
        // purchase shares this one description.
        var describe = Describe(supplier!.Name, purchase.Reference);
        // Movements are written per distinct product, not per line: two lines of the same product
        // with 2 and 3.5 units give one movement of 5.5. CreatedAt is the purchase date, so a
        // back-dated receipt is placed on that day.
        foreach (var (productId, quantity) in QuantitiesByProduct(lines))
        {
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(),
                ProductId = productId,
                Type = StockMovementType.Receipt,
                ReasonCode = StockReasons.Purchase.Code,
                Quantity = quantity,
                Reason = describe,
                PurchaseId = purchase.Id,
                ShopId = purchase.ShopId,
                UserId = CurrentUser.Id(http),
                CreatedAt = purchase.PurchaseDate
            });
        }

        // The same built lines, with their batch numbers and expiry dates, go to the batch sync
        // before the single save.
        await PharmacyBatches.SyncPurchaseAsync(db, purchase.Id, purchase.ShopId, lines, now,
            cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The purchase is loaded again after the commit, so the response is built from what was
        // stored.
        var saved = await LoadAsync(db, purchase.Id, cancellationToken: cancellationToken);
        return TypedResults.Created($"/purchases/{purchase.Id}", await ToResponseAsync(db, saved!, cancellationToken));
    }

    /// <summary>
    /// Update keeps the purchase's id and shop. It rebuilds the lines from the request, matches
    /// them to the stored rows by position, adjusts the receipt movements and batches, and saves
    /// once. It answers 409 when the version the client sent no longer matches the stored one.
    /// </summary>
    private static async Task<IResult> UpdatePurchaseAsync(
        Guid id, SavePurchaseRequest request, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // The purchase is loaded with tracking, so the field changes, removed lines and added
        // lines on current are picked up by SaveChangesAsync.
        var current = await LoadAsync(db, id, tracking: true, cancellationToken: cancellationToken);
        if (current is null) return TypedResults.NotFound(new { error = "Purchase not found." });

        // The purchase stays in the shop it was received in.
        var shopId = current.ShopId;

        var errors = new Dictionary<string, string[]>();
        var fields = Validate(request, errors);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // A purchase may only be saved against an active supplier.
        var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId, cancellationToken);
        if (supplier is null || !supplier.IsActive)
        {
            errors["supplierId"] =
                ["The selected supplier does not exist or is inactive."];
        }

        // The lines are built with fresh Ids against the existing purchase id; the reconcile loop
        // below swaps in stored Ids where the line numbers match.
        var lines = await BuildLinesAsync(db, current.Id, request.Lines, errors, cancellationToken);
        await ApplySellingPricesAsync(db, http, request.Lines, errors, cancellationToken);

        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        var now = DateTimeOffset.UtcNow;
        current.SupplierId = request.SupplierId!.Value;
        current.ShopId = shopId;
        current.PurchaseDate = BusinessTime(fields.Date, now);
        current.Reference = fields.Reference;
        current.Note = fields.Note;
        current.Total = lines.Sum(l => l.LineTotal);
        current.UpdatedAt = now;
        // The version the client loaded is what the save is checked against, so a stale edit is refused.
        if (request.Version is { } version) db.Entry(current).Property(p => p.Version).OriginalValue = version;

        try
        {
            // Reconcile the lines rather than replacing them wholesale: an existing row keeps
            // its identity and takes its new values; a new line is inserted; a row the request
            // no longer names is removed.
            foreach (var line in lines)
            {
                // Matching is by the 1-based request position. If the first of three stored lines
                // is dropped, stored rows 1 and 2 are overwritten with the two remaining lines and
                // row 3 is deleted.
                var match = current.Lines.FirstOrDefault(old => old.LineNumber == line.LineNumber);
                if (match is not null) line.Id = match.Id;
            }

            // Each key is unique because line numbers are distinct, so no two built lines receive
            // the same stored Id.
            var byId = lines.ToDictionary(l => l.Id);
            // ToList takes a snapshot of the rows to delete before any Remove call, so the loop
            // does not enumerate a collection that may change.
            foreach (var line in current.Lines.Where(l => !byId.ContainsKey(l.Id)).ToList())
                db.PurchaseLines.Remove(line);

            // Rows marked for deletion fail the TryGetValue check and are skipped. The other rows
            // keep their Id and LineNumber and take every other value from their matching built
            // line.
            foreach (var existing in current.Lines)
            {
                if (!byId.TryGetValue(existing.Id, out var replacement)) continue;
                existing.ProductId = replacement.ProductId;
                existing.Sku = replacement.Sku;
                existing.ProductName = replacement.ProductName;
                existing.Quantity = replacement.Quantity;
                existing.UnitCost = replacement.UnitCost;
                existing.LineTotal = replacement.LineTotal;
                existing.BatchNumber = replacement.BatchNumber;
                existing.ExpiryDate = replacement.ExpiryDate;
            }
            // Built lines whose Id matches no stored row are those past the old line count; they
            // are added to the navigation and inserted on save.
            foreach (var line in lines.Where(l => !current.Lines.Any(old => old.Id == l.Id)))
                current.Lines.Add(line);

            var receiptReference = Describe(supplier!.Name, current.Reference);
            // The receipt movements are adjusted with the rebuilt lines, the new reference text,
            // the editing user and the current time, before the single save.
            await AdjustReceiptMovementsAsync(db, current.Id, lines, receiptReference,
                CurrentUser.Id(http), now, cancellationToken);

            await PharmacyBatches.SyncPurchaseAsync(db, current.Id, current.ShopId, lines, now,
                cancellationToken);

            // When the version check fails, the save throws DbUpdateConcurrencyException, and the
            // client gets the 409 from ChangedConflict instead of an overwrite.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException) { return ChangedConflict(); }

        var saved = await LoadAsync(db, current.Id, cancellationToken: cancellationToken);
        return TypedResults.Ok(await ToResponseAsync(db, saved!, cancellationToken));
    }

    /// <summary>
    /// The last order price for a product — what pre-fills the price on a new purchase line.
    /// It carries <c>supplierId</c>'s own last price (when given) and the most recent price from any
    /// supplier, each with its date, so the client can fall back from one to the other.
    /// </summary>
    private static async Task<IResult> GetLastCostAsync(
        Guid productId, Guid? supplierId, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Guid.Empty is refused as a validation problem instead of being looked up as a product.
        if (productId == Guid.Empty)
            return TypedResults.ValidationProblem(new Dictionary<string, string[]>
            {
                ["productId"] = ["Give the product."]
            });

        // Takes the product's newest line by purchase date, with ties broken by purchase Id
        // descending. A null forSupplier drops the supplier filter, so one helper serves both
        // lookups. The result is null when no line matches.
        Task<LastCost?> LastAsync(Guid? forSupplier) =>
            (from line in db.PurchaseLines.AsNoTracking()
             join purchase in db.Purchases.AsNoTracking() on line.PurchaseId equals purchase.Id
             where line.ProductId == productId
             where forSupplier == null || purchase.SupplierId == forSupplier
             orderby purchase.PurchaseDate descending, purchase.Id descending
             select new LastCost(line.UnitCost, purchase.PurchaseDate, purchase.Supplier.Name))
            .FirstOrDefaultAsync(cancellationToken);

        // The supplier's own last price, and the latest price from any supplier; either may be null.
        var fromSupplier = supplierId is null ? null : await LastAsync(supplierId);
        // When no supplierId is given, only this query runs. When the given supplier was the
        // latest to sell the product, both lookups return the same row.
        var any = await LastAsync(null);

        // Each price and date is null when its lookup found nothing, so the client can tell "never
        // bought" apart from a price of zero.
        return TypedResults.Ok(new LastCostResponse(
            fromSupplier?.UnitCost, fromSupplier?.Date, any?.UnitCost, any?.SupplierName, any?.Date));
    }

    /// <summary>
    /// Row shape of LastAsync; SupplierName is read through the purchase's Supplier navigation
    /// inside the query.
    /// </summary>
    private sealed record LastCost(decimal UnitCost, DateTimeOffset Date, string SupplierName);

    // What each supplier has charged for one product: the last price (with its purchase), the
    // lowest, and how many purchases; cheapest last price first.
    private static async Task<IResult> GetBuyingPricesAsync(
        Guid id, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Every purchase line of the product is loaded with its purchase data, and the grouping
        // below runs in memory.
        var rows = await (from line in db.PurchaseLines.AsNoTracking()
                          join purchase in db.Purchases.AsNoTracking() on line.PurchaseId equals purchase.Id
                          where line.ProductId == id
                          select new
                          {
                              purchase.Id, purchase.Number, purchase.PurchaseDate, purchase.SupplierId,
                              SupplierName = purchase.Supplier.Name, line.UnitCost
                          })
            .ToListAsync(cancellationToken);

        // For each supplier, the last price comes from the newest purchase date, with ties broken
        // by the higher Number. The lowest price covers all of that supplier's lines, and the
        // count is of distinct purchases. Buying at 3.20, then 4.00, then most recently 3.50 on
        // three purchases gives last 3.50, lowest 3.20, count 3. A product never bought gives an
        // empty list.
        return TypedResults.Ok(rows.GroupBy(r => r.SupplierId).Select(g =>
            {
                var last = g.OrderByDescending(r => r.PurchaseDate).ThenByDescending(r => r.Number).First();
                return new BuyingPriceResponse(g.Key, last.SupplierName, last.UnitCost, last.PurchaseDate,
                    last.Number, g.Min(r => r.UnitCost), g.Select(r => r.Id).Distinct().Count());
            })
            .OrderBy(p => p.LastUnitCost).ThenBy(p => p.SupplierName)
            .ToList());
    }

    /// <summary>
    /// A selling price keyed on a purchase line is written to the product's catalogue price.
    /// Only someone who may edit products can change it; lines whose product was not found or
    /// whose price did not change are left alone.
    /// </summary>
    private static async Task ApplySellingPricesAsync(DaltanoDbContext db, HttpContext http,
        IReadOnlyList<PurchaseLineRequest> requests, Dictionary<string, string[]> errors,
        CancellationToken ct)
    {
        // Indexes are taken from the full request list before filtering, so each error key points
        // at the client's line position.
        var wanted = requests.Select((l, i) => (Line: l, Index: i))
            .Where(t => t.Line.SellingPrice is not null).ToList();
        if (wanted.Count == 0) return;

        // ProductId is non-null because Validate stopped any line without one. The products are
        // loaded with tracking, so setting UnitPrice marks them modified for the caller's save.
        var ids = wanted.Select(t => t.Line.ProductId!.Value).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        foreach (var (line, i) in wanted)
        {
            var price = line.SellingPrice!.Value;
            // A missing product is skipped here because BuildLinesAsync already records "Product
            // not found." for that line.
            if (!products.TryGetValue(line.ProductId!.Value, out var product)) continue;
            // An unchanged price is skipped before the range and permission checks, so sending the
            // current price back needs no Products permission. When two lines name one product
            // with different prices, the later line compares against the price the earlier one
            // set, and the last accepted price stays.
            if (product.UnitPrice == price) continue;

            if (price < 0 || !Money.HasAtMostTwoDecimals(price))
            {
                errors[$"lines[{i}].sellingPrice"] = ["Selling price: zero or more, at most 2 decimal places."];
                continue;
            }
            // An admin passes without holding the Products permission.
            if (!CurrentUser.IsAdmin(http) && !CurrentUser.Has(http, "Products"))
            {
                errors[$"lines[{i}].sellingPrice"] =
                    [$"Only someone who may edit products can change the selling price of \"{product.Name}\"."];
                continue;
            }

            product.UnitPrice = price;
        }
    }

    /// <summary>
    /// Products most often bought from the supplier over the last 120 days, for the buying
    /// screen's tray. A supplier with no purchases yet shows the empty state. </summary>
    private static async Task<IResult> GetOftenBoughtAsync(Guid supplierId, DaltanoDbContext db,
        CancellationToken ct)
    {
        // The window is a rolling 120 days back from the current UTC instant, compared with the
        // stored purchase date.
        var since = DateTimeOffset.UtcNow.AddDays(-120);

        // Services and inactive products are filtered out in the query, the same products
        // BuildLinesAsync refuses on a purchase line.
        var rows = await (from line in db.PurchaseLines.AsNoTracking()
                          join p in db.Purchases.AsNoTracking() on line.PurchaseId equals p.Id
                          join product in db.Products.AsNoTracking() on line.ProductId equals product.Id
                          where p.SupplierId == supplierId && p.PurchaseDate >= since
                          where !product.IsService
                          where product.IsActive
                          select new
                          {
                              product.Id, product.ProductNumber, product.Name, product.UnitPrice,
                              PurchaseId = p.Id, p.PurchaseDate, p.Number, line.UnitCost
                          })
            .ToListAsync(ct);

        // Counted in purchases, not lines; the price is the one paid on the latest of them.
        return TypedResults.Ok(rows.GroupBy(r => r.Id).Select(g =>
            {
                // The newest row by purchase date, then by Number, supplies the product number,
                // name, last cost and current UnitPrice. Products are ranked by distinct
                // purchases, then by name, and cut to TrayCap, so 25 qualifying products give the
                // top 20.
                var last = g.OrderByDescending(r => r.PurchaseDate).ThenByDescending(r => r.Number).First();
                return new OftenBoughtResponse(g.Key, last.ProductNumber, last.Name,
                    g.Select(r => r.PurchaseId).Distinct().Count(), last.UnitCost, last.UnitPrice);
            })
            .OrderByDescending(r => r.TimesBought).ThenBy(r => r.Name)
            .Take(TrayCap)
            .ToList());
    }

    // --- shared ---

    private static Fields Validate(SavePurchaseRequest request, Dictionary<string, string[]> errors)
    {
        // Clean turns blank text into null and trims the rest, so a reference of spaces is stored
        // as null and the length limits apply to the trimmed text.
        var reference = Clean(request.Reference);
        var note = Clean(request.Note);
        // A null Lines list is treated as empty, which gives the "Add at least one item." error.
        var requestedLines = request.Lines ?? Array.Empty<PurchaseLineRequest>();

        if (request.SupplierId is null) errors["supplierId"] = ["Choose the supplier."];

        // Without a sent date, date falls back to now only so the code below has a value; the
        // purchaseDate error is still set.
        var date = request.PurchaseDate ?? DateTimeOffset.UtcNow;
        var now = DateTimeOffset.UtcNow;
        // Today is the current instant seen in the request date's own offset, so a client at
        // +10:00 just after local midnight is not refused for a day that UTC still sees as
        // tomorrow.
        var today = now.ToOffset(date.Offset).Date;
        if (request.PurchaseDate is null)
        {
            errors["purchaseDate"] = ["Choose the purchase date."];
        }
        else if (date.Date > today)
        {
            errors["purchaseDate"] = ["The purchase date cannot be in the future."];
        }
        else if (date.Date < today.AddDays(-MaxBackdateDays))
        {
            errors["purchaseDate"] = [$"The purchase date is too far in the past."];
        }

        if (requestedLines.Count == 0)
            errors["lines"] = ["Add at least one item."];
        else if (requestedLines.Count > MaxLines)
            errors["lines"] = [$"A purchase can have at most {MaxLines} lines."];

        for (var i = 0; i < requestedLines.Count; i++)
        {
            var line = requestedLines[i];
            if (line.ProductId is null)
                errors[$"lines[{i}].productId"] = ["Product is required."];

            // Quantity must be above zero and pass HasAtMostThreeDecimals. Unit cost must pass
            // HasAtMostTwoDecimals, and a cost of zero is accepted.
            if (line.Quantity is null || line.Quantity <= 0m)
                errors[$"lines[{i}].quantity"] = ["Quantity must be more than zero."];
            else if (!Money.HasAtMostThreeDecimals(line.Quantity.Value))
                errors[$"lines[{i}].quantity"] = ["Quantity can have at most 3 decimal places."];

            if (line.UnitCost is null || line.UnitCost < 0m)
                errors[$"lines[{i}].unitCost"] = ["Order price is required and cannot be negative."];
            else if (!Money.HasAtMostTwoDecimals(line.UnitCost.Value))
                errors[$"lines[{i}].unitCost"] = ["Order price can have at most 2 decimal places."];
        }

        // The limits come from Purchase constants and apply to the trimmed text.
        if (reference is not null && reference.Length > Purchase.ReferenceMaxLength)
            errors["reference"] = [$"Reference must be at most {Purchase.ReferenceMaxLength} characters."];

        if (note is not null && note.Length > Purchase.NoteMaxLength)
            errors["note"] = [$"Note must be at most {Purchase.NoteMaxLength} characters."];

        // Fields is returned even when errors exist, so callers must check the dictionary. Date is
        // still the requested day in its own offset; BusinessTime turns it into the stored
        // instant.
        return new Fields(date, reference, note);
    }

    private static async Task<List<PurchaseLine>> BuildLinesAsync(
        DaltanoDbContext db, Guid purchaseId, IReadOnlyList<PurchaseLineRequest> requests,
        Dictionary<string, string[]> errors, CancellationToken cancellationToken)
    {
        // The products are fetched in one query over the distinct ids, without tracking, because
        // only their values are copied onto the lines.
        var productIds = requests.Select(l => l.ProductId!.Value).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        var lines = new List<PurchaseLine>();
        // Only valid lines are added, so an invalid one leaves a gap in the line numbers, but it
        // also leaves an error that makes the caller return before the list is used.
        for (var i = 0; i < requests.Count; i++)
        {
            var req = requests[i];
            if (!products.TryGetValue(req.ProductId!.Value, out var product))
            {
                errors[$"lines[{i}].productId"] = ["Product not found."];
            }
            else if (product.IsService)
            {
                errors[$"lines[{i}].productId"] = ["\"" + product.Name + "\" is a service and has no stock."];
            }
            else if (!product.IsActive)
            {
                errors[$"lines[{i}].productId"] = ["\"" + product.Name + "\" is inactive. Activate it in Products first."];
            }
            else
            {
                // LineNumber is the 1-based request position that Update matches on. Sku and name
                // are copied from the product as it is now. The batch number is trimmed, blank
                // becomes null, and it is cut to 50 characters.
                lines.Add(new PurchaseLine
                {
                    Id = Guid.CreateVersion7(),
                    PurchaseId = purchaseId,
                    LineNumber = i + 1,
                    ProductId = product.Id,
                    Sku = product.Sku,
                    ProductName = product.Name,
                    Quantity = req.Quantity!.Value,
                    UnitCost = req.UnitCost!.Value,
                    LineTotal = Money.Round(req.Quantity.Value * req.UnitCost.Value),
                    BatchNumber = req.BatchNumber?.Trim() is { Length: > 0 } batch ? batch[..Math.Min(batch.Length, 50)] : null,
                    ExpiryDate = req.ExpiryDate
                });
            }
        }

        return lines;
    }

    /// <summary>
    /// Gives one entry per product with its summed quantity; lines of 2 and 3.5 for one product
    /// give 5.5.
    /// </summary>
    private static Dictionary<Guid, decimal> QuantitiesByProduct(IEnumerable<PurchaseLine> lines) =>
        lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

    /// <summary>
    /// Maps a business-timezone calendar day to a stable point in time: noon
    /// in the chosen day's own offset. A back-dated day becomes noon of that
    /// day; the current day keeps <paramref name="now"/>.
    /// </summary>
    private static DateTimeOffset BusinessTime(DateTimeOffset chosenDay, DateTimeOffset now)
    {
        // A day that is not today, with offset +02:00, becomes 12:00 at +02:00 and is returned as
        // 10:00 UTC. Today in that offset returns now unchanged, so same-day receipts keep their
        // real time order.
        var today = now.ToOffset(chosenDay.Offset).Date;
        if (chosenDay.Date == today) return now;
        var noon = new DateTimeOffset(chosenDay.Date.AddHours(12), chosenDay.Offset);
        return noon.ToUniversalTime();
    }

    /// <summary>
    /// The supplier name "North" with reference "A-17" gives "North, ref A-17". Text longer than
    /// ReasonMaxLength loses its end.
    /// </summary>
    private static string Describe(string supplierName, string? reference)
    {
        var text = reference is null ? supplierName : supplierName + ", ref " + reference;
        return text.Length <= StockMovement.ReasonMaxLength ? text : text[..StockMovement.ReasonMaxLength];
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returned only by the concurrency catch in UpdatePurchaseAsync.
    /// </summary>
    private static IResult ChangedConflict() => TypedResults.Conflict(new
    {
        error = "This purchase was changed by someone else. Open it again and redo your changes."
    });
}
