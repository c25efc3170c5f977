using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Users;
using ZalveRex.Api.Business;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>
/// QR ordering, POS end. Picks up the menu, the layout and the logo
/// from the database, pushes them to the cloud, and takes accept / decline
/// from the queue.
/// </summary>
public sealed partial class QrOrdering
{
    private readonly LicenceService _licences;
    private readonly IHttpClientFactory _httpClients;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<QrOrdering> _logger;

    public QrOrdering(LicenceService licences, IHttpClientFactory httpClients, IServiceScopeFactory scopes, ILogger<QrOrdering> logger)
    {
        _licences = licences;
        _httpClients = httpClients;
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>The hash of the picture the cloud last accepted.</summary>
    private string? _sentKey;

    /// <summary>When we last assembled the picture - a safety net, not a schedule.</summary>
    private DateTimeOffset _sentAt;

    /// <summary>One publish at a time. The order screen publishes on every poll;
    /// without this they all assemble the whole picture together, and
    /// on a machine that is holding up the payment screen. The others wait
    /// for the publish that is running.</summary>
    private readonly SemaphoreSlim _publishGate = new(1, 1);

    /// <summary>The largest banner picture we take: 600 KB.</summary>
    private const int QrPictureMaxBytes = 614400;

    public static void Map(RouteGroupBuilder bar)
    {
        var g = bar.MapGroup("/qr");

        // Whether we are on the directory, and at what address - everything the
        // settings screen says. Reads the cloud's own account of it, so it is
        // exactly what the cloud believes, not what we hope.
        g.MapGet("", (QrOrdering q, CancellationToken ct) => q.Answer(q.StateAsync(force: true, ct: ct)));

        g.MapPut("/settings", (QrSettingsRequest r, QrOrdering q, CancellationToken ct) => q.Answer(q.SaveSettingsAsync(r, ct))).RequireAuthorization("Admin");

        // The banner as bytes plus its content type - a public GET.
        g.MapGet("/banner", async (DaltanoDbContext db, CancellationToken ct) => await BannerAsync(db, ct) is { } logo ? Results.Bytes(logo.Data, logo.ContentType) : Results.NotFound());

        // The footer under the card = the DJ-booth banner: same picture and
        // width. The settings screen uploads and takes it away through these;
        // the popup and the order screen read it back. The storage engine can
        // keep the picture in one column or one file - nobody out here needs
        // to know which.
        g.MapPut("/banner", async (HttpContext http, DaltanoDbContext db, QrOrdering q, CancellationToken ct) => await q.SaveBannerAsync(http, db, ct)).RequireAuthorization("Admin");
        g.MapDelete("/banner", async (DaltanoDbContext db, QrOrdering q, CancellationToken ct) => await q.RemoveBannerAsync(db, ct)).RequireAuthorization("Admin");

        // A new link for one place: the old one stops taking orders, and
        // whatever was still on its screen dies with it.
        g.MapPost("/places/{tableId:guid}/new-link", (Guid tableId, QrOrdering q, CancellationToken ct) => q.Answer(q.NewLinkAsync(tableId, ct))).RequireAuthorization("Admin");

        // The orders that have come in - straight from the cloud. It also
        // publishes the menu, because this screen asks for these every
        // few moments: an item that ran out is off already.
        g.MapGet("/orders", async Task<IResult> (QrOrdering q, HttpContext http, DaltanoDbContext db, CancellationToken ct) =>
            await q.PosOrdersAsync(http, db, ct));

        QrDjBooth.Map(g);

        // The full menu as we would publish it. Built from our own database:
        // whatever we cannot sell is not on the card here either.
        g.MapGet("/menu", async Task<IResult> (DaltanoDbContext db, CancellationToken ct) =>
        {
            // This uses the same builder as the publish, so the menu shown here matches what would
            // be sent.
            var (_, menu, _, _) = await BuildAsync(db, ct);
            return Results.Ok(menu);
        });

        // -------------------------------------------------- promotions
        // The POS end of the promo book. Everything goes to the cloud.

        g.MapGet("/promos", (QrOrdering q, CancellationToken ct) => q.Answer(q.CallAsync<List<QrPromoOut>>(HttpMethod.Get, "qr/v1/pos/promos", null, ct)));

        g.MapPost("/promos", (QrPromoIn r, QrOrdering q, CancellationToken ct) => q.Answer(q.CallAsync<List<QrPromoOut>>(HttpMethod.Post, "qr/v1/pos/promos", r, ct)));

        g.MapDelete("/promos/{id:guid}", (Guid id, QrOrdering q, CancellationToken ct) => q.Answer(q.CallAsync<List<QrPromoOut>>(HttpMethod.Delete, $"qr/v1/pos/promos/{id}", null, ct)));

        // OK at a place. "From" is how the cloud knows which table's request
        // this answer was FOR - so an answer can never be credited to the wrong
        // printout, and is thrown away if that request already ran out.
        g.MapPost("/orders/{id:guid}/accept", async (Guid id, QrAcceptRequest r, HttpContext http, DaltanoDbContext db, BarPricing pricing, QrOrdering q, CancellationToken ct) =>
            await q.AcceptAsync(id, r, http, db, pricing, ct));

        g.MapPost("/orders/{id:guid}/decline", (Guid id, QrDeclineRequest r, QrOrdering q, CancellationToken ct) =>
            q.Answer(q.StatusAsync(id, new QrStatusRequest("Declined", r.From ?? "Pending", Reason: r.Reason, By: r.By), ct)));

        // Drinks get recorded when the drinks do - and the staff button covers
        // it too. On food the kitchen ticket is moved along beside it, so
        // what the guest is told is what the kitchen has on its screen.
        g.MapPost("/orders/{id:guid}/status", async (Guid id, QrMoveRequest r, HttpContext http, DaltanoDbContext db, QrOrdering q, CancellationToken ct) =>
        {
            // Only these three statuses are accepted here. Decline and the food-only move have
            // their own endpoints.
            if (r.Status is not ("Making" or "OnTheWay" or "Served")) return Results.BadRequest(new { error = "Status must be Making, OnTheWay or Served." });

            var moved = await q.StatusAsync(id, new QrStatusRequest(r.Status, r.From, By: r.By), ct);

            if (moved.Value is { } order)
            {
                // Drinks are recorded only when the order moves to OnTheWay or Served, not when it
                // moves to Making.
                if (r.Status is "OnTheWay" or "Served") await DrinksFromAsync(db, http, order, r.PouredBy, r.AlsoPouredBy, ct);
                // The kitchen ticket is moved only for orders without drinks that carry both a
                // kitchen number and a food status from the cloud.
                if (order is { HasDrinks: false, KitchenNumber: { } kitchenNumber, FoodStatus: { } food })
                    await KitchenOrders.FollowStaffAsync(db, kitchenNumber, food, by: CurrentUser.Id(http), ct);
            }

            return moved.Value is { } o ? Results.Ok(o) : moved.Error;
        });

        // A move of the food alone - kitchen only, never drinks: the drinks
        // board does not care what the food is doing.
        g.MapPost("/orders/{id:guid}/food", SetFoodStatusAsync);
    }

    // ------------------------------------------------------------- state / publish

    /// <summary>
    /// Publishes the picture and reads back the cloud's account of the shop.
    /// A publish that actually ran answers for itself; otherwise the shop
    /// state is fetched from the cloud.
    /// </summary>
    public async Task<Result<QrShopState>> StateAsync(bool force, CancellationToken ct)
    {
        // A publish that ran answers with the cloud's state directly, which saves a second round
        // trip.
        if (await PublishAsync(force, ct) is { } replaced) return replaced;

        return await CallAsync<QrShopState>(HttpMethod.Get, "qr/v1/pos/shop", null, ct);
    }

    /// <summary>
    /// The cloud's answer to the publish. <c>null</c> when nothing was
    /// published - too soon since the last one, or the picture has not changed.
    /// </summary>
    private async Task<Result<QrShopState>?> PublishAsync(bool force, CancellationToken ct)
    {
        // One pass at a time. The wait happens inside ct: a poll that gives up
        // waiting is cancelled with it, so no worker outlives its HTTP request.
        await _publishGate.WaitAsync(ct);
        try { return await PublishOneAsync(force, ct); }
        finally { _publishGate.Release(); }
    }

    private async Task<Result<QrShopState>?> PublishOneAsync(bool force, CancellationToken ct)
    {
        // Unforced, the picture is assembled at most once a minute.
        if (!force && DateTimeOffset.UtcNow - _sentAt < TimeSpan.FromMinutes(1)) return null;

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();

        var (name, menu, places, logo) = await BuildAsync(db, ct);
        var banner = (await BannerAsync(db, ct))?.Version;

        // The menu's own hash travels with the page.
        var menuHash = Hash(JsonSerializer.Serialize(menu, Json));

        // Hashed over the WHOLE picture, not just the menu part: a shop that
        // goes from one table to twenty changed nothing in the menu, and the
        // new places still have to go up.
        var key = Hash(menuHash + JsonSerializer.Serialize(places, Json) + name + logo + banner);

        // Remembered BEFORE the call, success or not. Stamping only when the
        // cloud answered would mean every poll after a failure retried the
        // full picture, for exactly the minutes it could least afford it.
        _sentAt = DateTimeOffset.UtcNow;

        // A forced publish always sends, even when the key matches, so the settings screen and
        // banner changes get a fresh answer from the cloud.
        if (!force && key == _sentKey) return null;

        var replaced = await CallAsync<QrShopState>(HttpMethod.Put, "qr/v1/pos/shop", new QrPublishRequest(name, menuHash, menu, places, logo, banner), ct);

        if (replaced.Value is { } state)
        {
            // Remembered only once the cloud has the page: if this PUT died
            // because the connection did, the next poll retries it all.
            _sentKey = key;

            // The shop picture goes out AFTER the page does - the page is what
            // takes the orders, the pictures are what makes the screen nice.
            SendPicturesInBackground(menu, logo, banner, state);
        }

        return replaced;
    }

    /// <summary>The name, the menu and the floor layout.</summary>
    private static async Task<(string? Name, QrMenu Menu, List<QrPlaceIn> Places, string? LogoVersion)> BuildAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == BusinessSettings.SingletonId, ct);

        // The selling menu: active products of active (or no) categories, cheapest first within a
        // category, so the card never offers what the till could not ring up.
        var products = await db.Products.AsNoTracking()
            .Where(p => p.IsActive && (p.Category == null || p.Category.IsActive))
            .OrderBy(p => p.Category == null ? "~" : p.Category.Name).ThenBy(p => p.Name)
            .Select(p => new { p.Id, p.Name, p.UnitPrice, Category = p.Category == null ? "Other" : p.Category.Name, p.CategoryId })
            .ToListAsync(ct);
        var ids = products.Select(p => p.Id).ToList();
        // A picture's version is its upload count, so a new photo goes up again.
        var pictures = await db.ProductImages.AsNoTracking().Where(i => ids.Contains(i.ProductId))
            .ToDictionaryAsync(i => i.ProductId, i => i.Version.ToString(), ct);
        var kitchen = (await db.BarCategoryStations.AsNoTracking().Where(s => s.Station == PrintStation.Kitchen)
            .Select(s => s.CategoryId).ToListAsync(ct)).ToHashSet();
        var menu = new QrMenu(MenuCategories(products.Select(p => (p.Id, p.Name, p.UnitPrice, p.Category, p.CategoryId)), pictures, kitchen));

        // Places are sorted by sort order, then name, so the serialized list, and with it the key,
        // stays stable from one call to the next.
        var places = await db.BarTables.AsNoTracking().Where(t => t.IsActive)
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Name)
            .Select(t => new QrPlaceIn(t.Id, t.Name, t.Area))
            .ToListAsync(ct);

        // A changed logo has to change the version, or nothing goes up and the
        // screen keeps the old face.
        var logo = await LogoAsync(db, ct);
        return (settings?.BusinessName, menu, places, logo?.Version);
    }

    /// <summary>The logo, kept in the database as bytes.</summary>
    private static async Task<Logo?> LogoAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().Where(s => s.Id == BusinessSettings.SingletonId).Select(s => new { s.Logo, s.LogoContentType }).FirstOrDefaultAsync(ct);
        // Its version comes from hashing the bytes, so identical bytes never trigger a resend.
        return settings?.Logo is { Length: > 0 } inColumn && settings.LogoContentType is { } t ? new("col-" + Hash(inColumn), inColumn, t) : null;
    }

    /// <summary>The DJ-booth banner and the footer under the card - same picture, same width.</summary>
    private static async Task<Logo?> BannerAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var row = await db.BusinessSettings.AsNoTracking().Where(s => s.Id == BusinessSettings.SingletonId).Select(s => new { s.QrBanner, s.QrBannerContentType }).FirstOrDefaultAsync(ct);
        return row?.QrBanner is { Length: > 0 } inColumn ? new("col-" + Hash(inColumn), inColumn, row.QrBannerContentType ?? "image/jpeg") : null;
    }

    // -------------------------------------------------- DJ booth banner

    /// <summary>Saves the banner: a JPEG, PNG or WebP of up to 600 KB. Stored, then published at once.</summary>
    private async Task<IResult> SaveBannerAsync(HttpContext http, DaltanoDbContext db, CancellationToken ct)
    {
        // Parameters such as "; charset" are cut off and the type is lowercased before the check.
        // Only the three listed image types are accepted.
        var contentType = http.Request.ContentType?.Split(';')[0].Trim().ToLowerInvariant();
        if (contentType is not ("image/jpeg" or "image/png" or "image/webp"))
            return Results.BadRequest(new { error = "The photo must be JPEG, PNG or WebP." });

        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer, ct);

        // An empty body is refused as well. The limit is 614400 bytes, which the error message
        // reports as 600 KB.
        if (buffer.Length == 0 || buffer.Length > QrPictureMaxBytes)
            return Results.BadRequest(new { error = $"The photo must be under {QrPictureMaxBytes / 1024} KB." });

        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == BusinessSettings.SingletonId, ct);
        // Business settings must have row id 1. Without it, no banner can be stored.
        if (settings is null) return Results.Conflict(new { error = "Business setup has not been completed." });

        // The database only. The forced publish below sends the picture up.
        settings.QrBanner = buffer.ToArray();
        settings.QrBannerContentType = contentType;

        await db.SaveChangesAsync(ct);

        // The forced publish is what puts the new picture up - its failure is
        // the answer.
        return await PublishAsync(force: true, ct) is { Error: { } published } ? published : Results.NoContent();
    }

    /// <summary>Takes it away - the DJ booth reverts to its own design, and the cloud drops the picture on the next push.</summary>
    private async Task<IResult> RemoveBannerAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // This clears both columns in one statement.
        await db.BusinessSettings.Where(s => s.Id == BusinessSettings.SingletonId)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.QrBanner, (byte[]?)null).SetProperty(s => s.QrBannerContentType, (string?)null), ct);

        return await PublishAsync(force: true, ct) is { Error: { } published } ? published : Results.NoContent();
    }

    /// <summary>
    /// Pushes the shop picture - logo, banner, every product photo - off the
    /// publish task.
    ///
    /// Decoupled from the page publish: during a cloud outage the page must
    /// keep taking orders even when the pictures cannot go up.
    ///
    /// Only photos the cloud is missing, or holds at another version, go up:
    /// the shop state lists its images by version. What does not match the
    /// menu any more comes off the cloud.
    ///
    /// One pass at a time, and only ever one: the pushes arrive in a burst,
    /// and a second pass would only re-read the same answer.
    /// </summary>
    private void SendPicturesInBackground(QrMenu menu, string? logoVersion, string? bannerVersion, QrShopState state)
    {
        // item id => version, everything the menu calls for right now.
        var wanted = menu.Categories.SelectMany(c => c.Items).Where(i => i.Image is not null).ToDictionary(i => i.Id.ToString(), i => i.Image!);

        // The shop pictures travel under fixed ids: "logo" and "banner" are
        // the ones both ends already know.
        if (logoVersion is not null) wanted["logo"] = logoVersion;
        if (bannerVersion is not null) wanted["banner"] = bannerVersion;

        var have = state.Images ?? new Dictionary<string, string>();

        // An image goes up when the cloud has no entry for its id, or has one at a different
        // version. Versions are compared as strings, so any change to how a version is built
        // resends every picture once.
        var send = wanted.Where(w => !have.TryGetValue(w.Key, out var version) || version != w.Value).Select(w => w.Key).ToList();
        // Anything the cloud holds that the current menu, logo or banner does not ask for is
        // deleted. That includes the logo or banner once it is taken away, since it then gets no
        // key in the wanted map.
        var remove = have.Keys.Where(i => !wanted.ContainsKey(i)).ToList();

        if (send.Count == 0 && remove.Count == 0) return;
        // Only one background picture pass runs at a time. A call that loses this exchange returns
        // without sending anything, so its list of missing pictures is dropped and they go up only
        // when a later publish finds them still missing.
        if (Interlocked.Exchange(ref _sendingPictures, 1) == 1) return;

        _ = Task.Run(() => SendPicturesAsync(have, wanted));
    }

    private int _sendingPictures;

    /// <summary>Adds the installation's credentials to a request for the cloud.</summary>
    private static HttpRequestMessage Signed(HttpRequestMessage message, Guid installationId, string secret)
    {
        message.Headers.Add("X-Installation-Id", installationId.ToString());
        message.Headers.Add("X-Installation-Secret", secret);
        return message;
    }

    // ------------------------------------------------------- settings / links / orders

    public Task<Result<QrShopState>> SaveSettingsAsync(QrSettingsRequest request, CancellationToken ct) =>
        CallAsync<QrShopState>(HttpMethod.Put, "qr/v1/pos/settings", request, ct);

    public Task<Result<QrShopState>> NewLinkAsync(Guid tableId, CancellationToken ct) =>
        CallAsync<QrShopState>(HttpMethod.Post, $"qr/v1/pos/places/{tableId}/new-link", null, ct);

    /// <summary>
    /// The orders from the cloud. While ordering is open the menu is published
    /// beside them; a failed publish never spoils the list.
    /// </summary>
    public async Task<Result<QrOrdersResponse>> OrdersAsync(CancellationToken ct)
    {
        var orders = await CallAsync<QrOrdersResponse>(HttpMethod.Get, "qr/v1/pos/orders", null, ct);

        // The menu is published only while the cloud reports ordering open. Publish failures are
        // logged, and the orders list is still returned.
        if (orders.Value is { OrderingOpen: true })
        {
            try
            {
                // A cancelled request still cancels the publish, because
                // OperationCanceledException is not caught here.
                await PublishAsync(force: false, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogInformation(ex, "Publishing the QR menu failed");
            }
        }

        return orders;
    }
}
