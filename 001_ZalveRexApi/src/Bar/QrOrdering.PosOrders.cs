using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using ZalveRex.Api.Data;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

public sealed partial class QrOrdering
{
    /// <summary>The QR orders for the pos (orders + staff), server-decided.</summary>
    public async Task<IResult> PosOrdersAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var r = await OrdersAsync(ct);
        // OrdersAsync yields either a value or an error result; when the value is null the error
        // is returned as the response and nothing is synced or queried.
        if (r.Value is null)
            return r.Error!;

        var list = await WithKitchenNumbers(r.Value.Orders, db, ct);

        var (staff, showOrders) = await StaffInfoAsync(list, db, http, ct);
        // With the staff view off, orders that have another's staff entry are dropped before the
        // unpaid-tab lookup, so those customers get no open-tab times; the user's own stay.
        if (!showOrders)
            list = list.Where(o => !staff.TryGetValue(o.Id, out var s) || IsMine(http, s, db)).ToList();

        // latest left-unpaid time per QR customer of these orders
        var customers = list.Select(o => o.Customer).OfType<string>().Distinct().ToList();
        // An empty customer list skips the database query. Null QrCustomer rows are excluded, so
        // every group key is a real customer.
        Dictionary<string, DateTimeOffset> openTabs = customers.Count == 0
            ? new Dictionary<string, DateTimeOffset>()
            : (await db.BarTabs.AsNoTracking()
                .Where(t => t.QrCustomer != null && customers.Contains(t.QrCustomer)
                    && t.LeftUnpaidAt != null)
                .Select(t => new { t.QrCustomer, t.LeftUnpaidAt })
                .ToListAsync(ct))
            .GroupBy(t => t.QrCustomer)
            .ToDictionary(g => g.Key, g => g.Max(t => t.LeftUnpaidAt!.Value));

        // Only staff rows whose order survived the filter are sent.
        return Results.Ok(new QrOrdersView(
            r.Value.OrderingOpen,
            r.Value.TakingOrders,
            list,
            openTabs,
            // show off → hide the per-phone rows of the orders dropped above
            staff
                .Where(s => list.Any(o => o.Id == s.Key))
                .ToDictionary(s => s.Key, s => s.Value),
            showOrders));
    }
}
