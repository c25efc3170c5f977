/*
 * Builds the regulars report for a period. It loads the period's qualifying tabs with their paid
 * totals, and counts reward redemptions per code. It then groups the tabs by code in memory into
 * one row per regular, ranked by visits and then by spend, and ends with a total row.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>Regulars: tabs left unpaid and tabs without a paid line never count.</summary>
    public static async Task<ReportTable> Regulars(
        DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct)
    {
        // The paid sum and the paid-line count are computed per tab in the query. The count lets
        // later steps drop tabs that have no paid line.
        var tabs = await db.BarTabs.AsNoTracking()
            .Where(t => t.RegularCode != null && t.LeftUnpaidAt == null)
            .Where(t => t.OpenedAt >= period.FromUtc && t.OpenedAt < period.ToUtc)
            .Where(t => period.AllShops || t.ShopId == period.ShopId)
            .Select(t => new
            {
                Code = t.RegularCode, t.OpenedAt,
                Paid = t.Lines.Where(l => l.Status == TabLineStatus.Paid)
                              .Sum(l => l.Quantity * l.UnitPrice),
                PaidLines = t.Lines.Count(l => l.Status == TabLineStatus.Paid)
            })
            .ToListAsync(ct);
        // Redemptions are counted per code over the same time window. A code with none gets an
        // empty cell rather than zero.
        var redeemed = await db.RewardRedemptions.AsNoTracking()
            .Where(r => r.GivenAt >= period.FromUtc && r.GivenAt < period.ToUtc)
            .GroupBy(r => r.RegularCode)
            .Select(g => new { Code = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Code, g => g.Count, ct);

        // Visits counts distinct NightOf values, so two tabs on the same night give 1 visit. Ties
        // on visits fall back to higher spend.
        var rows = tabs.Where(t => t.PaidLines > 0)
            .GroupBy(t => t.Code)
            .Select(g => new
            {
                Code = g.Key!,
                Visits = g.Select(t => ZalveRex.Api.Bar.Regulars.NightOf(t.OpenedAt)).Distinct().Count(),
                Spent = g.Sum(t => t.Paid),
                Last = g.Max(t => t.OpenedAt)
            })
            .OrderByDescending(r => r.Visits)
            .ThenByDescending(r => r.Spent)
            .Select(r => new ReportRow(new[]
            {
                r.Code, r.Visits.ToString(Invariant), K(r.Spent),
                period.Local(r.Last),
                redeemed.TryGetValue(r.Code, out var n) ? n.ToString(Invariant) : ""
            }))
            .ToList();
        // The total spend re-applies the paid-line filter so it matches the rows. The rewards
        // total sums every redemption in the window, including codes with no row.
        rows.Add(new ReportRow(new[]
        {
            "Total", rows.Count + " regulars", K(tabs.Where(t => t.PaidLines > 0).Sum(t => t.Paid)),
            "", redeemed.Values.Sum().ToString(Invariant)
        }, "total"));
        // There are five columns, in the same order as each row's cells.
        return Table(info, period, new[]
        {
            L("Bar code", 1.2f), R("Visits", .8f), R("Spent", 1.2f), L("Last visit", 1.2f),
            R("Rewards given", 1)
        }, rows, new[]
        {
            "A visit is a night with a paid tab. Codes are anonymous: the customer keeps theirs on their phone."
        });
    }
}
