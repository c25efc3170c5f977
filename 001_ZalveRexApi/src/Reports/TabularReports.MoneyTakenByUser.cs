/*
 * Builds the money-taken-by-user report by running two grouped queries, one over sales and one
 * over payments, for the period's shop or all shops. The results are merged in memory by user id,
 * named from the user list, sorted by sales value and closed with a total row.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>Sales count, discounts, sales value and money taken by each user for the period. Every user
    /// the period's rows mention is listed; a user no longer on file is shown as "Deleted user".</summary>
    public static async Task<ReportTable> MoneyTakenByUser(DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct)
    {
        // The period is half-open: a sale created exactly at ToUtc falls into the next period.
        var sales = await db.Sales.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(s => s.CreatedAt >= period.FromUtc && s.CreatedAt < period.ToUtc)
            .GroupBy(s => s.UserId)
            .Select(g => new { UserId = g.Key, Count = g.Count(), Discount = g.Sum(s => s.DiscountTotal), Total = g.Sum(s => s.Total) })
            .ToListAsync(ct);
        // Payments are filtered by ReceivedAt, not by their sale's date, so money taken can differ
        // from sales value. A null user id is keyed as Guid.Empty.
        var taken = await db.SalePayments.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(p => p.ReceivedAt >= period.FromUtc && p.ReceivedAt < period.ToUtc)
            .GroupBy(p => p.UserId)
            .Select(g => new { UserId = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(x => x.UserId ?? Guid.Empty, x => x.Amount, ct);
        var names = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        // Users with payments but no sales still get a row, with zero count, discount and value.
        var userIds = sales.Select(s => s.UserId ?? Guid.Empty)
            .Union(taken.Keys)
            .Distinct()
            .ToList();
        // Guid.Empty, which stands for a null user id, normally has no entry, so it is shown as
        // "Deleted user".
        string NameOf(Guid id) => names.TryGetValue(id, out var n) ? n : "Deleted user";

        // Null and Guid.Empty sale groups merge into one row. Taken is 0 for a user with no
        // payments.
        var rows = userIds
            .Select(id => new { Name = NameOf(id), Count = sales.Where(x => (x.UserId ?? Guid.Empty) == id).Sum(x => x.Count), Discount = sales.Where(x => (x.UserId ?? Guid.Empty) == id).Sum(x => x.Discount), Total = sales.Where(x => (x.UserId ?? Guid.Empty) == id).Sum(x => x.Total), Taken = taken.GetValueOrDefault(id) })
            .OrderByDescending(r => r.Total)
            .Select(r => new ReportRow(new[] { r.Name, r.Count.ToString(Invariant), K(r.Discount), K(r.Total), K(r.Taken) }, "normal"))
            .ToList();

        // Totals are summed from the query results, not from the rows above.
        rows.Add(new ReportRow(new[] { "Total", sales.Sum(s => s.Count).ToString(Invariant), K(sales.Sum(s => s.Discount)), K(sales.Sum(s => s.Total)), K(taken.Values.Sum()) }, "total"));

        return Table(info, period, new ReportColumn[]
        {
            L("User", 2.5f), R("Sales", 0.8f), R("Discounts", 1.2f), R("Sales value", 1.4f), R("Money taken", 1.4f),
        }, rows, new[]
        {
            "Money taken: all payments the user received in the period, including payments on earlier credit sales.",
        });
    }
}
