// Stand-in for the vendor's hub (see README.md): the QR ordering relay under qr/v1/pos/, as the service
// calls it, plus the one route through which a test (in place of a guest's phone) sends an order.
using ZalveRex.Licensing;

namespace ZalveRex.Stubs.Hub;

/// <summary>A guest's order as a test sends it: the place (its link token or its table id), the lines, and any DJ requests.</summary>
public sealed record GuestOrder(
    string? Token, Guid? PosTableId, IReadOnlyList<GuestLine>? Lines, string? CustomerName = null, string? Customer = null,
    string? Note = null, string? RegularCode = null, string? Giveaway = null, string? Location = null, int? DistanceMeters = null,
    IReadOnlyList<GuestDjRequest>? Dj = null);

public sealed record GuestLine(Guid ProductId, decimal Quantity, string? Note = null);

/// <summary>A song, shout-out, drink or tip for the DJ, or for a performer when ForUserId is given. Pay is Bill or Direct.</summary>
public sealed record GuestDjRequest(string Kind, string? Song, string? Artist, string? Shoutout, decimal Amount, string Pay = "Bill", Guid? ForUserId = null);

public sealed record GuestOrderAnswer(QrOrderOut? Order, IReadOnlyList<QrDjRequestOut> Dj);

public static class QrRoutes
{
    private const string Me = "installation";

    public static void Map(WebApplication app)
    {
        var pos = app.MapGroup("/qr/v1/pos").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var hub = http.RequestServices.GetRequiredService<HubState>();
            Guid.TryParse(http.Request.Headers["X-Installation-Id"], out var id);
            lock (hub.Gate)
                http.Items[Me] = hub.Known(id, http.Request.Headers["X-Installation-Secret"]);
            return http.Items[Me] is null ? HubServer.Unknown() : await next(context);
        });

        pos.MapGet("/shop", (HttpContext http, HubState hub) => With(http, hub, i => Results.Ok(i.Shop())));

        pos.MapPut("/shop", (QrPublishRequest r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            (i.ShopName, i.MenuHash, i.Menu) = (r.BusinessName, r.MenuHash, r.Menu);
            // A place keeps its link while it stays on the floor; one taken off stops taking orders.
            for (var n = 0; n < i.Places.Count; n++)
                i.Places[n] = i.Places[n] with { IsActive = r.Places.Any(p => p.PosTableId == i.Places[n].PosTableId) };
            foreach (var p in r.Places)
            {
                var at = i.Places.FindIndex(x => x.PosTableId == p.PosTableId);
                if (at < 0) i.Places.Add(NewLink(http, new QrPlaceOut(p.PosTableId, p.Label, p.Area, "", null, true)));
                else i.Places[at] = i.Places[at] with { Label = p.Label, Area = p.Area };
            }
            return Results.Ok(i.Shop());
        }));

        pos.MapPut("/settings", (QrSettingsRequest r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            i.OrderingOpen = r.OrderingOpen ?? i.OrderingOpen;
            (i.Latitude, i.Longitude) = r.ClearLocation ? (null, null) : (r.Latitude ?? i.Latitude, r.Longitude ?? i.Longitude);
            i.RadiusMeters = r.RadiusMeters ?? i.RadiusMeters;
            i.BlockWithoutLocation = r.BlockWithoutLocation ?? i.BlockWithoutLocation;
            i.DjTips = r.DjTips ?? i.DjTips;
            i.PerformerTips = r.PerformerTips ?? i.PerformerTips;
            return Results.Ok(i.Shop());
        }));

        pos.MapPost("/places/{id:guid}/new-link", (Guid id, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            var at = i.Places.FindIndex(p => p.PosTableId == id);
            if (at < 0) return Results.NotFound(new { error = "That place isn't on the published floor." });
            i.Places[at] = NewLink(http, i.Places[at]);
            return Results.Ok(i.Shop());
        }));

        pos.MapGet("/orders", (HttpContext http, HubState hub) => With(http, hub, i =>
            Results.Ok(new QrOrdersResponse(i.OrderingOpen, i.TakingOrders, [.. i.Orders]))));

        pos.MapPost("/orders/{id:guid}/status", (Guid id, QrStatusRequest r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            if (i.Orders.FirstOrDefault(o => o.Id == id) is not { } o) return Gone();
            // "From" is the status the caller saw: a move from anything else has been overtaken.
            if (r.From is { } from && from != o.Status) return Results.Conflict(new { error = $"This order is {o.Status} now." });
            var now = DateTimeOffset.UtcNow;
            o = o with { Status = r.Status, UpdatedAt = now };
            o = r.Status switch
            {
                "Accepted" => o with
                {
                    AcceptedAt = o.AcceptedAt ?? now, AnsweredBy = r.By ?? o.AnsweredBy, TabNumber = r.TabNumber ?? o.TabNumber,
                    HasDrinks = r.HasDrinks ?? o.HasDrinks, HasFood = r.HasFood ?? o.HasFood, KitchenNumber = r.KitchenNumber ?? o.KitchenNumber,
                    FoodStatus = r.HasFood == true ? o.FoodStatus ?? "Cooking" : o.FoodStatus,
                },
                "Pending" => o with { AcceptedAt = null, AnsweredBy = null },
                "Declined" => o with { AnsweredBy = r.By, DeclineReason = r.Reason },
                "Served" => o with { DrinksServedAt = o.DrinksServedAt ?? now },
                _ => o,
            };
            return Results.Ok(i.Replace(o));
        }));

        pos.MapPost("/orders/{id:guid}/food", (Guid id, QrFoodRequest r, HttpContext http, HubState hub) => With(http, hub, i =>
            i.Orders.FirstOrDefault(o => o.Id == id) is { } o
                ? Results.Ok(i.Replace(o with
                {
                    FoodStatus = r.Status, UpdatedAt = DateTimeOffset.UtcNow,
                    FoodReadyAt = r.Status == "Ready" ? DateTimeOffset.UtcNow : o.FoodReadyAt,
                }))
                : Gone()));

        pos.MapGet("/promos", (HttpContext http, HubState hub) => With(http, hub, i => Results.Ok(i.Promos.ToList())));

        pos.MapPost("/promos", (QrPromoIn r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            var gifts = r.GiveawayItems?.Select(id => new QrGiveawayItem(id, i.MenuItem(id)?.Name ?? "?")).ToList();
            // No start is from now; no end is until it is taken off.
            i.Promos.Add(new QrPromoOut(Guid.NewGuid(), r.Title ?? "", r.Detail, r.StartsAt ?? DateTimeOffset.UtcNow,
                r.EndsAt ?? DateTimeOffset.MaxValue, r.RepeatDays ?? 0, r.StartTime, r.EndTime, null,
                r.GiveawayCount, gifts, r.GiveawayCount, r.Performers));
            return Results.Ok(i.Promos.ToList());
        }));

        pos.MapDelete("/promos/{id:guid}", (Guid id, HttpContext http, HubState hub) => With(http, hub, i =>
            i.Promos.RemoveAll(p => p.Id == id) > 0 ? Results.Ok(i.Promos.ToList()) : Results.NotFound(new { error = "That promotion is no longer there." })));

        pos.MapGet("/dj", (bool? seen, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            if (seen == true) i.Dj = i.Dj with { SeenAt = DateTimeOffset.UtcNow };
            return Results.Ok(i.DjNow());
        }));

        pos.MapPut("/dj", (QrDjSettings r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            // Without a user (the till's own switch) only On changes.
            i.Dj = r.UserId is null ? i.Dj with { On = r.On } : i.Dj with
            {
                On = r.On, Name = r.Name, UserId = r.UserId, MobileMoney = r.MobileMoney ?? i.Dj.MobileMoney,
                PresenceMinutes = r.PresenceMinutes ?? i.Dj.PresenceMinutes,
                Presence = r.BackInMinutes is > 0 ? "Away" : "Here",
                BackAt = r.BackInMinutes is { } m and > 0 ? DateTimeOffset.UtcNow.AddMinutes(m) : null,
            };
            return Results.Ok(i.DjNow());
        }));

        pos.MapPost("/dj/{id:guid}/status", (Guid id, QrDjStatusRequest r, HttpContext http, HubState hub) => With(http, hub, i =>
            ChangeDj(i, id, d => d with { Status = r.Status })));

        pos.MapPost("/dj/{id:guid}/collected", (Guid id, QrDjCollectedRequest r, HttpContext http, HubState hub) => With(http, hub, i =>
            ChangeDj(i, id, d => d with { Collected = true, CollectedBy = r.By })));

        pos.MapGet("/performers", (HttpContext http, HubState hub) => With(http, hub, i => Results.Ok(i.Performers.Values.ToList())));

        pos.MapPut("/performers/{userId:guid}", (Guid userId, QrPerformerSettings r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            var was = i.Performers.GetValueOrDefault(userId);
            var now = new QrPerformerOut(userId, r.Name ?? was?.Name ?? "", r.AcceptsTips ?? was?.AcceptsTips ?? true, r.MobileMoney ?? was?.MobileMoney);
            return Results.Ok(i.Performers[userId] = now);
        }));

        pos.MapPost("/regulars", (HttpContext http, HubState hub) => With(http, hub, i =>
        {
            var code = hub.NextRegularCode();
            i.Regulars[code] = null;
            return Results.Ok(new QrRegularCode(code));
        }));

        pos.MapPut("/regulars/{code}", (string code, QrRegularProgress r, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            i.Regulars[code] = r;
            return Results.Ok(new QrRegularCode(code));
        }));

        // What a regular's card shows: the progress the service last sent for the code.
        pos.MapGet("/regulars/{code}", (string code, HttpContext http, HubState hub) => With(http, hub, i =>
            i.Regulars.TryGetValue(code, out var p) ? Results.Ok(p ?? new QrRegularProgress(null, null)) : Results.NotFound(new { error = "No such code." })));

        pos.MapPut("/images/{key}", async (string key, string? v, HttpRequest request, HttpContext http, HubState hub) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            return With(http, hub, i =>
            {
                i.Images[key] = (v ?? "", buffer.ToArray(), request.ContentType ?? "application/octet-stream");
                return Results.NoContent();
            });
        });

        pos.MapDelete("/images/{key}", (string key, HttpContext http, HubState hub) => With(http, hub, i =>
        {
            i.Images.Remove(key);
            return Results.NoContent();
        }));

        pos.MapGet("/images/{key}", (string key, HttpContext http, HubState hub) => With(http, hub, i =>
            i.Images.TryGetValue(key, out var image) ? Results.Bytes(image.Data, image.ContentType) : Results.NotFound()));

        // In place of a guest's phone: an order for a published place, priced from the published menu.
        app.MapPost("/test/qr/orders", (GuestOrder r, HubState hub) =>
        {
            lock (hub.Gate)
            {
                var (i, place) = hub.Installations.Values
                    .SelectMany(x => x.Places.Where(p => p.IsActive && (p.Token == r.Token || p.PosTableId == r.PosTableId)).Select(p => (x, p)))
                    .FirstOrDefault();
                if (i is null) return Results.NotFound(new { error = "No published place has that link." });
                if (!i.TakingOrders) return Results.Conflict(new { error = "This place isn't taking orders right now." });
                var lines = new List<QrOrderLineOut>();
                foreach (var l in r.Lines ?? [])
                {
                    if (i.MenuItem(l.ProductId) is not { } item || l.Quantity <= 0)
                        return Results.BadRequest(new { error = $"{l.ProductId} isn't on the published menu." });
                    lines.Add(new QrOrderLineOut(item.Id, item.Name, l.Quantity, item.Price, l.Note, item.Food));
                }
                if (lines.Count == 0 && r.Dj is not { Count: > 0 }) return Results.BadRequest(new { error = "Nothing ordered." });

                var now = DateTimeOffset.UtcNow;
                var number = i.Orders.Count + 1;
                var dj = (r.Dj ?? []).Select(d => new QrDjRequestOut(Guid.NewGuid(), d.Kind, d.Song!, d.Artist!, d.Shoutout!,
                    r.CustomerName ?? "Guest", place.Label, d.Amount, "Waiting", false, now, now, null, d.Pay, r.Customer,
                    lines.Count > 0 ? number : null, d.ForUserId, d.ForUserId is { } u ? i.Performers.GetValueOrDefault(u)?.Name : null,
                    d.ForUserId is null ? i.Dj.UserId : null, d.ForUserId is null ? i.Dj.Name : null)).ToList();
                i.DjRequests.AddRange(dj);

                QrOrderOut? order = null;
                if (lines.Count > 0)
                {
                    order = new QrOrderOut(Guid.NewGuid(), number, "Pending", place.Label, place.PosTableId, r.CustomerName, r.Customer,
                        r.Note, lines, lines.Sum(l => l.Quantity * l.UnitPrice), lines.Any(l => !l.Food), lines.Any(l => l.Food),
                        null, null, null, now, now, Location: r.Location, DistanceMeters: r.DistanceMeters, RegularCode: r.RegularCode,
                        Giveaway: r.Giveaway, DjTotal: dj.Where(d => d.Pay == "Bill").Sum(d => d.Amount));
                    i.Orders.Add(order);
                }
                return Results.Ok(new GuestOrderAnswer(order, dj));
            }
        });
    }

    /// <summary>Runs a change on the calling installation's state under the one lock.</summary>
    private static IResult With(HttpContext http, HubState hub, Func<Installation, IResult> change)
    {
        lock (hub.Gate) return change((Installation)http.Items[Me]!);
    }

    /// <summary>A fresh link for a place: the old token stops working.</summary>
    private static QrPlaceOut NewLink(HttpContext http, QrPlaceOut place)
    {
        var token = HubState.NewToken();
        return place with { Token = token, Url = $"{http.Request.Scheme}://{http.Request.Host}/qr/{token}" };
    }

    private static IResult ChangeDj(Installation i, Guid id, Func<QrDjRequestOut, QrDjRequestOut> change)
    {
        var at = i.DjRequests.FindIndex(d => d.Id == id);
        if (at < 0) return Results.NotFound(new { error = "That request is no longer there." });
        return Results.Ok(i.DjRequests[at] = change(i.DjRequests[at]) with { UpdatedAt = DateTimeOffset.UtcNow });
    }

    private static IResult Gone() => Results.NotFound(new { error = "That order is no longer there." });
}
