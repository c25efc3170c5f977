/*
 * Keeps expiry-dated stock lots in step with purchases and sales. SyncPurchaseAsync rebuilds a
 * purchase's lots from its lines, TakeAsync draws sales from the soonest-expiring lots, and
 * PutBackAsync returns stock to drawn-down lots. All three only change entities tracked by the
 * context, and none of them calls SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Purchases;

namespace ZalveRex.Api.Pharmacy;

public static class PharmacyBatches
{
    public static async Task SyncPurchaseAsync(DaltanoDbContext db, Guid purchaseId, Guid? shopId, IEnumerable<PurchaseLine> lines, DateTimeOffset now, CancellationToken ct)
    {
        // Lines without an expiry date get no lot. Lines sharing product, batch and expiry are
        // summed, so two lines of 4 and 6 become one lot of 10.
        var wanted = lines.Where(l => l.ExpiryDate is not null)
            .GroupBy(l => (l.ProductId, l.BatchNumber, Exp: l.ExpiryDate!.Value))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

        var existing = await db.ProductBatches.Where(b => b.PurchaseId == purchaseId).ToListAsync(ct);
        foreach (var b in existing)
        {
            var key = (b.ProductId, b.BatchNumber, b.ExpiryDate);
            var receivedThisTime = b.ReceivedQuantity - b.Quantity; // what has already been dispensed off this lot
            // Removing each matched key leaves only lots with no existing row, and the loop at the
            // end adds those.
            if (wanted.Remove(key, out var got))
            {
                b.ReceivedQuantity = got;
                // This keeps what was already dispensed. If 10 are now wanted and 3 were
                // dispensed, Quantity becomes 7. If only 2 are wanted, Quantity becomes 0.
                b.Quantity = Math.Max(0, got - receivedThisTime);
                b.ShopId = shopId;
            }
            else if (receivedThisTime <= 0)
            {
                // This lot was dropped from the purchase and nothing was dispensed from it, so its
                // row is deleted.
                db.ProductBatches.Remove(b);
            }
            else
            {
                // This lot was dropped from the purchase but some of it was dispensed. The row is
                // kept, with its received amount equal to the dispensed amount and nothing left in
                // stock.
                b.ReceivedQuantity = receivedThisTime;
                b.Quantity = 0;
            }
        }

        foreach (var ((productId, batchNumber, expiry), qty) in wanted)
            db.ProductBatches.Add(new ProductBatch
            {
                Id = Guid.CreateVersion7(), ProductId = productId, ShopId = shopId,
                BatchNumber = batchNumber, ExpiryDate = expiry,
                ReceivedQuantity = qty, Quantity = qty,
                PurchaseId = purchaseId, ReceivedAt = now
            });
    }

    /// Draw `quantities` down from each product's soonest-expiring batches first
    /// (then the earliest received).
    public static async Task TakeAsync(DaltanoDbContext db, IReadOnlyDictionary<Guid, decimal> quantities, Guid? shopId, CancellationToken ct)
    {
        var productIds = quantities.Where(q => q.Value > 0).Select(q => q.Key).ToList();
        if (productIds.Count == 0) return;

        // The sort runs across all products. Grouping afterwards keeps each product's lots in
        // expiry order, then in order of receipt.
        var batches = await db.ProductBatches.Where(b => productIds.Contains(b.ProductId) && b.ShopId == shopId && b.Quantity > 0)
            .OrderBy(b => b.ExpiryDate).ThenBy(b => b.ReceivedAt).ToListAsync(ct);

        foreach (var group in batches.GroupBy(b => b.ProductId))
        {
            // Every group key comes from productIds, so this indexer lookup always finds a value.
            var need = quantities[group.Key];
            foreach (var b in group)
            {
                if (need <= 0) break;
                var take = Math.Min(b.Quantity, need);
                b.Quantity -= take;
                need -= take;
            }
        }
    }

    /// Put `quantities` back into each product's drawn-down batches, latest-expiring first.
    public static async Task PutBackAsync(DaltanoDbContext db, IReadOnlyDictionary<Guid, decimal> quantities, Guid? shopId, CancellationToken ct)
    {
        var productIds = quantities.Where(q => q.Value > 0).Select(q => q.Key).ToList();
        if (productIds.Count == 0) return;

        var batches = await db.ProductBatches.Where(b => productIds.Contains(b.ProductId) && b.ShopId == shopId && b.Quantity < b.ReceivedQuantity)
            .OrderByDescending(b => b.ExpiryDate).ToListAsync(ct);

        foreach (var group in batches.GroupBy(b => b.ProductId))
        {
            var need = quantities[group.Key];
            foreach (var b in group)
            {
                if (need <= 0) break;
                // Room is what was drawn from this lot, so a lot never refills beyond what it
                // received.
                var room = b.ReceivedQuantity - b.Quantity;
                var give = Math.Min(room, need);
                b.Quantity += give;
                need -= give;
            }
        }
    }
}
