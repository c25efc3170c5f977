using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Reports;

/// <summary>
/// The definitions of the tabular reports: who owes us, what we owe, and the rest.
/// Each is a table of figures for a chosen period, read straight off the records and grouped
/// and totalled in memory.
/// </summary>
public static partial class TabularReports
{
    // ---- Debtors (who owes us), creditors (what we owe) ---------------------------

    public static async Task<ReportTable> DebtorAgeingAsync(ReportInfo info, Period period, DaltanoDbContext db, CancellationToken ct)
    {
        // Loads only named customers' sales whose net total (after returns) exceeds what has been
        // paid. The nullable cast makes a sale with no payments sum to 0 instead of null.
        var sales = await db.Sales.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId) // named with an unpaid balance
            .Where(s => s.CustomerId != null)
            .Select(s => new
            {
                CustomerName = s.Customer!.Name, CustomerPhone = s.Customer!.Phone, s.Number, s.CreatedAt,
                Total = s.Total - s.ReturnedTotal, Paid = s.Payments.Sum(p => (decimal?)p.Amount) ?? 0
            })
            .Where(s => s.Total > s.Paid)
            .ToListAsync(ct);

        var rows = new List<ReportRow>();
        var now = DateTimeOffset.UtcNow;
        // Groups by name and phone together, so two customers sharing a name but not a phone get
        // separate blocks.
        foreach (var g in sales.GroupBy(s => new { s.CustomerName, s.CustomerPhone }).OrderBy(g => g.Key.CustomerName))
        {
            rows.Add(new ReportRow([g.Key.CustomerName + (g.Key.CustomerPhone is null ? "" : $"  ({g.Key.CustomerPhone})"), "", "", "", "", ""], "group"));
            foreach (var s in g.OrderBy(s => s.CreatedAt))
                rows.Add(new ReportRow(["#" + s.Number.ToString(Invariant), period.Local(s.CreatedAt, "yyyy-MM-dd"),
                    ((int)(now - s.CreatedAt).TotalDays).ToString(Invariant), K(s.Total), K(s.Paid), K(s.Total - s.Paid)], "normal"));
            rows.Add(new ReportRow(["", "", "", "", "Owed", K(g.Sum(s => s.Total - s.Paid))], "subtotal"));
        }
        // Grand total sums every loaded sale, so it always equals the sum of the customer
        // subtotals.
        rows.Add(new ReportRow(["Total owed", "", "", "", "", K(sales.Sum(s => s.Total - s.Paid))], "total"));

        return Table(info, period,
            [L("Sale", 1.6f), L("Date", 1.2f), R("Days", 0.6f), R("Total", 1.2f), R("Paid", 1.2f), R("Balance", 1.2f)],
            rows, "All sales on account that are not fully paid, as at today.");
    }
}
