using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;

namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
    // ----- Running Low --------------------------------------------
    // Products you last bought from this supplier AND are now at or below
    // their reordering level, ordered by how close they are to it. For the
    // "re-order from a supplier" step.
    //
    // Products that are inactive, services, or have no reordering level are left out.
    static async Task<IResult> RunningLow(Guid supplierId, DaltanoDbContext db, HttpContext http, CancellationToken ct)
    {
        
        var shopId = ShopContext.From(http);
        
        // Products this supplier has EVER supplied.
        var boughtFromThem = await db.PurchaseLines
            .Join(db.Purchases, l => l.PurchaseId, p => p.Id,
                  (l, p) => new { l.ProductId, p.SupplierId })
                  
            .Where(x => x.SupplierId == supplierId)
            .Select(x => x.ProductId).Distinct().ToListAsync(ct);

        // Every purchase of those products, from any supplier.
        var purchaseHistory = await db.PurchaseLines
            .Where(l => boughtFromThem.Contains(l.ProductId))
            .Join(db.Purchases, l => l.PurchaseId, p => p.Id,
                  (l, p) => new { l.ProductId, p.SupplierId, p.PurchaseDate, p.CreatedAt, l.UnitCost })
            .ToListAsync(ct);

        // The three early returns each send an empty list, never a not-found result, so a supplier
        // with nothing to reorder looks the same as one never bought from.
        if (purchaseHistory.Count == 0) return Results.Ok(Array.Empty<RunningLowResponse>());

        // Keep a product only when its latest purchase was from this supplier,
        // with the cost paid then.
        var fromThem = purchaseHistory
            .GroupBy(x => x.ProductId)
            .Select(g => g.OrderByDescending(x => x.PurchaseDate).ThenByDescending(x => x.CreatedAt).First())
            .Where(x => x.SupplierId == supplierId)
            .ToDictionary(x => x.ProductId, x => x.UnitCost);

        if (fromThem.Count == 0) return Results.Ok(Array.Empty<RunningLowResponse>());

        // Keep what actually has a reordering level.
        var candidateIds = fromThem.Keys.ToList();
        // The cost shown comes from the latest purchase from this supplier, but price, name and
        // reordering level are read from the product as it is now.
        var candidates = await db.Products.AsNoTracking()
            .Where(p => candidateIds.Contains(p.Id) && p.IsActive && !p.IsService && p.ReorderLevel != null)
            .Select(p => new { p.Id, p.ProductNumber, p.Name, ReorderLevel = p.ReorderLevel!.Value, p.UnitPrice })
            .ToListAsync(ct);

        if (candidates.Count == 0) return Results.Ok(Array.Empty<RunningLowResponse>());

        // Stock held in this shop.
        var onHand = await StockLevels.GetOnHandAsync(db, candidates.Select(p => p.Id), shopId, ct);

        // Quantities sold over the last 28 days.
        var since = DateTimeOffset.UtcNow.AddDays(-28);
        // Materialised once so the sales query sends a fixed id list to the database.
        var productIds = candidates.Select(p => p.Id).ToList();
        // Sales are counted for this shop only.
        var sold = await db.SaleLines
            .Where(l => productIds.Contains(l.ProductId) && db.Sales.Any(s => s.Id == l.SaleId && s.ShopId == shopId && s.CreatedAt >= since))
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(l => l.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Qty, ct);

        var rows = candidates
            .Where(p => onHand[p.Id] <= p.ReorderLevel)
            .Select(p =>
            {
                // This indexes onHand by key with no fallback, so GetOnHandAsync must return an
                // entry for every candidate id passed to it.
                decimal stockOnHand = onHand[p.Id];
                // A product with no sale in this shop during the window shows zero sold instead of
                // being dropped.
                decimal soldInWindow = sold.TryGetValue(p.Id, out var q) ? q : 0m;
                // Suggested fills back up to the reorder level; the 28 days sold read as a weekly rate.
                return new RunningLowResponse(p.Id, p.ProductNumber, p.Name,
                    stockOnHand, p.ReorderLevel, Math.Max(0m, p.ReorderLevel - stockOnHand),
                    Math.Round(soldInWindow / 4m, 2), fromThem[p.Id], p.UnitPrice);
            })
            .OrderBy(r => r.ReorderLevel == 0 ? 1m : r.OnHand / r.ReorderLevel)  // a zero reordering level would divide by zero
            .ThenBy(r => r.Name)
            .Take(50)
            .ToList();

        // At most fifty rows are returned, so the least urgent products past that point are left
        // off.
        return Results.Ok(rows);
    }
}
