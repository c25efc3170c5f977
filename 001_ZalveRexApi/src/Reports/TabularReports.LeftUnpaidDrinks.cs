/*
 * Builds a report of bar tabs marked left-unpaid within a period, for one shop or all shops. It
 * queries each tab with the value of its left-unpaid lines, then looks up the display names of the
 * opening and marking users in a second query. It then formats one row per tab and ends with a
 * total row.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>
    /// Drinks a customer walked out without paying for. These were already served, so their stock
    /// is already out.
    ///
    /// Reads tabs by when they were marked left-unpaid, inside the Period, with a total row.
    /// </summary>
    public static async Task<ReportTable> LeftUnpaidDrinksTable(
        DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct = default)
    {
        // The half-open range puts a tab marked exactly at ToUtc in the next period. Owed sums
        // only LeftUnpaid lines, so other lines on the same tab don't count.
        var tabs = db.BarTabs.AsNoTracking()
            .Where(t => (period.AllShops || t.ShopId == period.ShopId) &&
                        t.LeftUnpaidAt >= period.FromUtc && t.LeftUnpaidAt < period.ToUtc)
            .OrderBy(t => t.LeftUnpaidAt)
            .Select(t => new
            {
                t.LeftUnpaidAt,
                t.Number,
                t.Name,
                TableName = t.Table == null ? null : t.Table.Name,
                t.OpenedByUserId,
                t.LeftUnpaidByUserId,
                t.LeftUnpaidNote,
                Owed = t.Lines.Where(l => l.Status == TabLineStatus.LeftUnpaid)
                              .Sum(l => l.Quantity * l.UnitPrice),
            });

        var rows = await tabs.ToListAsync(ct);
        // Null ids are dropped and duplicates removed, so each user is asked for once.
        var userIds = rows.SelectMany(t => new[] { t.OpenedByUserId, t.LeftUnpaidByUserId })
            .OfType<Guid>().Distinct().ToList();

        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        // A null id or an unknown user yields an empty cell.
        string NameOf(Guid? id) => id is { } u && names.TryGetValue(u, out var n) ? n : "";
        // The table name is preferred over the tab's own name.
        var data = rows.Select(t => new ReportRow(new[]
        {
            period.Local(t.LeftUnpaidAt!.Value), "#" + t.Number.ToString(Invariant), t.TableName ?? t.Name ?? "",
            NameOf(t.OpenedByUserId), NameOf(t.LeftUnpaidByUserId), t.LeftUnpaidNote ?? "", K(t.Owed),
        })).ToList();

        var tabCount = rows.Count;
        // The total rounds the raw sum to cents, with a midpoint such as 0.125 going away from
        // zero to 0.13.
        var owed = Math.Round(rows.Sum(t => t.Owed), 2, MidpointRounding.AwayFromZero);
        // The total row is always added, so an empty period shows "0 tabs". Only a count of
        // exactly one is singular.
        data.Add(new ReportRow(new string[]
        {
            "Total", tabCount == 1 ? "1 tab" : $"{tabCount} tabs",
            "", "", "", "", K(owed),
        }, Style: "total"));

        return Table(info, period,
        [
            L("When", 1.5f), L("Tab", 0.8f), L("Table / name", 1.6f),
            L("Served by", 1.3f), L("Marked by", 1.3f), L("What happened", 2.4f), R("Not paid", 1.2f),
        ],
        data,
        ["The items were drunk, so their stock is out. If a customer comes back, Open again on their tab puts what they owe back on it."]);
    }
}
