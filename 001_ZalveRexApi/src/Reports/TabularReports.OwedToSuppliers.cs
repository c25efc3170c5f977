/*
 * Builds a report of unpaid purchases grouped by supplier. One query loads each purchase with its
 * summed payments and keeps only those whose total exceeds what was paid. The rows are then laid
 * out in memory as a header per supplier, one line per purchase, a supplier subtotal and a grand
 * total.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Purchases;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    public static async Task<ReportTable> OwedToSuppliers(DaltanoDbContext db, ReportInfo info, Period period, CancellationToken ct)
    {
        // The nullable cast makes a purchase with no payments sum to null, which becomes 0, so its
        // whole total counts as owed.
        var purchases = await db.Purchases
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .AsNoTracking()
            .Select(p => new
            {
                SupplierName = p.Supplier.Name,
                SupplierPhone = p.Supplier.Mobile ?? p.Supplier.Phone,
                p.Number,
                p.PurchaseDate,
                p.Reference,
                p.Total,
                Paid = p.Payments.Sum(x => (decimal?)x.Amount) ?? 0m
            })
            .Where(p => p.Total > p.Paid)
            .ToListAsync(ct);

        var rows = new List<ReportRow>();
        var now = DateTimeOffset.UtcNow;

        // Grouping on name and phone together means a supplier name seen with two different phone
        // values yields two separate groups.
        foreach (var g in purchases.GroupBy(p => new { p.SupplierName, p.SupplierPhone }).OrderBy(g => g.Key.SupplierName))
        {
            rows.Add(new ReportRow(
                [g.Key.SupplierName + (g.Key.SupplierPhone == null ? "" : "  (" + g.Key.SupplierPhone + ")"), "", "", "", "", "", ""],
                "group"));

            foreach (var p in g.OrderBy(p => p.PurchaseDate))
            {
                // Days is the whole number of days since the purchase, truncated toward zero, so
                // 2.9 days shows as 2.
                rows.Add(new ReportRow(
                    [
                        "#" + p.Number.ToString(Invariant),
                        period.Local(p.PurchaseDate, "yyyy-MM-dd"),
                        p.Reference ?? "",
                        ((int)(now - p.PurchaseDate).TotalDays).ToString(Invariant),
                        K(p.Total),
                        K(p.Paid),
                        K(p.Total - p.Paid)
                    ],
                    "normal"));
            }

            rows.Add(new ReportRow(["", "", "", "", "", "Owed", K(g.Sum(p => p.Total - p.Paid))], "subtotal"));
        }

        // With no unpaid purchases, the table still gets this total row, showing K of zero.
        rows.Add(new ReportRow(["Total owed", "", "", "", "", "", K(purchases.Sum(p => p.Total - p.Paid))], "total"));

        return Table(info, period,
            [
                L("Purchase", 1.4f),
                L("Date", 1.1f),
                L("Reference", 1.4f),
                R("Days", 0.6f),
                R("Total", 1.2f),
                R("Paid", 1.2f),
                R("Balance", 1.2f)
            ],
            rows,
            ["All purchases not fully paid, as at today."]);
    }
}
