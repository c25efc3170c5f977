/*
 * Builds a tips report for the period. It first sorts accounts into performers and DJs by their
 * permissions, then loads only those people's tips inside the time window and shop filter. It
 * groups the tips by night and person, adds a totals row, and passes the columns, rows and a
 * footnote to Table.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Staff;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>Total tips over the window, per night and person. Tips are never sales: they are a
    /// separate thing the office tracks, shown here with where each one stands.</summary>
    public static async Task<ReportTable> TotalTips(ReportInfo info, Period period, DaltanoDbContext db, CancellationToken ct)
    {
        // Who each account is, and whether its permissions make it a performer or the DJ.
        var people = new Dictionary<Guid, (string? name, string? role)>();
        // Permissions are awaited once per user. Accounts with neither permission are skipped, so
        // their tips never appear; an account with both counts as Performer because that check
        // comes first.
        foreach (var u in await db.Users.AsNoTracking().ToListAsync(ct))
        {
            var p = await ZalveRex.Api.Users.StaffAccess.PermissionsOfAsync(db, u, ct);
            if (p.Contains("Performer")) people[u.Id] = (u.DisplayName, "Performer");
            else if (p.Contains("DjBooth")) people[u.Id] = (u.DisplayName, "DJ");
        }
        var ids = people.Keys.ToList();

        // The window is half-open, so a tip at exactly ToUtc falls outside it; when AllShops is
        // set, the shop filter is skipped.
        var tips = await db.Tips.AsNoTracking()
            .Where(t => ids.Contains(t.UserId) && t.ReceivedAt >= period.FromUtc && t.ReceivedAt < period.ToUtc
                     && (period.AllShops || t.ShopId == period.ShopId))
            .Select(t => new { t.UserId, t.Amount, t.ReceivedAt, t.PaidOutAt, t.Note })
            .ToListAsync(ct);

        var rows = tips
            .GroupBy(t => (night: ZalveRex.Api.Bar.Regulars.NightOf(t.ReceivedAt), user: t.UserId))
            .OrderBy(g => g.Key.night).ThenBy(g => people[g.Key.user].name)
            .Select(g =>
            {
                // The two sums split each group by IsSentStraight, so together they equal the
                // group total. Owing counts unpaid tips of either kind: a paid 10 sent straight
                // plus an unpaid 20 in the drawer gives drawer 20, straight 10, owing 20.
                decimal given = g.Where(t => IsSentStraight(t.Note)).Sum(t => t.Amount);
                decimal inDrawer = g.Where(t => !IsSentStraight(t.Note)).Sum(t => t.Amount);
                decimal owing = g.Where(t => t.PaidOutAt is null).Sum(t => t.Amount);
                return new ReportRow(new[]
                {
                    g.Key.night.ToString("d MMM yyyy", Invariant), people[g.First().UserId].name, people[g.First().UserId].role,
                    g.Count().ToString(Invariant), K(inDrawer), K(given), K(owing),
                }, "tips");
            }).ToList();

        // The totals are recomputed from every loaded tip with the same three filters, so they
        // match the summed rows.
        rows.Add(new ReportRow(new[]
        {
            "Total", "", "", tips.Count.ToString(Invariant), K(tips.Where(t => !IsSentStraight(t.Note)).Sum(t => t.Amount)),
            K(tips.Where(t => IsSentStraight(t.Note)).Sum(t => t.Amount)), K(tips.Where(t => t.PaidOutAt is null).Sum(t => t.Amount)),
        }, "total"));

        return Table(info, period, new[]
        {
            L("Night", 1.4f), L("Who", 1.6f), L("Role", 1.0f), R("Tips", 0.6f), R("With the bill", 1.2f), R("Straight to them", 1.3f), R("Bar still owes", 1.2f),
        }, rows, ["Tips are never sales. With the bill: the bar collected it (performers are paid out from it). Straight to them: mobile money they confirmed on their phone. Bar still owes: not paid out yet (Staff → Tips)."]);
    }
}
