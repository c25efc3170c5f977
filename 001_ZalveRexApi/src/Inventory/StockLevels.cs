using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Inventory;

/// <summary>The sellable on-hand count: the sum of a product's stock movements, counted per shop
/// when a shop is given. One query.</summary>
public static class StockLevels
{
    /// <summary>Serialize stock changes for <paramref name="productIds"/> on this database, against the
    /// two-till race: without it a sale that reads on-hand, checks it, then writes the decrement can
    /// interleave with a refund / top-up / count-correction on the same product and overwrite its
    /// write. A transaction-scoped row lock (SELECT … FOR UPDATE) per product keeps the whole
    /// read-check-write atomic; released on commit or rollback. Ids are taken in sorted order so two
    /// concurrent batches can never deadlock each other.</summary>
    public static async Task LockProductsAsync(DaltanoDbContext db,
        IEnumerable<Guid> productIds, CancellationToken cancellationToken)
    {
        // Duplicates are dropped before locking, and the sort keeps every caller taking row locks
        // in the same order.
        var ids = productIds.Distinct().Order().ToArray();
        // With no ids there is nothing to lock, so no query is sent.
        if (ids.Length == 0) return;
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM products WHERE \"Id\" = ANY({ids}) ORDER BY \"Id\" FOR UPDATE", cancellationToken);
    }

    /// <summary>On-hand per product: sum of its movements, optionally within one shop.</summary>
    public static async Task<Dictionary<Guid, decimal>> GetOnHandAsync(
        DaltanoDbContext db, IEnumerable<Guid> productIds, Guid? shopId, CancellationToken cancellationToken)
    {
        // Only distinct ids are used, so the dictionary built from them below cannot hit a
        // duplicate key.
        var ids = productIds.Distinct().ToList();

        // A null shopId matches only movements with no shop, not all shops, so a per-shop total
        // never mixes in unassigned rows.
        var rows = await db.StockMovements
            .Where(m => ids.Contains(m.ProductId) && m.ShopId == shopId)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, OnHand = g.Sum(m => m.Quantity) })
            .ToListAsync(cancellationToken);

        // Every requested id gets an entry, and products with no movements read 0 rather than
        // being absent.
        var onHand = ids.ToDictionary(id => id, _ => 0m);
        foreach (var row in rows)
            onHand[row.ProductId] = row.OnHand;
        return onHand;
    }
}
