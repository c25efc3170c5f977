using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;

namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
    /// <summary>
    /// Moves stock by what an edit changed: per product, the edited lines' quantity against what
    /// this purchase's movements have put in so far. A product dropped from the lines is taken out again.
    /// </summary>
    private static async Task AdjustReceiptMovementsAsync(DaltanoDbContext db, Guid purchaseId,
        IEnumerable<PurchaseLine> lines, string reason, Guid? userId, DateTimeOffset now, CancellationToken ct)
    {
        var purchase = await db.Purchases.FindAsync([purchaseId], ct);
        var current = await db.StockMovements
            .Where(m => m.PurchaseId == purchaseId)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Quantity = g.Sum(m => m.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Quantity, ct);
        var wanted = QuantitiesByProduct(lines);

        foreach (var productId in current.Keys.Union(wanted.Keys))
        {
            var delta = wanted.GetValueOrDefault(productId) - current.GetValueOrDefault(productId);
            if (delta == 0) continue;
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(),
                ProductId = productId,
                Type = StockMovementType.Adjustment,
                ReasonCode = StockReasons.Purchase.Code,
                Quantity = delta,
                Reason = reason,
                PurchaseId = purchaseId,
                ShopId = purchase?.ShopId,
                UserId = userId,
                CreatedAt = now
            });
        }
    }
}
