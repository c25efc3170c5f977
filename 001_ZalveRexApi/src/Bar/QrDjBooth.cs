using System.Collections.Concurrent;

using Microsoft.EntityFrameworkCore;

using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Staff;
using ZalveRex.Api.Users;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>
/// The DJ booth: song requests and tips guests send from their QR table.
/// Staff manage it on the till; the DJ does the same from their own phone.
/// </summary>
public static class QrDjBooth
{
    public static void Map(RouteGroupBuilder qr)
    {
        var g = qr.MapGroup("/dj");

        g.MapGet("", GetAsync);

        g.MapPut("", async (QrDjOnRequest r, HttpContext http, QrOrdering q, CancellationToken ct) =>
        {
            // Only the DJ's phone may set the name, number and timings. From the till, only On/Off
            // is passed on and the rest go as null.
            var me = IsTheDj(http) ? CurrentUser.Id(http) : null;
            return await q.Answer(q.CallAsync<QrDjState>(
                HttpMethod.Put,
                "qr/v1/pos/dj",
                me is null
                    ? new QrDjSettings(r.On, null, null, null)
                    : new QrDjSettings(r.On, r.Name, me, r.MobileMoney, r.BackInMinutes, r.PresenceMinutes),
                ct));
        });

        g.MapPost("/{id:guid}/status", async (
            Guid id,
            QrDjStatusRequest r,
            HttpContext http,
            QrOrdering q,
            CancellationToken ct) =>
        {
            // Saying it never reached a phone is for the one it was sent to, whichever route asks.
            if (string.Equals(r.Status?.Trim(), "NotReceived", StringComparison.OrdinalIgnoreCase))
                return await NotReceivedAsync(id, http, q, ct);

            return await q.Answer(q.CallAsync<QrDjRequestOut>(
                HttpMethod.Post,
                $"qr/v1/pos/dj/{id}/status",
                r,
                ct));
        });

        // Paid with the customer's bill and collected by staff: the bar's own tip row.
        g.MapPost("/{id:guid}/collected", CollectedAsync);

        // Sent straight to the DJ or a performer on mobile money: the one it
        // went to confirms it from their own phone.
        g.MapPost("/{id:guid}/received", ReceivedAsync);

        // Asked it, paid on the mobile money, but it never reached their
        // phone. Off the list, not counted.
        g.MapPost("/{id:guid}/not-received", NotReceivedAsync);
        static async Task<IResult> NotReceivedAsync(
            Guid id,
            HttpContext http,
            QrOrdering q,
            CancellationToken ct)
        {
            // The request is read fresh from the QR service so the permission check runs against
            // its current recipient, not against anything the client sent.
            var booth = await q.CallAsync<QrDjState>(HttpMethod.Get, "qr/v1/pos/dj", ct: ct);
            var item = booth.Value?.Requests.FirstOrDefault(r => r.Id == id);
            if (item is null) return Results.NotFound(new { error = "That is no longer there." });
            if (!MayConfirm(http, item))
                return Results.Json(
                    new { error = "Only the person it was sent to says what reached their phone." },
                    statusCode: 403);

            return await q.Answer(q.CallAsync<QrDjRequestOut>(
                HttpMethod.Post,
                $"qr/v1/pos/dj/{id}/status",
                new QrDjStatusRequest("NotReceived"),
                ct));
        }

        var perf = qr.MapGroup("/performer");
        perf.MapGet("", MyTipsAsync);
        perf.MapPut("", SetMyNumberAsync);

        qr.MapGet("/performers", async (QrOrdering q, CancellationToken ct) =>
        {
            var perfs = await q.CallAsync<List<QrPerformerOut>>(HttpMethod.Get, "qr/v1/pos/performers", ct: ct);
            // The result is already awaited, so it is wrapped again only to reuse Answer's error
            // handling.
            return await q.Answer(Task.FromResult(perfs));
        });

        qr.MapPut("/performers/{userId:guid}", async (
            Guid userId,
            QrPerformerSettings r,
            QrOrdering q,
            CancellationToken ct) =>
            await q.Answer(q.CallAsync<QrPerformerOut>(
                HttpMethod.Put,
                $"qr/v1/pos/performers/{userId}",
                new QrPerformerSettings(r.Name, null, r.AcceptsTips),
                ct))).RequireAuthorization("Admin");
    }

    /// <summary>
    /// The un-collected requests with money on them that a bar tab's QR
    /// customer still owes, to go on the bill.
    /// </summary>
    public static void MapTab(RouteGroupBuilder bar)
    {
        bar.MapGet("/tabs/{id:guid}/dj", async (
            Guid id,
            HttpContext http,
            DaltanoDbContext db,
            QrOrdering q,
            CancellationToken ct) =>
        {
            var tab = await db.BarTabs.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
            // A tab this user may not use gets the same 404 as a missing one, so the response does
            // not reveal that the tab exists.
            if (tab is null || !BarEndpoints.MayUse(http, tab))
                return Results.NotFound(new { error = "Tab not found." });

            // A tab that isn't a QR table owes no DJ tip.
            if (tab.QrCustomer is not { } customer) return Results.Ok(Array.Empty<QrDjRequestOut>());

            var dj = await q.CallAsync<QrDjState>(HttpMethod.Get, "qr/v1/pos/dj", ct: ct);
            // If the QR service is unreachable, an empty list is returned rather than an error, so
            // the bill can still be shown.
            if (dj.Value is not { } state) return Results.Ok(Array.Empty<QrDjRequestOut>());

            // The rows kept are unpaid money requests for this tab's QR customer that the bar
            // itself must settle.
            return Results.Ok(state.Requests
                .Where(r => r.Customer == customer
                    && r.Amount > 0
                    && !r.Collected
                    // A Direct tip went straight to the DJ on mobile money:
                    // the bar never holds it and shouldn't settle it.
                    && r.Pay != "Direct"
                    && r.Status is not ("Skipped" or "NotReceived"))
                .ToList());
        });
    }

    /// <summary>
    /// A Direct request, confirmed by the one it was sent to. The QR service
    /// marks it collected, and the bar's own tip row goes in, already paid out.
    /// </summary>
    static async Task<IResult> ReceivedAsync(
        Guid id,
        HttpContext http,
        DaltanoDbContext db,
        QrOrdering q,
        CancellationToken ct)
    {
        var state = await q.CallAsync<QrDjState>(HttpMethod.Get, "qr/v1/pos/dj", ct: ct);
        if (state.Value is not { } dj) return state.Error!;
        var item = dj.Requests.FirstOrDefault(r => r.Id == id);
        if (item is null) return Results.NotFound(new { error = "That is no longer there." });
        if (!MayConfirm(http, item))
            return Results.Json(
                new { error = "Only the person it was sent to says what reached their phone." },
                statusCode: 403);

        // Only Direct requests are confirmed here. Bill-paid ones go through /collected, so one
        // request cannot be settled down both paths.
        if (item.Pay != "Direct")
            return Results.Conflict(new { error = "This one is paid with the customer's bill: staff collect it." });
        if (item.Collected) return Results.Conflict(new { error = "Already confirmed." });

        // A performer's request is theirs; otherwise the DJ it went to, the DJ
        // confirming it on their phone, or the one staff member who is the DJ.
        var djUser = item.ForUserId ?? item.DjUserId
            ?? (IsTheDj(http) ? CurrentUser.Id(http) : await DjUserAsync(db, dj, ct));

        if (djUser is null)
            return Results.Conflict(
                new { error = "Daltano doesn't know who the DJ is." });

        var settings = await BusinessSettings.GetAsync(db, ct);
        var (shopId, wrong) = await ShopContext.ForWriteAsync(http, db, ct);
        if (wrong is not null) return wrong;

        // Paid out where it landed, so the QR service sends no mobile
        // money of its own. Then the bar's record of it.
        var marked = await q.CallAsync<QrDjRequestOut>(
            HttpMethod.Post,
            $"qr/v1/pos/dj/{id}/collected",
            new QrDjCollectedRequest(
                item.ForUserId is null
                    ? "DJ (mobile money)"
                    : $"{item.ForName} (mobile money)"),
            ct);
        if (marked.Value is null) return marked.Error!;

        // A null settings row still records the tip. Only an explicit NotRecorded skips it, and
        // the QR service is marked either way.
        if (settings?.TipMode != TipMode.NotRecorded)
        {
            var what = item.ForUserId is null
                ? item.Kind == "Drink"
                    ? "For the DJ's drinks"
                    : item.Song is { } song ? $"Tip with \"{song}\"" : "Tip"
                : $"Performer tip for {item.ForName}";

            // One timestamp serves both fields because the money already landed in the recipient's
            // hands. It is received and paid out at the same moment.
            var now = DateTimeOffset.UtcNow;
            db.Tips.Add(new Tip
            {
                Id = Guid.CreateVersion7(),
                ShopId = shopId,
                UserId = djUser.Value,
                Amount = item.Amount,
                Method = PaymentMethod.MobileMoney,
                Note = Cut($"{what}: from {item.Name} ({item.Place}), sent straight to {(item.ForUserId is null ? "the DJ" : "them")}"),
                ReceivedAt = now,
                PaidOutAt = now,
            });
            await db.SaveChangesAsync(ct);
        }

        return Results.Ok(marked.Value);
    }

    /// <summary>
    /// May this user confirm what reached the DJ's phone? For a dj line, by
    /// the dj (whoever holds the booth's lease); for a performer's,
    /// by them; an admin, always.
    /// </summary>
    static bool MayConfirm(HttpContext http, QrDjRequestOut item) =>
        CurrentUser.IsAdmin(http)
        || (item.ForUserId is not null
                ? CurrentUser.Id(http) == item.ForUserId
                : IsTheDj(http)
                    && (item.DjUserId is null || item.DjUserId == CurrentUser.Id(http)));

    static async Task<IResult> GetAsync(HttpContext http, QrOrdering q, CancellationToken ct)
    {
        // The dj's own phone comes through its lease; only it says
        // seen=true. Everyone else stays a reader.
        var r = await q.CallAsync<QrDjState>(
            HttpMethod.Get,
            IsTheDj(http) ? "qr/v1/pos/dj?seen=true" : "qr/v1/pos/dj",
            ct: ct);
        if (r.Value is not { } dj) return r.Error!;
        // Only the DJ's own phone, signed in as someone the QR service does not yet name as the
        // DJ, takes over the booth. The PUT names this user with an empty number. If it fails, the
        // state already read is returned unchanged.
        if (IsTheDj(http) && CurrentUser.Id(http) is { } me && dj.UserId != me
            && await q.CallAsync<QrDjState>(
                   HttpMethod.Put,
                   "qr/v1/pos/dj",
                   new QrDjSettings(dj.On, CurrentUser.Name(http) ?? "The DJ", me, ""),
                   ct) is { Value: { } taken })
            dj = taken;
        return Results.Ok(dj);
    }

    // A performer signs in to QR as their own person — their tips are
    // theirs, no admin-entered copy. Set their own number here.
    static async Task<IResult> SetMyNumberAsync(
        PerformerNumberRequest request,
        HttpContext http,
        QrOrdering q,
        CancellationToken ct)
    {
        // Only a signed-in user with the Performer permission sets a number, and only their own,
        // keyed by their user id.
        if (CurrentUser.Id(http) is not { } me || !CurrentUser.Has(http, "Performer"))
            return Results.Json(new { error = "Only performers set their number here." }, statusCode: 403);

        return await q.Answer(q.CallAsync<QrPerformerOut>(
            HttpMethod.Put, $"qr/v1/pos/performers/{me}",
            new QrPerformerSettings(CurrentUser.Name(http), request.MobileMoney ?? "", null), ct));
    }

    /// <summary>The one using this phone is the DJ, not the venue: the dj's lease, not the till.</summary>
    static bool IsTheDj(HttpContext http) =>
        CurrentUser.Has(http, "DjBooth")
        && !CurrentUser.IsAdmin(http)
        && !CurrentUser.Has(http, "Sell");

    /// <summary>
    /// The staff member who is the DJ: the one the QR service names, while
    /// still an active user; otherwise the only active non-admin who may
    /// work the booth without selling. Several are nobody, not a guess.
    /// </summary>
    static async Task<Guid?> DjUserAsync(
        DaltanoDbContext db,
        QrDjState dj,
        CancellationToken ct)
    {
        // A DJ named by the QR service counts only while they are still an active user. A
        // deactivated one falls through to the search below.
        if (dj.UserId is { } known
            && await db.Users.AnyAsync(u => u.Id == known && u.IsActive, ct))
            return known;

        var djs = new List<Guid>();
        // This loads every active non-admin and checks their permissions one by one, so the cost
        // grows with the staff count.
        foreach (var user in await db.Users
                     .AsNoTracking()
                     .Where(u => u.IsActive && u.Role != UserRole.Admin)
                     .ToListAsync(ct))
        {
            var perms = await StaffAccess.PermissionsOfAsync(db, user, ct);
            if (perms.Contains("DjBooth") && !perms.Contains("Sell"))
                djs.Add(user.Id);
        }

        // Zero or several candidates both give null. Callers then refuse rather than credit the
        // wrong person.
        return djs.Count == 1 ? djs[0] : null;
    }

    /// <summary>
    /// What the signed-in user sees of tips: what's been left for
    /// them, their own mobile-money number and whether they take tips.
    /// </summary>
    static async Task<IResult> MyTipsAsync(HttpContext http, QrOrdering q, CancellationToken ct)
    {
        var me = CurrentUser.Id(http);

        var dj = await q.CallAsync<QrDjState>(HttpMethod.Get, "qr/v1/pos/dj", ct: ct);
        if (dj.Value is not { } state) return dj.Error!;

        var performers = await q.CallAsync<List<QrPerformerOut>>(HttpMethod.Get, "qr/v1/pos/performers", ct: ct);
        var mine = performers.Value?.FirstOrDefault(p => p.UserId == me);

        return Results.Ok(new
        {
            mobileMoney = mine?.MobileMoney,
            acceptsTips = mine?.AcceptsTips ?? true,
            requests = state.Requests.Where(r => r.ForUserId == me).OrderByDescending(r => r.CreatedAt).ToList(),
        });
    }

    /// <summary>
    /// A request paid with the customer's bill, collected by staff: the QR
    /// service marks it collected and the bar records the tip for the
    /// performer it was for, or the DJ.
    /// </summary>
    static async Task<IResult> CollectedAsync(
        Guid id,
        QrDjCollectRequest request,
        HttpContext http,
        DaltanoDbContext db,
        QrOrdering q,
        CancellationToken ct)
    {
        var state = await q.CallAsync<QrDjState>(HttpMethod.Get, "qr/v1/pos/dj", ct: ct);
        if (state.Value is not { } dj) return state.Error!;
        var item = dj.Requests.FirstOrDefault(r => r.Id == id);
        if (item is null) return Results.NotFound(new { error = "That is no longer there." });
        // The already-collected, zero-amount and Direct checks run before anything is written, so
        // a refused request leaves both the QR service and the tips table untouched.
        if (item.Collected)
            return Results.Conflict(new { error = $"Already collected by {item.CollectedBy ?? "someone"}." });
        if (item.Amount <= 0) return Results.Conflict(new { error = "There is no money on this one." });
        if (item.Pay == "Direct")
            return Results.Conflict(new
            {
                error = $"{item.Name} sent this by mobile money straight to {item.ForName ?? "the DJ"}, who confirms it on their phone.",
            });

        Guid userId;
        if (item.ForUserId is { } performerId)
        {
            // A performer's tip never falls back to the DJ. If that performer is no longer active,
            // the request is refused.
            if (!await db.Users.AnyAsync(u => u.Id == performerId && u.IsActive, ct))
                return Results.Conflict(new { error = $"{item.ForName ?? "That performer"} is no longer a user on the till." });
            userId = performerId;
        }
        else if (item.DjUserId is { } thatDj
                 && await db.Users.AnyAsync(u => u.Id == thatDj && u.IsActive, ct))
            userId = thatDj;
        else if (await DjUserAsync(db, dj, ct) is { } found)
            userId = found;
        else
            return Results.Conflict(new
            {
                error = "Daltano doesn't know who the DJ is. Open the DJ booth on the DJ's phone once (Users → Link this person's phone), then try again.",
            });

        var settings = await BusinessSettings.GetAsync(db, ct);
        // Collecting is refused outright when tips aren't recorded, unlike Direct confirmation,
        // which still marks the QR side.
        if (settings?.TipMode == TipMode.NotRecorded)
            return Results.Conflict(new { error = "This bar doesn't record tips (Settings). Hand the money to the DJ." });

        // A missing method means Cash. IsDefined rejects numeric strings such as "7" that TryParse
        // would otherwise accept.
        if (!Enum.TryParse<PaymentMethod>(request.Method ?? "Cash", true, out var method)
            || !Enum.IsDefined(method))
            return Results.BadRequest(new { error = "Method must be Cash, MobileMoney or Card." });

        var by = CurrentUser.Name(http) ?? "staff";
        var (shopId, wrong) = await ShopContext.ForWriteAsync(http, db, ct);
        if (wrong is not null) return wrong;

        // The QR service is marked before the tip row is added. A failure here leaves the bar's
        // records unchanged.
        var marked = await q.CallAsync<QrDjRequestOut>(
            HttpMethod.Post,
            $"qr/v1/pos/dj/{id}/collected",
            new QrDjCollectedRequest(by),
            ct);
        if (marked.Value is null) return marked.Error!;

        var what = item.ForUserId is null
            ? item.Kind == "Drink"
                ? "For the DJ's drinks"
                : item.Song is { } song ? $"Tip with \"{song}\"" : "Tip"
            : $"Performer tip for {item.ForName}";

        db.Tips.Add(new Tip
        {
            Id = Guid.CreateVersion7(),
            ShopId = shopId,
            UserId = userId,
            Amount = item.Amount,
            Method = method,
            Note = Cut($"{what}: from {item.Name} ({item.Place}), collected by {by}"),
            ReceivedAt = DateTimeOffset.UtcNow,
            // Cash for the DJ is handed over on the spot.
            PaidOutAt = item.ForUserId is null && method == PaymentMethod.Cash ? DateTimeOffset.UtcNow : null,
        });
        await db.SaveChangesAsync(ct);

        return Results.Ok(marked.Value);
    }

    /// <summary>
    /// Notes are capped at 200 characters, for example a 250-character note keeps its first 200.
    /// Cutting by UTF-16 units can split a surrogate pair.
    /// </summary>
    static string? Cut(string? s) =>
        s is null ? null : s.Length <= Tip.NoteMaxLength ? s : s[..Tip.NoteMaxLength];
}
