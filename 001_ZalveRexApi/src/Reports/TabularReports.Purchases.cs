/*
 * Builds the purchases report for a period, for one shop or all of them. It loads a summary per
 * purchase: supplier name, number of lines, total and summed payments. It groups these by supplier
 * in name order and emits, for each supplier, a header row, one row per purchase and a subtotal
 * row. A grand total row closes the table.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Purchases;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    public static async Task<ReportTable> Purchases(DaltanoDbContext db, ReportInfo info, Period period, CancellationToken ct)
    {
        // The date filter is half-open: FromUtc is included and ToUtc is excluded. Payments are
        // summed as nullable, so a purchase with no payments gives null, which is coalesced to 0.
        var docs = await db.Purchases.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(p => p.PurchaseDate >= period.FromUtc && p.PurchaseDate < period.ToUtc)
            .Select(p => new
            {
                SupplierName = p.Supplier.Name,
                p.Number,
                p.PurchaseDate,
                p.Reference,
                Items = p.Lines.Count,
                p.Total,
                Paid = p.Payments.Sum(x => (decimal?)x.Amount) ?? 0
            })
            .ToListAsync(ct);

        var rows = new List<ReportRow>();
        foreach (var supplier in docs.GroupBy(p => p.SupplierName).OrderBy(g => g.Key))
        {
            rows.Add(new ReportRow(new[] { supplier.Key, "", "", "", "", "", "" }, Style: "group"));
            // Purchases from one supplier on the same date are ordered by number.
            foreach (var p in supplier.OrderBy(p => p.PurchaseDate).ThenBy(p => p.Number))
                rows.Add(new ReportRow(new[]
                {
                    $"#{p.Number.ToString(Invariant)}",
                    period.Local(p.PurchaseDate, "yyyy-MM-dd"),
                    p.Reference ?? "",
                    p.Items.ToString(Invariant),
                    K(p.Total),
                    K(p.Paid),
                    K(p.Total - p.Paid)
                }, Style: "normal"));

            // Balance is Total minus Paid: a total of 100 with 40 paid gives 60. An overpaid
            // purchase gives a negative balance.
            rows.Add(new ReportRow(new[]
            {
                "", "", "", "Subtotal",
                K(supplier.Sum(p => p.Total)), K(supplier.Sum(p => p.Paid)),
                K(supplier.Sum(p => p.Total - p.Paid))
            }, Style: "subtotal"));
        }

        rows.Add(new ReportRow(new[] { "Total", "", "", $"{docs.Count.ToString(Invariant)} purchases",
            K(docs.Sum(p => p.Total)), K(docs.Sum(p => p.Paid)), K(docs.Sum(p => p.Total - p.Paid)) }, Style: "total"));

        return Table(info, period, new[]
        {
            L("Purchase", 1), L("Date", 1.1f), L("Reference", 1.5f), R("Items", 0.9f), R("Total", 1.3f), R("Paid", 1.3f), R("Balance", 1.3f)
        }, rows, new[] { "Paid and Balance are as at today, including payments made after the period." });
    }
}
