using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

public sealed partial class QrOrdering
{
    /// <summary>
    /// Brings each order's food status up to the kitchen's. Food orders that carry a
    /// kitchen number, are not yet served and were not left pending, declined or
    /// expired are looked up on the venue's kitchen board. Any that moved ahead are
    /// reported to the licensing service, and the refreshed order replaces the stale one.
    /// </summary>
    public async Task<List<QrOrderOut>> WithKitchenNumbers(IReadOnlyList<QrOrderOut> orders, DaltanoDbContext db, CancellationToken ct)
    {
        // Copied so refreshed orders can be swapped in by position without touching the caller's
        // list; the input order is kept.
        var rows = orders.ToList();
        var numbered = rows
            .Where(o => o.HasFood && o.KitchenNumber is not null && o.FoodStatus != "Served" &&
                o.Status is not ("Pending" or "Declined" or "Expired"))
            .ToList();
        // With nothing to check, skip the database and remote calls entirely.
        if (numbered.Count == 0)
            return rows;
        var numbers = numbered.Select(o => o.KitchenNumber!.Value).ToList();
        // One query for all kitchen numbers; numbers missing from the board are simply not
        // advanced.
        var kitchen = await db.KitchenOrders
            .AsNoTracking()
            .Where(k => numbers.Contains(k.Number))
            .Select(k => new { k.Number, k.Status })
            .ToDictionaryAsync(k => k.Number, k => k.Status.ToString(), ct);
        foreach (var order in numbered)
        {
            // Only forward moves are reported, so a kitchen status ranking at or below the order's
            // own never sends a call or rolls it back.
            if (kitchen.TryGetValue(order.KitchenNumber!.Value, out var status) && Rank(status) > Rank(order.FoodStatus))
            {
                var result = await CallAsync<QrOrderOut>(
                    HttpMethod.Post,
                    $"qr/v1/pos/orders/{order.Id}/food",
                    new QrFoodRequest(status),
                    ct);
                // A call that returns no order leaves the stale entry in place rather than
                // dropping it.
                if (result.Value is { } fresh)
                    rows[rows.IndexOf(order)] = fresh;
            }
        }
        return rows;
    }
}
