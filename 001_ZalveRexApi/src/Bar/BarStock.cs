using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

/// <summary>
/// What a pour physically takes off the shelf. "Jameson mixer" pours in measures off a bottle of Jameson, so the
/// row carries the conversion: a barman pours and the usage file shows bottles, not "270 measures".
/// </summary>
public sealed class BarStockLink
{
    /// <summary>
    /// Poured product; GetLinksAsync builds a dictionary keyed on this, so only one link per
    /// product can exist.
    /// </summary>
    public Guid ProductId { get; set; }

    /// <summary>The bottle (or whatever the row is a unit of) the pour is taken from.</summary>
    public Guid SourceProductId { get; set; }

    /// <summary>How many pours one unit of the source yields.</summary>
    public decimal UnitsPerSource { get; set; }
}

/// <summary>What a pour does to the shelf, beyond the sale.</summary>
public static class BarStock
{
    /// <summary>The stock links of the given products, keyed by the poured product.</summary>
    public static async Task<Dictionary<Guid, BarStockLink>> GetLinksAsync(DaltanoDbContext db, IEnumerable<Guid> productIds, CancellationToken ct)
    {
        // Repeated ids are removed before the query; an empty list returns without touching the
        // database.
        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0) return [];
        return await db.BarStockLinks.AsNoTracking().Where(l => ids.Contains(l.ProductId)).ToDictionaryAsync(l => l.ProductId, l => l, ct);
    }

    /// <summary>Folds each pour to what it takes off the shelf, summing where several rows point at one bottle.</summary>
    public static Dictionary<Guid, decimal> ToStock(IEnumerable<(Guid Product, decimal Quantity)> items, IReadOnlyDictionary<Guid, BarStockLink> links)
    {
        var outTotals = new Dictionary<Guid, decimal>();
        foreach (var (product, quantity) in items)
        {
            // Linked pours become a fraction of the source rounded to six places: 3 pours at 27
            // per bottle takes 0.111111 bottles. Unlinked products count as themselves.
            var (counted, taken) = links.TryGetValue(product, out var link)
                ? (link.SourceProductId, decimal.Round(quantity / link.UnitsPerSource, 6, MidpointRounding.AwayFromZero))
                : (product, quantity);
            // Adds up totals so two pours that share a bottle land on one entry.
            outTotals[counted] = outTotals.GetValueOrDefault(counted) + taken;
        }
        return outTotals;
    }
}
