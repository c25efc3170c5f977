/*
 * Builds a daily cash-flow table for a period, setting money received from customers (split by
 * payment method) against money paid to suppliers, with a net per day and a closing totals row.
 * Both payment sets are read untracked, filtered to the period's shop unless it covers all shops,
 * and limited to a half-open UTC range, then grouped by local calendar day.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Purchases;
using ZalveRex.Api.Sales;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    // ---- 1) Payments received and paid out ----
    public static async Task<ReportTable> Payments(ReportInfo info, Period period, DaltanoDbContext db, CancellationToken ct)
    {
        var received = await db.SalePayments.AsNoTracking()
            .Where(p => period.AllShops || p.ShopId == period.ShopId)
            .Where(p => p.ReceivedAt >= period.FromUtc && p.ReceivedAt < period.ToUtc)
            .Select(p => new { p.ReceivedAt, p.Method, p.Amount })
            .ToListAsync(ct);

        var paid = await db.SupplierPayments.AsNoTracking()
            .Where(p => period.AllShops || p.ShopId == period.ShopId)
            .Where(p => p.PaidAt >= period.FromUtc && p.PaidAt < period.ToUtc)
            .Select(p => new { p.PaidAt, p.Amount })
            .ToListAsync(ct);

        // Days are taken in the client's time zone (the period's offset), not UTC.
        var receivedByDay = received.ToLookup(p => p.ReceivedAt.ToOffset(period.Offset).Date);
        var paidOutByDay = paid.ToLookup(p => p.PaidAt.ToOffset(period.Offset).Date);
        // Only days with at least one payment either way get a row; the union keeps each day once,
        // and Order sorts them earliest first.
        var days = receivedByDay.Select(g => g.Key).Union(paidOutByDay.Select(g => g.Key)).Order().ToList();

        var rows = days.Select(day =>
        {
            // A lookup gives an empty sequence for a missing key, so a day with only supplier
            // payments shows zero received instead of failing.
            var rec = receivedByDay[day];
            // If payments use a method other than these three, they count in Received but in no
            // method column, so the columns would not add up to Received.
            decimal Of(PaymentMethod method) => rec.Where(p => p.Method == method).Sum(p => p.Amount);
            var receivedTotal = rec.Sum(p => p.Amount);
            var paidTotal = paidOutByDay[day].Sum(p => p.Amount);
            return new ReportRow(new[]
            {
                day.ToString("ddd, dd MMM yyyy"), K(Of(PaymentMethod.Cash)), K(Of(PaymentMethod.MobileMoney)),
                K(Of(PaymentMethod.Card)), K(receivedTotal), K(paidTotal), K(receivedTotal - paidTotal)
            });
        }).ToList();

        // Totals are summed from the raw lists, not the day rows. Net is received minus paid: 500
        // received and 200 paid gives 300.
        rows.Add(new ReportRow(new[]
        {
            "Total",
            K(received.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount)),
            K(received.Where(p => p.Method == PaymentMethod.MobileMoney).Sum(p => p.Amount)),
            K(received.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount)),
            K(received.Sum(p => p.Amount)),
            K(paid.Sum(p => p.Amount)),
            K(received.Sum(p => p.Amount) - paid.Sum(p => p.Amount))
        }, "total"));

        // Column order must match the cell order built above.
        return Table(info, period,
            new[] { L("Date", 1.8f), R("Cash", 1.3f), R("Mobile money", 1.3f), R("Card", 1.3f), R("Received", 1.4f), R("Paid to suppliers", 1.5f), R("Net", 1.3f) },
            rows,
            notes: new[] { "Received includes payments on earlier credit sales. Paid to suppliers is all methods.",
                              "Other money paid out (expenses) is not recorded yet." });
    }
}
