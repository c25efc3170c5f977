/*
 * Serves the bar's staff API under /staff: a list of active staff, cash and mobile-money handovers
 * between people, tips, the bar-wide tip setting, and a per-person shift report. A handover starts
 * as Sent. The receiver, or anyone with Reports, moves it to Confirmed or Queried, and the giver
 * can move it to Cancelled. Only Confirmed and Cancelled are final, so a Queried handover can
 * still be confirmed, queried again or cancelled. Holdings, shift totals and tip pools are summed
 * on each request from sale payments, handovers, tips and tab lines. Writes take their shop id
 * from ShopContext.ForWriteAsync, and every response resolves user ids to names through
 * NamesAsync.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Staff;

// Money taken at the bar, handed over, and owed out as tips. Every total is worked out here
// from what was recorded; no balance is cached.
public static class StaffEndpoints
{
    /// <summary>
    /// Confirm and query share AnswerAsync, and each route's lambda fixes the target status. Of the
    /// routes mapped here, only the settings PUT adds a policy ("Admin").
    /// </summary>
    public static IEndpointRouteBuilder MapStaffEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/staff");

        // Everyone who works the bar, whether they may sell or only send orders.
        group.MapGet("/people", GetPeopleAsync);

        // Handovers — where the money is, and whether the count agrees.
        group.MapGet("/handovers", GetHandoversAsync);
        group.MapPost("/handovers", SendHandoverAsync);
        group.MapPost("/handovers/{id:guid}/confirm", (Guid id, AnswerHandoverRequest r, HttpContext http, DaltanoDbContext db, CancellationToken ct) =>
            AnswerAsync(id, HandoverStatus.Confirmed, r, http, db, ct));
        group.MapPost("/handovers/{id:guid}/query", (Guid id, AnswerHandoverRequest r, HttpContext http, DaltanoDbContext db, CancellationToken ct) =>
            AnswerAsync(id, HandoverStatus.Queried, r, http, db, ct));
        group.MapPost("/handovers/{id:guid}/cancel", CancelHandoverAsync);

        // Tips.
        group.MapPost("/tips", RecordTipAsync);
        group.MapGet("/tips/owed", GetOwedTipsAsync);
        group.MapPost("/tips/pay-out", PayOutTipsAsync);

        group.MapGet("/settings", GetSettingsAsync);
        group.MapPut("/settings", SaveSettingsAsync).RequireAuthorization("Admin");

        // One person's shift for any period. userId is optional — someone who sees only their
        // own may ask only for themselves. from/to default to the last 12 hours.
        group.MapGet("/shift", GetShiftReportAsync);
        return app;
    }

    /// <summary>
    /// Runs one permissions lookup per active user, so the number of queries grows with the staff
    /// list. The orders-only flag is true only for someone without Sell, which is the same rule
    /// HoldsCashAsync uses to decide who carries cash.
    /// </summary>
    private static async Task<IResult> GetPeopleAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var users = await db.Users.AsNoTracking().Where(u => u.IsActive)
            .OrderBy(u => u.DisplayName).ToListAsync(ct);
        var people = new List<StaffPersonResponse>();
        foreach (var u in users)
        {
            var permissions = await StaffAccess.PermissionsOfAsync(db, u, ct);
            var selling = permissions.Contains("Sell");
            people.Add(new StaffPersonResponse(u.Id, u.DisplayName, u.Role.ToString(),
                u.MayCollectPayments, selling, !selling && permissions.Contains("StaffAppOrders"),
                permissions.Contains("Performer")));
        }
        return Results.Ok(people);
    }

    // Handovers to and from the person asking; someone with reports sees all of them.
    private static async Task<IResult> GetHandoversAsync(int? days, string? to, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var me = CurrentUser.Id(http);
        // Looks back 2 days by default, clamped to 1–31: days=90 gives 31 and days=0 gives 1.
        var since = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 2, 1, 31));
        var query = db.Handovers.AsNoTracking()
            // Recent ones, plus anything still awaiting an answer however old it is.
            .Where(h => h.SentAt >= since || h.Status == HandoverStatus.Sent || h.Status == HandoverStatus.Queried);
        // Without Reports, a caller sees only handovers they gave or received. to=me narrows that
        // further to the ones they received, and it narrows in the same way for a Reports holder.
        if (!CurrentUser.Has(http, "Reports"))
            query = query.Where(h => h.FromUserId == me || h.ToUserId == me);
        if (string.Equals(to, "me", StringComparison.OrdinalIgnoreCase))
            query = query.Where(h => h.ToUserId == me);

        // Keeps at most the 300 newest. Names are then fetched in one query, and tab numbers only
        // for handovers that carry a TabId, because OfType<Guid> drops the nulls.
        var handovers = await query.OrderByDescending(h => h.SentAt).Take(300).ToListAsync(ct);
        var names = await NamesAsync(db, handovers.SelectMany(h => new[] { h.FromUserId, h.ToUserId }), ct);
        var tabIds = handovers.Select(h => h.TabId).OfType<Guid>().Distinct().ToList();
        var tabs = await db.BarTabs.AsNoTracking().Where(t => tabIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Number, ct);
        return Results.Ok(handovers.Select(h => ToResponse(h, names, tabs)).ToList());
    }

    private static async Task<IResult> SendHandoverAsync(SendHandoverRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var me = CurrentUser.Id(http)!.Value;
        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, ct);
        if (shopError is not null) return shopError;

        // The "is not > 0" pattern rejects null, zero and negative amounts in one test. Amounts
        // that fail the decimals check are rejected too.
        if (request.Amount is not > 0 || !Money.HasAtMostTwoDecimals(request.Amount.Value))
            return Invalid("amount", "Enter the amount of cash you are handing over.");

        // A missing method means Cash. TryParse also accepts numeric strings, so the pattern check
        // is what limits the result to Cash or MobileMoney.
        if (!Enum.TryParse(request.Method ?? "Cash", ignoreCase: true, out PaymentMethod method)
            || method is not (PaymentMethod.Cash or PaymentMethod.MobileMoney))
            return Invalid("method", "Method must be Cash or MobileMoney.");

        // His own number or the bar's.
        var ownNumber = method == PaymentMethod.MobileMoney && request.OwnNumber;
        // The own-number flag counts only for mobile money and is dropped for cash. It requires
        // the sender's user record to allow OwnMobileMoney.
        if (ownNumber && !await db.Users.AnyAsync(u => u.Id == me && u.OwnMobileMoney, ct))
            return Invalid("ownNumber", "You may only take mobile money on the bar's number. Ask the owner.");

        // The receiver must be named, someone else, and someone who may sell.
        var to = request.ToUserId is { } toId
            ? await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == toId && u.IsActive, ct) : null;
        // The receiver must exist, be active, not be the sender, and hold the Sell permission. Any
        // failure gives the same validation message on toUserId.
        if (to is null || to.Id == me || !(await StaffAccess.PermissionsOfAsync(db, to, ct)).Contains("Sell"))
            return Invalid("toUserId", "Choose the bartender (or the owner) you are giving the money to.");

        // A waiter cannot hand over more cash than he holds and has not already sent.
        // A request beyond that is rejected, not clamped.
        if (CurrentUser.IsWaiter(http) && method == PaymentMethod.Cash)
        {
            // Only handovers still in Sent status are deducted, because CashHoldingAsync counts
            // only confirmed ones. For example, holding 500 with 200 already Sent leaves 300: 300
            // is accepted and 350 is rejected.
            var holding = await CashHoldingAsync(db, me, ct);
            var sentAndUnanswered = await db.Handovers.Where(h => h.FromUserId == me
                && h.Status == HandoverStatus.Sent && h.Method == PaymentMethod.Cash)
                .SumAsync(h => h.Amount, ct);
            if (request.Amount > holding - sentAndUnanswered)
                return Invalid("amount", $"You hold K{holding - sentAndUnanswered:N2} not yet handed over.");
        }

        // Note and label are trimmed and capped at the entity limits, and Reference is capped at
        // 40 characters. A blank string is stored as null.
        var handover = new Handover
        {
            Id = Guid.CreateVersion7(),
            ShopId = shopId,
            FromUserId = me,
            ToUserId = to.Id,
            Amount = request.Amount.Value,
            Note = Clip(request.Note, Handover.NoteMaxLength),
            SentAt = DateTimeOffset.UtcNow,
            Method = method,
            OwnNumber = ownNumber,
            Reference = Clip(request.Reference, 40),
            TabId = request.TabId,
            SaleId = request.SaleId,
            Label = Clip(request.Label, Handover.LabelMaxLength),
        };
        db.Handovers.Add(handover);
        await db.SaveChangesAsync(ct);

        // Names are looked up after the save so the Created body carries both display names.
        var names = await NamesAsync(db, [me, to.Id], ct);
        return Results.Created($"/staff/handovers/{handover.Id}", ToResponse(handover, names));
    }

    // Confirming or querying. Only the receiver (or someone with reports) answers; querying
    // requires a note, so the giver cannot be left wondering what was wrong.
    private static async Task<IResult> AnswerAsync(Guid id, HandoverStatus answer, AnswerHandoverRequest request,
        HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // If the caller has no id, the receiver check can never match, so only a Reports holder
        // gets past it.
        var me = CurrentUser.Id(http);
        var handover = await db.Handovers.FirstOrDefaultAsync(h => h.Id == id, ct);
        if (handover is null) return Results.NotFound(new { error = "Handover not found." });
        if (handover.ToUserId != me && !CurrentUser.Has(http, "Reports"))
            return Results.Json(new { error = "Only the person it was given to can answer this handover." }, statusCode: 403);

        // Only Sent and Queried handovers can still be answered.
        if (handover.Status is HandoverStatus.Confirmed or HandoverStatus.Cancelled)
            return Results.Conflict(new { error = $"This handover is already {handover.Status.ToString().ToLowerInvariant()}." });
        // The request body may be null, so the note is read with ?. and a query without a note is
        // refused.
        if (answer == HandoverStatus.Queried && string.IsNullOrWhiteSpace(request?.Note))
            return Invalid("note", "Say what doesn't match, e.g. \"I counted K450\".");

        handover.Status = answer;
        handover.AnsweredAt = DateTimeOffset.UtcNow;
        // The answer note is overwritten on every answer. Confirming without a note sets it to
        // null, which clears the text of an earlier query.
        handover.AnswerNote = Clip(request?.Note, Handover.NoteMaxLength);
        await db.SaveChangesAsync(ct);

        var names = await NamesAsync(db, [handover.FromUserId, handover.ToUserId], ct);
        return Results.Ok(ToResponse(handover, names));
    }

    // The giver takes back a handover that is neither confirmed nor already cancelled.
    private static async Task<IResult> CancelHandoverAsync(Guid id, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var me = CurrentUser.Id(http);
        var handover = await db.Handovers.FirstOrDefaultAsync(h => h.Id == id, ct);
        // Someone else's handover gets the same 404 as an id that does not exist.
        if (handover is null || handover.FromUserId != me)
            return Results.NotFound(new { error = "Handover not found." });
        if (handover.Status is HandoverStatus.Confirmed or HandoverStatus.Cancelled)
            return Results.Conflict(new { error = "Only a handover that wasn't confirmed can be taken back." });
        // AnsweredAt is stamped on cancel too, while AnswerNote keeps whatever an earlier query
        // wrote.
        handover.Status = HandoverStatus.Cancelled;
        handover.AnsweredAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }

    // Cash a person holds right now: cash received, minus what they handed on,
    // plus what was handed to them.
    private static async Task<decimal> CashHoldingAsync(DaltanoDbContext db, Guid userId, CancellationToken ct)
    {
        // These are all-time totals with no period. For example, 1000 cash taken, 600 in confirmed
        // cash handed on and 100 confirmed received gives 500.
        var cashReceived = await db.SalePayments
            .Where(p => p.UserId == userId && p.Method == PaymentMethod.Cash)
            .SumAsync(p => p.Amount, ct);
        // Only confirmed cash handovers leave the giver's holding. Sent ones still count as held,
        // which is why SendHandoverAsync deducts them separately.
        var cashSent = await db.Handovers
            .Where(h => h.FromUserId == userId && h.Status == HandoverStatus.Confirmed && h.Method == PaymentMethod.Cash)
            .SumAsync(h => h.Amount, ct);
        // Sent as mobile money but paid to his own wallet is still under his hands.
        var cashReceivedFromOthers = await db.Handovers
            .Where(h => h.ToUserId == userId && h.Status == HandoverStatus.Confirmed
                && (h.Method == PaymentMethod.Cash || h.OwnNumber))
            .SumAsync(h => h.Amount, ct);
        return cashReceived - cashSent + cashReceivedFromOthers;
    }

    // A tip for the person recording it.
    private static async Task<IResult> RecordTipAsync(RecordTipRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // The tip setting is checked before the shop context, so a bar that does not record tips
        // answers 409 whatever else is wrong with the request.
        if (await TipModeAsync(db, ct) == TipMode.NotRecorded)
            return Results.Conflict(new { error = "This bar doesn't record tips." });

        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, ct);
        if (shopError is not null) return shopError;

        if (request.Amount is not > 0 || !Money.HasAtMostTwoDecimals(request.Amount.Value))
            return Invalid("amount", "Enter the tip amount.");
        // IsDefined rejects numeric strings that parse but name no member, for example "99".
        if (!Enum.TryParse(request.Method ?? "Cash", ignoreCase: true, out PaymentMethod method)
            || !Enum.IsDefined(method))
            return Invalid("method", "Method must be Cash, MobileMoney or Card.");

        // Stamping PaidOutAt at once for cash keeps cash tips out of the owed list and out of the
        // payout.
        var tip = new Tip
        {
            Id = Guid.CreateVersion7(),
            ShopId = shopId,
            UserId = CurrentUser.Id(http)!.Value,
            Amount = request.Amount.Value,
            Method = method,
            SaleId = request.SaleId,
            Note = Clip(request.Note, Tip.NoteMaxLength),
            ReceivedAt = DateTimeOffset.UtcNow,
            // A cash tip is already in the person's hand; nothing is owed.
            PaidOutAt = method == PaymentMethod.Cash ? DateTimeOffset.UtcNow : null,
        };
        db.Tips.Add(tip);
        await db.SaveChangesAsync(ct);
        var names = await NamesAsync(db, [tip.UserId], ct);
        return Results.Created($"/staff/tips/{tip.Id}", ToResponse(tip, names));
    }

    // Unpaid tips, oldest first.
    private static async Task<IResult> GetOwedTipsAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var me = CurrentUser.Id(http);
        // Only tips with no PaidOutAt count as owed. Callers limited to their own data see only
        // their own, at most 500 and oldest first.
        var query = db.Tips.AsNoTracking().Where(t => t.PaidOutAt == null);
        if (CurrentUser.SeesOnlyOwn(http)) query = query.Where(t => t.UserId == me);
        var tips = await query.OrderBy(t => t.ReceivedAt).Take(500).ToListAsync(ct);
        var names = await NamesAsync(db, tips.Select(t => t.UserId), ct);
        return Results.Ok(tips.Select(t => ToResponse(t, names)).ToList());
    }

    // Marks tips as paid out. A waiter does not pay out; a tip already paid out is simply
    // not changed.
    private static async Task<IResult> PayOutTipsAsync(PayOutTipsRequest request, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        if (CurrentUser.IsWaiter(http))
            return Results.Json(new { error = "The bartender or the owner pays out tips." }, statusCode: 403);
        // A missing list is treated as empty and refused.
        var ids = request.TipIds ?? [];
        if (ids.Count == 0) return Invalid("tipIds", "Choose the tips that were paid out.");

        var now = DateTimeOffset.UtcNow;
        var me = CurrentUser.Id(http);
        // Runs as one UPDATE in the database without loading the tips. The PaidOutAt == null
        // filter skips tips already paid and unknown ids, so "paid" is the number of rows changed:
        // three ids with one already paid gives 2.
        var paid = await db.Tips.Where(t => ids.Contains(t.Id) && t.PaidOutAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.PaidOutAt, now)
                .SetProperty(t => t.PaidOutByUserId, me), ct);
        return Results.Ok(new { paid });
    }

    private static async Task<IResult> GetSettingsAsync(DaltanoDbContext db, CancellationToken ct) =>
        Results.Ok(new StaffSettingsResponse((await TipModeAsync(db, ct)).ToString()));

    private static async Task<IResult> SaveSettingsAsync(SaveStaffSettingsRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // IsDefined refuses numeric strings that name no mode, in the same way RecordTipAsync
        // checks its method.
        if (!Enum.TryParse(request.TipMode, ignoreCase: true, out TipMode mode) || !Enum.IsDefined(mode))
            return Invalid("tipMode", "Tip setting must be KeptByReceiver, Pooled or NotRecorded.");
        // The settings live in a single row with Id 1. If that row is missing, nothing is created
        // and the request is refused with 409.
        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
        if (settings is null) return Results.Conflict(new { error = "Business setup has not been completed." });
        settings.TipMode = mode;
        await db.SaveChangesAsync(ct);
        return Results.Ok(new StaffSettingsResponse(mode.ToString()));
    }

    /// <summary>
    /// When no settings row exists, tips are treated as KeptByReceiver.
    /// </summary>
    private static async Task<TipMode> TipModeAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await BusinessSettings.GetAsync(db, ct);
        return settings?.TipMode ?? TipMode.KeptByReceiver;
    }

    // One person, one period — what he sold, what he should count in the hand, and his tips.
    // Worked per request rather than stored.
    private static async Task<IResult> GetShiftReportAsync(Guid? userId, DateTimeOffset? from, DateTimeOffset? to, HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        var me = CurrentUser.Id(http)!.Value;
        // With no userId, the report is for the caller.
        var who = userId ?? me;
        // Someone who sees only their own asks only for their own shift.
        if (who != me && CurrentUser.SeesOnlyOwn(http))
            return Results.Json(new { error = "You can see only your own shift." }, statusCode: 403);
        var person = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == who, ct);
        if (person is null) return Results.NotFound(new { error = "Person not found." });

        // Both ends are converted to UTC and the period is half-open, [start, end). With no dates,
        // it covers the 12 hours up to now.
        var end = (to ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var start = (from ?? end.AddHours(-12)).ToUniversalTime();
        // An empty, reversed or over-31-day period is refused, and the error is reported on "from"
        // in every case.
        if (start >= end || end - start > TimeSpan.FromDays(31))
            return Invalid("from", "Choose a period of up to 31 days.");

        // What he rang up: the lines he added in the period that were not voided.
        var orderCash = await db.BarTabLines
            .Where(l => l.AddedByUserId == who && l.AddedAt >= start && l.AddedAt < end
                && l.Status != TabLineStatus.Void)
            .SumAsync(l => l.Quantity * l.UnitPrice, ct);
        var itemsSold = await db.BarTabLines
            .Where(l => l.AddedByUserId == who && l.AddedAt >= start && l.AddedAt < end
                && l.Status != TabLineStatus.Void)
            .SumAsync(l => l.Quantity, ct);
        var tabsServed = await db.BarTabLines
            .Where(l => l.AddedByUserId == who && l.AddedAt >= start && l.AddedAt < end
                && l.Status != TabLineStatus.Void)
            .Select(l => l.TabId).Distinct().CountAsync(ct);

        // Tabs he opened that are still open now, whatever the period.
        var openTabLines = await db.BarTabLines
            .Where(l => l.Status == TabLineStatus.Open
                && db.BarTabs.Any(t => t.Id == l.TabId && t.Status == TabStatus.Open && t.OpenedByUserId == who))
            .Select(l => new { l.TabId, l.Quantity, l.UnitPrice })
            .ToListAsync(ct);

        // Payments are grouped and summed per method in the database. The cash figure is 0 when
        // there is no cash group.
        var byMethod = await db.SalePayments
            .Where(p => p.UserId == who && p.ReceivedAt >= start && p.ReceivedAt < end)
            .GroupBy(p => p.Method)
            .Select(g => new { Method = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToListAsync(ct);
        var cashReceived = byMethod.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);

        // Cash handovers, and mobile money paid to his own number.
        var handovers = await db.Handovers.AsNoTracking()
            .Where(h => (h.FromUserId == who || h.ToUserId == who) && h.SentAt >= start && h.SentAt < end
                && (h.Method == PaymentMethod.Cash || h.OwnNumber))
            .ToListAsync(ct);
        decimal Cash(Func<Handover, bool> pick) => handovers.Where(pick).Sum(h => h.Amount);
        static bool IsCash(Handover h) => h.Method == PaymentMethod.Cash;

        var cashGiven = Cash(h => h.FromUserId == who && IsCash(h) && h.Status == HandoverStatus.Confirmed);
        // Unlike the giving side, taken handovers are not limited to cash, so confirmed own-number
        // handovers received count here too.
        var cashTaken = Cash(h => h.ToUserId == who && h.Status == HandoverStatus.Confirmed);
        // Mobile money on his own number that he sent and is not yet confirmed, however old.
        var ownNumberUnconfirmed = await db.Handovers
            .Where(h => h.FromUserId == who && h.OwnNumber
                && (h.Status == HandoverStatus.Sent || h.Status == HandoverStatus.Queried))
            .SumAsync(h => h.Amount, ct);
        var stillWithHim = Cash(h => h.FromUserId == who && IsCash(h) && h.Status == HandoverStatus.Sent);
        var takenNotAnswered = Cash(h => h.ToUserId == who && h.Status is HandoverStatus.Sent or HandoverStatus.Queried);
        var queried = Cash(h => h.FromUserId == who && IsCash(h) && h.Status == HandoverStatus.Queried);
        // Only confirmed handovers move cash. For example, 800 cash received, 200 confirmed taken
        // and 300 confirmed given gives 700.
        var shouldHaveInHand = cashReceived + cashTaken - cashGiven;

        var tipMode = await TipModeAsync(db, ct);
        // The period's tips for everyone are loaded once. They give this person's split by method
        // and, in pooled mode, the pool. The owed total below is all-time.
        var tipsInPeriod = await db.Tips.AsNoTracking()
            .Where(t => t.ReceivedAt >= start && t.ReceivedAt < end).ToListAsync(ct);
        var tips = tipsInPeriod.Where(t => t.UserId == who).ToList();
        var tipCash = tips.Where(t => t.Method == PaymentMethod.Cash).Sum(t => t.Amount);
        var tipOther = tips.Where(t => t.Method != PaymentMethod.Cash).Sum(t => t.Amount);
        var owed = await db.Tips.Where(t => t.UserId == who && t.PaidOutAt == null).SumAsync(t => t.Amount, ct);

        // Pooled tips: everything tipped in the period, shared by everyone who added a line,
        // took a payment or received a tip in it.
        decimal? tipPool = null;
        decimal? tipsEach = null;
        int? workers = null;
        if (tipMode == TipMode.Pooled)
        {
            // A worker is anyone who added a line, took a payment or received a tip in the period,
            // counted once across all three lists.
            var lineWorkers = await db.BarTabLines
                .Where(l => l.AddedAt >= start && l.AddedAt < end && l.AddedByUserId != null)
                .Select(l => l.AddedByUserId!.Value).Distinct().ToListAsync(ct);
            var paymentWorkers = await db.SalePayments
                .Where(p => p.ReceivedAt >= start && p.ReceivedAt < end && p.UserId != null)
                .Select(p => p.UserId!.Value).Distinct().ToListAsync(ct);
            var count = lineWorkers.Concat(paymentWorkers).Concat(tipsInPeriod.Select(t => t.UserId))
                .Distinct().Count();
            tipPool = tipsInPeriod.Sum(t => t.Amount);
            // The floor of 1 avoids dividing by zero when nobody worked. For example, a pool of
            // 300 over 4 workers gives 75.00, and 100 over 3 gives 33.33.
            workers = Math.Max(1, count);
            tipsEach = Math.Round(tipPool.Value / workers.Value, 2);
        }

        // The all-time holding is computed only for someone HoldsCashAsync selects, and is null
        // for everyone else.
        return Results.Ok(new ShiftReportResponse(
            person.Id, person.DisplayName, await RoleNameAsync(db, person, ct), start, end,
            Math.Round(orderCash, 2),
            byMethod.Select(p => new MethodTotal(p.Method.ToString(), p.Amount)).ToList(),
            cashReceived, cashGiven, stillWithHim, queried, cashTaken, takenNotAnswered,
            shouldHaveInHand,
            await HoldsCashAsync(db, person, ct) ? await CashHoldingAsync(db, who, ct) : null,
            tipMode.ToString(), tipCash, tipOther, owed,
            tipPool, workers, tipsEach,
            itemsSold, tabsServed,
            openTabLines.Select(l => l.TabId).Distinct().Count(),
            Math.Round(openTabLines.Sum(l => l.Quantity * l.UnitPrice), 2),
            ownNumberUnconfirmed));
    }

    /// <summary>
    /// Admins are shown as "Administrator". Anyone else is shown by position name, or "Staff" when
    /// there is none.
    /// </summary>
    private static async Task<string?> RoleNameAsync(DaltanoDbContext db, User user, CancellationToken ct) =>
        user.Role == UserRole.Admin ? "Administrator" : (await StaffAccess.LoadAsync(db, user, ct)).PositionName ?? "Staff";

    // Someone who takes orders but does not sell carries cash until it is handed over.
    private static async Task<bool> HoldsCashAsync(DaltanoDbContext db, User user, CancellationToken ct)
    {
        // Selects people with StaffAppOrders but not Sell.
        var permissions = await StaffAccess.PermissionsOfAsync(db, user, ct);
        return !permissions.Contains("Sell") && permissions.Contains("StaffAppOrders");
    }

    // Display names by user id.
    private static async Task<Dictionary<Guid, string>> NamesAsync(DaltanoDbContext db, IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Removes duplicate ids before a single lookup. Inactive users are included, so old
        // handovers keep their names, and ids not found show as "?" in the responses.
        var list = ids.Distinct().ToList();
        return await db.Users.AsNoTracking().Where(u => list.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);
    }

    // Tabs are named by their number — joined in when the caller has them.
    private static HandoverResponse ToResponse(Handover h, Dictionary<Guid, string> names, Dictionary<Guid, long>? tabs = null) =>
        new(h.Id, h.FromUserId, names.GetValueOrDefault(h.FromUserId, "?"), h.ToUserId, names.GetValueOrDefault(h.ToUserId, "?"),
            h.Amount, h.Note, h.Status.ToString(), h.SentAt, h.AnsweredAt, h.AnswerNote,
            h.Method.ToString(), h.OwnNumber, h.Reference, h.TabId, h.Label,
            h.TabId is { } tab && tabs is not null && tabs.TryGetValue(tab, out var number) ? number : null);

    /// <summary>
    /// A user id with no name found is shown as "?".
    /// </summary>
    private static TipResponse ToResponse(Tip t, Dictionary<Guid, string> names) =>
        new(t.Id, t.UserId, names.GetValueOrDefault(t.UserId, "?"), t.Amount, t.Method.ToString(),
            t.ReceivedAt, t.Note, t.PaidOutAt);

    /// <summary>
    /// Blank input becomes null, and other input is trimmed and then cut to max characters: "
    /// hello  " with max 3 gives "hel".
    /// </summary>
    private static string? Clip(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, max)];

    /// <summary>
    /// Returns a validation-problem response whose error map holds the one field and its message.
    /// </summary>
    private static IResult Invalid(string field, string message) =>
        Results.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });
}
