/*
 * Builds a month-by-month turnover tax table for one shop or all shops over the period. Sales and
 * returns are loaded as date and total pairs and grouped by their yyyy-MM key from period.Local.
 * Each month's net turnover is taxed at the configured percent, and running sums feed a final
 * Total row.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    // ─────────────────────────────────────────────────────────────────────
    // Monthly turnover tax — the ZRA turnover tax works on revenue (net of
    // returns), not profit:
    //   Sales − Returns = Turnover, × rate = tax.
    // ─────────────────────────────────────────────────────────────────────
    public static async Task<ReportTable> MonthlyTurnoverTax(
        DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct)
    {
        // Sales and returns use the same filter (the shop unless AllShops, and a
        // FromUtc-inclusive, ToUtc-exclusive window), so both cover the same ground; grouping by
        // month happens in memory.
        var sales = await db.Sales.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(s => s.CreatedAt >= period.FromUtc && s.CreatedAt < period.ToUtc)
            .Select(s => new { s.CreatedAt, s.Total })
            .ToListAsync(ct);

        // Returns reduce the month they are dated in, so they pair by month
        // like everything else here.
        var returns = await db.SaleReturns.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(r => r.CreatedAt >= period.FromUtc && r.CreatedAt < period.ToUtc)
            .Select(r => new { r.CreatedAt, r.Total })
            .ToListAsync(ct);

        const decimal RATE = ZalveRex.Api.Business.TaxRules.TurnoverTaxPercent;   // rate in per cent

        // Only months holding at least one sale or return get a row; with no data the table holds
        // just the zero Total row.
        var months = sales.Select(s => period.Local(s.CreatedAt, "yyyy-MM"))
            .Concat(returns.Select(r => period.Local(r.CreatedAt, "yyyy-MM")))
            .Distinct().Order().ToList();
        var rows = new List<ReportRow>();
        decimal totalSales = 0, totalReturns = 0, totalTax = 0;
        foreach (var month in months)
        {
            var gross  = sales.Where(s => period.Local(s.CreatedAt, "yyyy-MM") == month).Sum(s => s.Total);
            var ret    = returns.Where(r => period.Local(r.CreatedAt, "yyyy-MM") == month).Sum(r => r.Total);
            var net    = gross - ret;
            // Tax is rounded per month, so the Total tax is a sum of rounded figures. For example,
            // sales 10,000 less returns 1,000 at 5% gives 9,000 × 5 / 100 = 450; returns above
            // sales give negative turnover and tax.
            var tax    = Money.Round(net * RATE / 100m);
            totalSales += gross; totalReturns += ret; totalTax += tax;
            rows.Add(new(new[] { month, K(gross), K(ret), K(net), K(tax) }));
        }
        rows.Add(new(new[] { "Total", K(totalSales), K(totalReturns), K(totalSales - totalReturns), K(totalTax) }, "total"));

        return Table(info, period,
        [
            L("Month"),
            R("Sales"), R("Returns"), R("Turnover"),
            R($"Turnover tax {RATE:0.##}%"),
        ], rows,
        [
            $"Turnover tax is {RATE:0.##}% of sales less returns (Zambia, 2025 Budget). " +
                "Check the rate, and when and how to pay, with ZRA.",
            "Choose whole months (from the 1st) so each month is complete.",
        ]);
    }
}
