/*
 * Builds a per-product stock movement table for a period, covering every non-service product that
 * passes the period's product and category selection. Opening stock is the sum of all movements
 * before the period starts. In-period movements are summed by product and movement type, and each
 * row derives received, sold, adjusted and closing quantities from those sums.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>Stock movement per product over the period — opening, received, sold, adjusted and closing quantities.</summary>
    public static async Task<ReportTable> StockMovementSummary(ReportInfo info, Period period, DaltanoDbContext db, CancellationToken ct)
    {
        // Service products carry no stock and are dropped in SQL; the product and category filters
        // run in memory after loading, so every non-service product is fetched.
        var products = (await db.Products.AsNoTracking()
            .Where(p => !p.IsService)
            .Select(p => new { p.Id, p.Sku, p.Name, p.CategoryId })
            .ToListAsync(ct))
            .Where(p => period.Includes(p.Id, p.CategoryId))
            .ToList();

        // Products with no earlier movement in the selected shop, or in any shop when AllShops is
        // set, get no entry here.
        var openingStock = await db.StockMovements
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(m => m.CreatedAt < period.FromUtc)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Quantity = g.Sum(m => m.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Quantity, ct);

        // The window is half-open, so a movement stamped exactly at ToUtc counts toward the next
        // period's opening instead.
        var inPeriod = await db.StockMovements
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(m => m.CreatedAt >= period.FromUtc && m.CreatedAt < period.ToUtc)
            .GroupBy(m => new { m.ProductId, m.Type })
            .Select(g => new { g.Key.ProductId, g.Key.Type, Quantity = g.Sum(m => m.Quantity) })
            .ToListAsync(ct);

        // Scans the whole in-period list on each call, and a missing product and type pair sums to
        // 0.
        decimal Moved(Guid productId, StockMovementType type)
            => inPeriod.Where(m => m.ProductId == productId && m.Type == type).Sum(m => m.Quantity);

        var result = new List<ReportRow>();
        foreach (var p in products.OrderBy(p => p.Name))
        {
            // A product absent from the opening sums starts at 0.
            var opening = openingStock.GetValueOrDefault(p.Id);
            var received = Moved(p.Id, StockMovementType.Receipt);
            // Sales are negated so sold shows as positive. For example, sales summing to -5 show
            // as 5, and closing subtracts that 5 back.
            var sold = -Moved(p.Id, StockMovementType.Sale);
            var adjusted = Moved(p.Id, StockMovementType.Adjustment);
            var closing = opening + received - sold + adjusted;
            if (opening == 0 && received == 0 && sold == 0 && adjusted == 0 && closing == 0) continue;

            // Adjusted always shows its sign with up to three decimals, so 2.5 becomes "+2.5" and
            // -3 becomes "-3".
            result.Add(new ReportRow(
            [
                p.Sku, p.Name, Q(opening), Q(received), Q(sold),
                adjusted == 0 ? "0" : adjusted.ToString("+0.###;-0.###", Invariant),
                Q(closing)
            ], "normal"));
        }

        // The seven columns line up in order with the seven cells of each row.
        return Table(info, period,
        [
            L("SKU", 1.3f), L("Product", 3f),
            R("Opening", 0.9f), R("Received", 0.9f), R("Sold", 0.9f), R("Adjusted", 0.9f), R("Closing", 0.9f)
        ],
        result,
        [
            "Adjusted shows count differences and write-offs (see each product's stock history for reasons).",
            "Products with no stock and no movement in the period are left out."
        ]);
    }
}
