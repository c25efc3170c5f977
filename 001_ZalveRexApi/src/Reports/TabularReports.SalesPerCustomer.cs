/*
 * Builds a per-customer sales table for a period by loading each sale's customer name, net total
 * and payments, grouping them in memory by customer, and appending a grand-total row.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;


namespace ZalveRex.Api.Reports;

// Reports whose table is assembled in code rather than by running a SQL query.
public static partial class TabularReports
{
    public static async Task<ReportTable> SalesPerCustomerAsync(DaltanoDbContext db, ReportInfo info, Period period, CancellationToken ct)
    {
        // Keeps sales from the chosen shop, or from every shop, created in the half-open range
        // from FromUtc up to but not including ToUtc; the nullable cast makes a sale with no
        // payments count as 0 paid.
        var sales = await db.Sales
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .AsNoTracking()
            .Where(s => s.CreatedAt >= period.FromUtc && s.CreatedAt < period.ToUtc)
            .Select(s => new
            {

                CustomerName = s.Customer == null ? null : s.Customer.Name,
                Total = s.Total - s.ReturnedTotal,
                Paid = s.Payments.Sum(p => (decimal?)p.Amount) ?? 0

            })
            .ToListAsync(ct);

        // Grouping runs in memory after loading. Sales without a customer share the null key and
        // appear as one walk-in row, and the largest net total comes first.
        var groups = sales
            .GroupBy(s => s.CustomerName)
            .Select(g => new
            {
                Name = g.Key ?? "(walk-in customers)", Count = g.Count(), Total = g.Sum(s => s.Total), Paid = g.Sum(s => s.Paid)

            })
            .OrderByDescending(g => g.Total)

            .ToList();

        var rows = groups.Select(g => new ReportRow([g.Name, g.Count.ToString(Invariant), K(g.Total), K(g.Paid), K(g.Total - g.Paid)])).ToList();

        // Sums the ungrouped sales, so nets of 100 and 50 with 120 paid give a balance of 30.
        rows.Add(new(["Total", sales.Count.ToString(Invariant), K(sales.Sum(s => s.Total)), K(sales.Sum(s => s.Paid)), K(sales.Sum(s => s.Total - s.Paid))], "total"));

        return Table(info, period,

            [L("Customer", 3.0f), R("Sales", 0.7f), R("Total", 1.3f), R("Paid", 1.3f), R("Balance", 1.3f)],
            rows,
            ["Paid includes later payments on these sales. Balance is what is still owed on them today."]);
    }
}
