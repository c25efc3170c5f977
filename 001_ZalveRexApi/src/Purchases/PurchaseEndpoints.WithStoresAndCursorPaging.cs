/*
 * Registers a "/purchases" route group that requires an authenticated user, with four handlers
 * over DaltanoDbContext: a filtered, keyset-paged list, a create handler, and two read-only price
 * lookups for one product. The list sorts by PurchaseDate and then Number, both descending, and
 * its cursor carries that same pair from the last returned row, so the cursor filter and the sort
 * must change together. Creation validates in two passes, returning 400 after either one if it
 * found errors. Only then does it build the entities, call the stock helpers for each line, and
 * save once. Both price lookups join lines to purchases and treat the first row in
 * date-then-number descending order as the latest.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Common;
using ZalveRex.Api.Data;
using ZalveRex.Api.Security;
using ZalveRex.Api.Tenants;

namespace ZalveRex.Api.Purchases;

public static class PurchaseEndpoints
{
    public static RouteGroupBuilder MapPurchaseEndpoints(this WebApplication app)
    {
        // The empty-prefix group holds RequireAuthorization, so the nested "/purchases" group and
        // every endpoint on it inherit the requirement, including endpoints a caller adds to the
        // returned group.
        var protectedGroup = app.MapGroup("")
            .RequireAuthorization();

        var group = protectedGroup.MapGroup("/purchases")
            .WithTags("Purchases");

        group.MapGet("/", async (
            [AsParameters] PagingQuery query,
            DaltanoDbContext db,
            CancellationToken cancellationToken,
            DateOnly? dateFrom = null,
            DateOnly? dateTo = null,
            string? supplier = null) =>
        {
            // Date-only filters become inclusive whole-day UTC bounds: dateFrom becomes midnight
            // and dateTo becomes the last tick of its day. The DateTime is converted to
            // DateTimeOffset, and because its Kind is Utc the offset is zero.
            var dateFromUtc = dateFrom.HasValue
                ? DateTime.SpecifyKind(dateFrom.Value.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc)
                : (DateTimeOffset?)null;

            var dateToUtc = dateTo.HasValue
                ? DateTime.SpecifyKind(dateTo.Value.ToDateTime(TimeOnly.MaxValue), DateTimeKind.Utc)
                : (DateTimeOffset?)null;

            // When this returns null, no cursor filter is added and the page starts at the newest
            // purchase.
            var cursor = CursorHelper.DecodePurchaseCursor(query.Cursor);

            IQueryable<Purchase> queryable = db.Purchases.AsNoTracking();

            if (dateFromUtc.HasValue)
                queryable = queryable.Where(p => p.PurchaseDate >= dateFromUtc.Value);

            if (dateToUtc.HasValue)
                queryable = queryable.Where(p => p.PurchaseDate <= dateToUtc.Value);

            // A blank or whitespace supplier value adds no filter. Otherwise ILike gives a
            // case-insensitive substring match on the supplier's name.
            if (!string.IsNullOrWhiteSpace(supplier))
            {
                var likePattern = $"%{supplier}%";
                queryable = queryable.Where(p =>
                    EF.Functions.ILike(p.Supplier.Name, likePattern));
            }

            // Keeps only rows that come after the cursor in the descending sort: an earlier date,
            // or the same date with a smaller Number. Number breaks ties between purchases that
            // share a date.
            if (cursor is not null)
            {
                queryable = queryable.Where(p =>
                    p.PurchaseDate < cursor.PurchaseDate
                    || (p.PurchaseDate == cursor.PurchaseDate && p.Number < cursor.Number));
            }

            // The requested limit is clamped to 1..100 and defaults to 20. For example, 0 becomes
            // 1, 500 becomes 100, and an absent limit gives 20.
            var limit = query.Limit.HasValue
                ? Math.Min(Math.Max(query.Limit.Value, 1), 100)
                : 20;

            // One extra row is fetched so the handler can tell whether another page exists without
            // a count query. With limit 20, getting 21 rows back means HasMore is true.
            var limitPlusOne = limit + 1;

            var purchases = await queryable
                .OrderByDescending(p => p.PurchaseDate)
                .ThenByDescending(p => p.Number)
                .Take(limitPlusOne)
                .Select(p => new
                {
                    p.Id,
                    p.Number,
                    p.PurchaseDate,
                    p.TotalAmount,
                    p.Notes,
                    SupplierName = p.Supplier.Name
                })
                .ToListAsync(cancellationToken);

            var hasMore = purchases.Count > limit;
            // The extra row is dropped here, so at most limit items are returned.
            var pageItems = hasMore ? purchases.Take(limit).ToList() : purchases;

            // NextCursor is built from the last item of the trimmed page, not from the extra row,
            // so the next request's filter starts right after what the client has seen.
            return Results.Ok(new PurchaseListResponse
            {
                Data = pageItems.Select(p => new PurchaseListItemResponse
                {
                    Id = p.Id,
                    Number = p.Number,
                    PurchaseDate = p.PurchaseDate,
                    SupplierName = p.SupplierName,
                    TotalAmount = p.TotalAmount,
                    Notes = p.Notes
                }).ToList(),
                Meta = new PagingMetaResponse
                {
                    Limit = limit,
                    HasMore = hasMore,
                    NextCursor = hasMore
                        ? CursorHelper.EncodePurchaseCursor(pageItems[pageItems.Count - 1].PurchaseDate, pageItems[pageItems.Count - 1].Number)
                        : null
                }
            });
        })
        .WithName("ListPurchases")
        .ProducesValidationProblem()
        .Produces<PurchaseListResponse>();

        group.MapPost("/", async (
            PurchaseRequest request,
            DaltanoDbContext db,
            CancellationToken cancellationToken) =>
        {
            // Errors are collected rather than returned one at a time, so a response lists every
            // failure found in its pass.
            var validationErrors = new Dictionary<string, string[]>();

            // A null or empty list is recorded as an error, but the reference checks below still
            // run so their errors are reported in the same response.
            if (request.LineItems is null || request.LineItems.Count == 0)
            {
                validationErrors["lineItems"] = ["At least one line item is required."];
            }

            // Supplier, store and unit of measure must each exist and be active. The unit of
            // measure is given once per request and is later applied to every line.
            var supplierExists = await db.Suppliers
                .AnyAsync(s => s.Id == request.SupplierId && s.IsActive, cancellationToken);

            if (!supplierExists)
                validationErrors["supplierId"] = ["Supplier was not found or is inactive."];

            var storeExists = await db.Stores
                .AnyAsync(s => s.Id == request.StoreId && s.IsActive, cancellationToken);

            if (!storeExists)
                validationErrors["storeId"] = ["Store was not found or is inactive."];

            var uomExists = await db.UnitsOfMeasure
                .AnyAsync(u => u.Id == request.UomId && u.IsActive, cancellationToken);

            if (!uomExists)
                validationErrors["uomId"] = ["Unit of measure was not found or is inactive."];

            // This return must come before the product query, because that query and the loop
            // below read request.LineItems, which may be null here.
            if (validationErrors.Count > 0)
            {
                return Results.ValidationProblem(validationErrors);
            }

            // A single query loads the ids of the active products among those the lines reference.
            // Any id absent from this list is unknown or inactive.
            var activeProductIds = await db.Products
                .Where(p => p.IsActive && request.LineItems.Select(l => l.ProductId).Contains(p.Id))
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            // Error keys carry the line's position, such as "lineItems[2].quantity", so the client
            // can point to the failing field.
            foreach (var lineItem in request.LineItems!)
            {
                if (!activeProductIds.Contains(lineItem.ProductId))
                    validationErrors[$"lineItems[{request.LineItems.IndexOf(lineItem)}].productId"] = ["Product was not found or is inactive."];

                if (lineItem.Quantity <= 0)
                    validationErrors[$"lineItems[{request.LineItems.IndexOf(lineItem)}].quantity"] = ["Quantity must be greater than zero."];

                if (lineItem.UnitCost < 0)
                    validationErrors[$"lineItems[{request.LineItems.IndexOf(lineItem)}].unitCost"] = ["Unit cost must not be negative."];
            }

            if (validationErrors.Count > 0)
            {
                return Results.ValidationProblem(validationErrors);
            }

            // PurchaseDate defaults to the current UTC time. Number is not set here, and the
            // response reads it only after SaveChangesAsync.
            var purchase = new Purchase
            {
                Id = Guid.NewGuid(),
                PurchaseDate = request.PurchaseDate ?? DateTimeOffset.UtcNow,
                SupplierId = request.SupplierId,
                StoreId = request.StoreId,
                Notes = request.Notes
            };

            var lines = new List<PurchaseLine>();
            foreach (var item in request.LineItems!)
            {
                // LineTotal is Quantity × UnitCost; for example, 3 × 2.50 gives 7.50. UomId comes
                // from the request, not from the item.
                var line = new PurchaseLine
                {
                    Id = Guid.NewGuid(),
                    PurchaseId = purchase.Id,
                    ProductId = item.ProductId,
                    UomId = request.UomId,
                    Quantity = item.Quantity,
                    UnitCost = item.UnitCost,
                    LineTotal = item.Quantity * item.UnitCost
                };

                lines.Add(line);

                // Each stock reference combines two freshly generated Guids, so every line gets
                // its own reference string.
                var reference = $"purchase:{purchase.Id}:line:{line.Id}";

                // For each line, the duplicate-reference check runs before the stock adjustment
                // that uses the same reference.
                await StockMutationHelpers.EnsureNoDuplicateReferenceAsync(
                    db, StockMutationHelpers.PurchaseReference, reference, cancellationToken);

                // Stock for the request's store is increased by the line quantity and dated with
                // the purchase date, not the time of the request.
                await StockMutationHelpers.AdjustStockAsync(
                    db,
                    request.StoreId,
                    item.ProductId,
                    item.Quantity,
                    StockMutationHelpers.PurchaseReference,
                    reference,
                    purchase.PurchaseDate,
                    description: $"Purchase {purchase.Id}",
                    cancellationToken: cancellationToken);
            }

            purchase.Lines = lines;
            // TotalAmount repeats the per-line product, so it equals the sum of the LineTotal
            // values; for example, 7.50 + 4.00 gives 11.50.
            purchase.TotalAmount = lines.Sum(l => l.Quantity * l.UnitCost);

            db.Purchases.Add(purchase);

            // A single save persists the purchase, its lines through the Lines navigation, and any
            // changes the stock helpers left on the same context.
            await db.SaveChangesAsync(cancellationToken);

            var response = new PurchaseResponse
            {
                Id = purchase.Id,
                Number = purchase.Number,
                PurchaseDate = purchase.PurchaseDate,
                SupplierId = purchase.SupplierId,
                StoreId = purchase.StoreId,
                TotalAmount = purchase.TotalAmount,
                Notes = purchase.Notes,
                Lines = lines.Select(l => new PurchaseLineResponse
                {
                    Id = l.Id,
                    ProductId = l.ProductId,
                    Quantity = l.Quantity,
                    UnitCost = l.UnitCost,
                    LineTotal = l.LineTotal
                }).ToList()
            };

            // The Location header points at the new purchase's id.
            return Results.Created($"/purchases/{purchase.Id}", response);
        })
        .WithName("CreatePurchase")
        .ProducesValidationProblem()
        .Produces<PurchaseResponse>(StatusCodes.Status201Created);

        group.MapGet("/product/{id:guid}/buying-prices", async (
            Guid id,
            DaltanoDbContext db,
            CancellationToken cancellationToken) =>
        {
            // Lines for the product are joined to their purchases, sorted newest first, and capped
            // at 2000 rows. Older history beyond the cap is left out of the counts and minimums
            // below.
            var lines = await db.PurchaseLines
                .AsNoTracking()
                .Where(l => l.ProductId == id)
                .Join(
                    db.Purchases,
                    l => l.PurchaseId,
                    p => p.Id,
                    (l, p) => new
                    {
                        l.UnitCost,
                        SupplierId = p.SupplierId,
                        SupplierName = p.Supplier.Name,
                        p.PurchaseDate,
                        p.Number
                    })
                .OrderByDescending(x => x.PurchaseDate)
                .ThenByDescending(x => x.Number)
                .Take(2000)
                .ToListAsync(cancellationToken);

            // GroupBy keeps the input order, so g.First() is each supplier's most recent line. Min
            // and Count cover only the fetched rows. Suppliers are then sorted by last cost,
            // cheapest first.
            var grouped = lines
                .GroupBy(x => x.SupplierId)
                .Select(g =>
                {
                    var latest = g.First();
                    return new BuyingPriceResponse(
                        g.Key,
                        latest.SupplierName,
                        latest.UnitCost,
                        latest.PurchaseDate,
                        latest.Number,
                        g.Min(x => x.UnitCost),
                        g.Count());
                })
                .OrderBy(p => p.LastUnitCost)
                .ToList();

            return Results.Ok(grouped);
        })
        .WithName("GetProductBuyingPrices")
        .Produces<List<BuyingPriceResponse>>();

        group.MapGet("/product/{productId:guid}/last-cost", async (
            Guid productId,
            Guid? supplierId,
            DaltanoDbContext db,
            CancellationToken cancellationToken) =>
        {
            // This query is only composed here and runs up to twice below: once for all suppliers
            // and once filtered to the given supplier.
            var baseTrend = db.PurchaseLines
                .AsNoTracking()
                .Where(l => l.ProductId == productId)
                .Join(
                    db.Purchases,
                    l => l.PurchaseId,
                    p => p.Id,
                    (l, p) => new
                    {
                        l.UnitCost,
                        SupplierId = p.SupplierId,
                        SupplierName = p.Supplier.Name,
                        p.PurchaseDate,
                        p.Number
                    })
                .OrderByDescending(x => x.PurchaseDate)
                .ThenByDescending(x => x.Number);

            // Null when the product has never been purchased. The handler still returns 200, with
            // null fields.
            var latestTrend = await baseTrend.FirstOrDefaultAsync(cancellationToken);

            // The supplier-specific lookup runs only when supplierId is supplied. Otherwise the
            // supplier fields of the response stay null.
            var supplierTrend = supplierId.HasValue
                ? await baseTrend.Where(x => x.SupplierId == supplierId.Value).FirstOrDefaultAsync(cancellationToken)
                : null;

            var response = new LastCostResponse(
                supplierTrend?.UnitCost,
                supplierTrend?.PurchaseDate,
                latestTrend?.UnitCost,
                latestTrend?.SupplierName,
                latestTrend?.PurchaseDate);

            return Results.Ok(response);
        })
        .WithName("GetProductLastCost")
        .ProducesValidationProblem()
        .Produces<LastCostResponse>();

        return group;
    }
}
