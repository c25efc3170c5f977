/*
 * Builds the supplier payments report by loading the period's payments and turning each into a
 * row. It then appends one subtotal row per payment method and a grand total, and passes the rows
 * to Table with six column definitions. The subtotals and the total are summed in memory from the
 * same loaded list as the detail rows.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Taxes;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    public static async Task<ReportTable> SupplierPayments(DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct)
    {
        // The date filter is half-open, so a payment made exactly at ToUtc falls into the next
        // period. When AllShops is set, the shop filter is skipped.
        var payments = await db.SupplierPayments.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(p => p.PaidAt >= period.FromUtc && p.PaidAt < period.ToUtc)
            .OrderBy(p => p.PaidAt)
            .Select(p => new
            {
                p.PaidAt,
                SupplierName = p.Purchase.Supplier.Name,
                p.Purchase.Number,
                p.Method,
                p.Reference,
                p.Amount
            })
            .ToListAsync(ct);

        // A null reference becomes an empty cell. Purchase numbers get a "#" prefix and are
        // formatted invariantly.
        var rows = payments.Select(p => new ReportRow(new[]
            {
                period.Local(p.PaidAt), p.SupplierName, "#" + p.Number.ToString(Invariant), MethodName(p.Method),
                p.Reference ?? "", K(p.Amount)
            }))
            .ToList();

        // Every enum value gets a subtotal row, even a method with no payments, whose empty sum is
        // zero.
        foreach (var method in Enum.GetValues<PaymentMethod>())
            rows.Add(new ReportRow(
                new[]
                {
                    "", "", "",
                    MethodName(method), "Subtotal",
                    K(payments.Where(p => p.Method == method).Sum(p => p.Amount))
                },
                "subtotal"));

        rows.Add(new ReportRow(
            new[]
            {
                "Total", "", "", "", "",
                K(payments.Sum(p => p.Amount))
            },
            "total"));

        return Table(info, period,
            new[]
            {
                L("Date", 1.6f), L("Supplier", 2f), L("Purchase", 0.9f),
                L("Method", 1.2f), L("Reference", 1.4f), R("Amount", 1.2f)
            },
            rows,
            "One payment to a supplier can settle several purchases; each part is listed.");
    }
}
