/*
 * Builds the payment-types report from payments received in the period, limited to one shop unless
 * all shops are selected, and ordered by receipt time. Each payment becomes a detail row, followed
 * by one subtotal row per payment method and a grand-total row. The subtotals and the total are
 * summed in memory from the loaded list.
 */
using Microsoft.EntityFrameworkCore;

using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>
    /// «Payment types» — the tender mix: every payment received in the period, subtotals per
    /// method, with a grand total.
    /// </summary>
    public static async Task<ReportTable> PaymentTypesAsync(
        DaltanoDbContext db, ReportInfo info, Period period, CancellationToken ct)
    {
        // One row per payment received in the period (date/method/reference/amount), not per line.
        var payments = await db.SalePayments.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(p => p.ReceivedAt >= period.FromUtc && p.ReceivedAt < period.ToUtc)
            .OrderBy(p => p.ReceivedAt)
            .Select(p => new
            {
                p.ReceivedAt,
                p.Sale.Number,
                CustomerName = p.Sale.Customer != null ? p.Sale.Customer.Name : null,
                p.Method,
                p.Reference,
                p.Amount,
            })
            .ToListAsync(ct);

        // Each row has six cells, and a missing customer or reference shows as an empty string.
        var rows = payments.Select(p => new ReportRow(new[]
        {
            period.Local(p.ReceivedAt), $"#{p.Number}",
            p.CustomerName ?? "", MethodName(p.Method), p.Reference ?? "", K(p.Amount),
        })).ToList();

        // Every declared method gets a subtotal row, so a method with no payments shows a zero
        // sum.
        foreach (var method in Enum.GetValues<PaymentMethod>())
        {
            rows.Add(new ReportRow(new[]
            {
                "", "", "", MethodName(method), "Subtotal",
                K(payments.Where(p => p.Method == method).Sum(p => p.Amount)),
            }, "subtotal"));
        }
        // Summed directly from all loaded payments, not from the subtotal rows.
        rows.Add(new ReportRow(new[] { "Total", "", "", "", "", K(payments.Sum(p => p.Amount)) }, "total"));

        // These six columns must stay in the same order as the six cells each row supplies.
        return Table(info, period,
            new[]
            {
                L("Date", 1.6f), L("Sale", 0.8f), L("Customer", 2f), L("Method", 1.2f),
                L("Reference", 1.4f), R("Amount", 1.2f),
            }, rows);
    }
}
