using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Bar;

public sealed partial class QrOrdering
{
    /// <summary>
    /// Loads the QrOrderStaff rows for the given QR orders and stamps DoneAt
    /// on rows whose order has reached a terminal state (Declined, Expired,
    /// or Served with no food still pending). Each row is then enriched with
    /// its payment state from the tab lines of its round and, for staff who
    /// neither manage the floor nor wait tables, with the Following flag.
    /// </summary>
    private static async Task<(Dictionary<Guid, QrOrderStaffOut> Staff, bool ManagesFloor)> StaffInfoAsync(
        List<ZalveRex.Licensing.QrOrderOut> orders,
        DaltanoDbContext db,
        HttpContext http,
        CancellationToken ct)
    {
        var ids = orders.Select(o => o.Id).ToList();
        var rows = await db.QrOrderStaff
            .Where(o => ids.Contains(o.OrderId))
            .ToListAsync(ct);

        var now = DateTimeOffset.UtcNow;
        var changed = false;
        foreach (var row in rows.Where(r => r.DoneAt == null))
        {
            // First throws if a row's OrderId is not among the given orders; rows are loaded only
            // for these ids, so a match exists.
            var order = orders.First(o => o.Id == row.OrderId);
            var done = order.Status is "Declined" or "Expired"
                || (order.Status == "Served" && (!order.HasFood || order.FoodStatus is null or "Served"));
            if (done)
            {
                row.DoneAt = now;
                changed = true;
            }
        }
        // A single save covers every row stamped in this pass, and all share the same timestamp.
        if (changed) await db.SaveChangesAsync(ct);

        var userIds = rows
            .SelectMany(StaffUserIds)
            .OfType<Guid>()
            .Distinct().ToList();
        var names = await db.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
        var points = await db.ServingPoints.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // ToDictionary throws on a repeated OrderId, so each order must have at most one staff
        // row.
        var staff = rows.ToDictionary(r => r.OrderId, r => ToStaffOut(r, names, points));

        // Rows without a tab get no payment state, and the tab-line query is skipped when no row
        // has one.
        var tabIds = rows.Select(r => r.TabId).OfType<Guid>().Distinct().ToList();
        if (tabIds.Count > 0)
        {
            var lines = await db.BarTabLines.AsNoTracking()
                .Where(l => tabIds.Contains(l.TabId) && l.Status != TabLineStatus.Void)
                .Select(l => new { l.TabId, l.Round, l.Status, l.Quantity, l.UnitPrice })
                .ToListAsync(ct);

            foreach (var row in rows.Where(r => r.TabId != null))
            {
                var mine = lines
                    .Where(l => l.TabId == row.TabId && l.Round == row.Round)
                    .ToList();
                // Rounds with no non-voided lines keep the payment fields that ToStaffOut set.
                if (mine.Count == 0) continue;

                decimal SumLines(TabLineStatus status)
                    => mine.Where(l => l.Status == status).Sum(l => l.Quantity * l.UnitPrice);

                var paid = SumLines(TabLineStatus.Paid);
                var open = SumLines(TabLineStatus.Open);
                var leftUnpaid = SumLines(TabLineStatus.LeftUnpaid);
                // LeftUnpaid wins over every other state; a round whose lines are all zero-priced,
                // e.g. two items at 0, reads Free rather than Paid.
                var payment = leftUnpaid > 0 ? "LeftUnpaid"
                    : (open == 0 && paid == 0) ? "Free"
                    : (open == 0 ? "Paid" : (paid > 0 ? "PartPaid" : "NotPaid"));
                staff[row.OrderId] = staff[row.OrderId] with
                {
                    Payment = payment,
                    Paid = paid,
                    Due = open + leftUnpaid
                };
            }
        }

        var managesFloor = ServingPoints.ManagesFloor(http);
        if (!managesFloor && !CurrentUser.IsWaiter(http) && CurrentUser.Id(http) is Guid me)
        {
            // With no active serving point the point check is skipped, so the staff member follows
            // every order they wait regardless of ServingPointId.
            var onePoint = !await db.ServingPoints.AnyAsync(p => p.IsActive, ct);
            var myPoint = onePoint ? null : await ServingPoints.MyPointAsync(db, me, ct);
            foreach (var row in rows.Where(r => r.WaiterUserId == me && (onePoint || r.ServingPointId == myPoint)))
            {
                staff[row.OrderId] = staff[row.OrderId] with { Following = true };
            }
        }
        return (staff, managesFloor);
    }
    /// <summary>A staff row in names: who took it, who gave it, where the drinks come from, who carried the food.</summary>
    private static QrOrderStaffOut ToStaffOut(QrOrderStaff r, Dictionary<Guid, string> names, Dictionary<Guid, string> points)
    {
        string? Name(Guid? id) => id is { } g ? names.GetValueOrDefault(g, "?") : null;
        string? Point(Guid? id) => id is { } g ? points.GetValueOrDefault(g) : null;
        // The one who put the drinks out, at their point, then anyone who also poured.
        var drinks = r.DrinksByUserId is null ? null
            : Point(r.DrinksPointId) is { } point ? $"{point} ({Name(r.DrinksByUserId)})" : Name(r.DrinksByUserId);
        return new QrOrderStaffOut(Point(r.ServingPointId), r.ServingPointId, Name(r.BartenderUserId), r.BartenderUserId,
            Name(r.WaiterUserId), r.WaiterUserId, Name(r.GivenByUserId), r.GivenByUserId is null,
            Join(drinks, r.MoreDrinksFrom), Name(r.FoodByUserId), r.TakenAt, r.GivenByUserId);
    }
}
