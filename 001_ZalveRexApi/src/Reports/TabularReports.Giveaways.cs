using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>
    /// Giveaways per night: a claim is a free tab line whose note starts "Giveaway: " (QR ordering),
    /// worth the product's price now. Voided lines don't count.
    /// </summary>
    private static async Task<ReportTable> GiveawaysAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // The join to Products prices each claim at today's UnitPrice, not at any price stored on
        // the line, so Worth changes whenever a product's price changes. As an inner join, it
        // drops a claim whose product row no longer exists. Voided lines never count, and the
        // window includes FromUtc but not ToUtc.
        var claims = await db.BarTabLines.AsNoTracking()
            .Where(l => l.Note != null && l.Note.StartsWith("Giveaway: ") && l.Status != TabLineStatus.Void)
            .Where(l => l.AddedAt >= period.FromUtc && l.AddedAt < period.ToUtc)
            .Join(db.BarTabs, l => l.TabId, t => t.Id, (l, t) => new { Line = l, t.ShopId })
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Join(db.Products, x => x.Line.ProductId, p => p.Id, (x, p) => new
            {
                x.Line.AddedAt, x.Line.Note, x.Line.ProductName, x.Line.Quantity, p.UnitPrice,
            })
            .ToListAsync(ct);

        // Claims are grouped by business night from NightOf, not by the calendar date of AddedAt.
        // The Note! is backed by the non-null filter above. Rows are sorted by night, then
        // giveaway name, then product.
        var rows = claims
            .GroupBy(c => (Night: ZalveRex.Api.Bar.Regulars.NightOf(c.AddedAt), Name: GiveawayName(c.Note!), c.ProductName))
            .OrderBy(g => g.Key.Night).ThenBy(g => g.Key.Name).ThenBy(g => g.Key.ProductName)
            .Select(g => new ReportRow(new[]
            {
                g.Key.Night.ToString("d MMM yyyy", Invariant), g.Key.Name, g.Key.ProductName,
                Q(g.Sum(c => c.Quantity)), K(g.Sum(c => c.Quantity * c.UnitPrice)),
            }))
            .ToList();

        // The total sums every fetched claim, not the grouped rows. It is always added last, and
        // still added with zero sums when nothing matched.
        rows.Add(new ReportRow(new[]
        {
            "Total", "", "", Q(claims.Sum(c => c.Quantity)), K(claims.Sum(c => c.Quantity * c.UnitPrice)),
        }, "total"));

        return Table(info, period,
            new[] { L("Night", 1.2f), L("Giveaway", 2f), L("Product", 2f), R("Qty", 0.7f), R("Worth", 1.2f) },
            rows,
            "Giveaways are free: Worth is what they would cost at today's prices.");
    }
}
