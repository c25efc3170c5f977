using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Orders from the phone: the staff's food updates, the menu's categories and the pictures
/// the phone menu shows.
/// </summary>
public sealed partial class QrOrdering
{
    /// <summary>
    /// Marks a phone order's food as ready or served at the subscription. A served order names
    /// the current user as the one who brought the food, unless someone already did, and the
    /// kitchen's ticket follows.
    /// </summary>
    internal static async Task<IResult> SetFoodStatusAsync(Guid id, QrFoodRequest r, QrOrdering q,
        DaltanoDbContext db, HttpContext http, CancellationToken ct)
    {
        if (r.Status is not ("Ready" or "Served"))
            return Results.BadRequest(new { error = "Food status must be Ready or Served." });
        var result = await q.CallAsync<QrOrderOut>(HttpMethod.Post, $"qr/v1/pos/orders/{id}/food", r, ct);
        // Only a successful Served update records who served. The null check keeps any earlier
        // server already on the row.
        if (result.Value is not null && r.Status == "Served" && CurrentUser.Id(http) is { } me)
            await db.QrOrderStaff
                .Where(o => o.OrderId == id && o.FoodByUserId == null)
                .ExecuteUpdateAsync(s => s.SetProperty(o => o.FoodByUserId, me), ct);
        // The kitchen ticket follows whenever the order has a kitchen number, whether the food is
        // now Ready or Served.
        if (result.Value is { KitchenNumber: { } number })
            await KitchenOrders.FollowStaffAsync(db, number, r.Status, CurrentUser.Id(http), ct);
        return result.Value is { } order ? Results.Ok(order) : result.Error;
    }

    /// <summary>
    /// The menu's categories, each with its products, their pictures and whether the product
    /// goes to the kitchen.
    /// </summary>
    private static List<QrMenuCategory> MenuCategories(
        IEnumerable<(Guid Id, string Name, decimal UnitPrice, string Category, Guid? CategoryId)> products,
        IReadOnlyDictionary<Guid, string> pictures, HashSet<Guid> kitchen)
        => products
            .GroupBy(p => p.Category)
            .Select(g => new QrMenuCategory(g.Key, g.Select(p => new QrMenuItem(p.Id, p.Name, p.UnitPrice, null,
                pictures.GetValueOrDefault(p.Id), p.CategoryId is { } c && kitchen.Contains(c))).ToList()))
            .ToList();

    /// <summary>An order whose food the kitchen still has to deal with.</summary>
    private static bool IsInKitchen(QrOrderOut o)
        => o.HasFood && o.KitchenNumber is not null && o.FoodStatus != "Served"
            && o.Status is not ("Pending" or "Declined" or "Expired");

    /// <summary>Everyone an order's staff row names.</summary>
    private static Guid?[] StaffUserIds(QrOrderStaff r)
        => [r.BartenderUserId, r.WaiterUserId, r.GivenByUserId, r.DrinksByUserId, r.FoodByUserId];

    /// <summary>
    /// Removes the pictures the subscription has that the menu no longer wants and uploads
    /// those it lacks or holds in another version. Busy or refused uploads are retried a few
    /// times; a refusal makes the next run compare again.
    /// </summary>
    private async Task SendPicturesAsync(IReadOnlyDictionary<string, string> have, Dictionary<string, string> wanted)
    {
        // A key is sent when the subscription lacks it or holds a different version. For example,
        // a "logo" held as "v1" but wanted as "v2" is sent again.
        var send = wanted.Where(w => have.GetValueOrDefault(w.Key) != w.Value).Select(w => w.Key).ToList();
        var remove = have.Keys.Where(k => !wanted.ContainsKey(k)).ToList();
        try
        {
            try
            {
                var (installationId, secret) = await _licences.HubCredentialsAsync(CancellationToken.None);
                // With no secret nothing can be signed, so the run stops without uploading
                // anything.
                if (string.IsNullOrEmpty(secret))
                    return;
                var client = _httpClients.CreateClient("licensing");
                var refused = false;
                foreach (var key in remove)
                {
                    using var request = Signed(new HttpRequestMessage(HttpMethod.Delete, "qr/v1/pos/images/" + key), installationId, secret);
                    using var response = await client.SendAsync(request);
                }
                foreach (var key in send)
                {
                    // Each picture is read through its own scope and DbContext, and that scope is
                    // disposed before the next key.
                    using var scope = _scopes.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();
                    byte[]? data;
                    string contentType;
                    if (key == "logo")
                    {
                        var logo = await LogoAsync(db, CancellationToken.None);
                        data = logo?.Data;
                        contentType = logo?.ContentType ?? "image/png";
                    }
                    else if (key == "banner")
                    {
                        var banner = await BannerAsync(db, CancellationToken.None);
                        data = banner?.Data;
                        contentType = banner?.ContentType ?? "image/jpeg";
                    }
                    else
                    {
                        // Any key that is not "logo" or "banner" has to be a product id; any other
                        // key makes Guid.Parse throw, and the catch below ends the run.
                        var productId = Guid.Parse(key);
                        var image = await db.ProductImages.AsNoTracking()
                            .Where(i => i.ProductId == productId)
                            .Select(i => new { i.Thumbnail, i.Image, i.ContentType })
                            .FirstOrDefaultAsync();
                        // A non-empty thumbnail is sent in place of the full image, and it is
                        // always sent as image/jpeg; the stored content type only goes with the
                        // full image.
                        data = image is null ? null : image.Thumbnail.Length != 0 ? image.Thumbnail : image.Image;
                        contentType = image is null || image.Thumbnail.Length == 0
                            ? image?.ContentType ?? "image/jpeg"
                            : "image/jpeg";
                    }
                    // Empty or missing pictures, and those over QrPictureMaxBytes, are skipped
                    // without counting as refused, so they are not retried until they change.
                    if (data is not { Length: > 0 } || data.Length > QrPictureMaxBytes)
                        continue;
                    for (var attempt = 1; ; attempt++)
                    {
                        using var request = Signed(new HttpRequestMessage(HttpMethod.Put,
                            "qr/v1/pos/images/" + key + "?v=" + Uri.EscapeDataString(wanted[key])), installationId, secret);
                        request.Content = new ByteArrayContent(data);
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                        using var response = await client.SendAsync(request);
                        if (response.IsSuccessStatusCode)
                            break;
                        var status = (int)response.StatusCode;
                        // Gives up after the fourth try, or at once on a refusal that is neither
                        // 429 nor a 5xx. Only 429 and server errors are worth retrying.
                        if (status != 429 && status < 500 || attempt >= 4)
                        {
                            _logger.LogWarning("QR menu picture {Key} was refused: {Status}", key, status);
                            refused = true;
                            break;
                        }
                        // Waits longer after each busy reply: 20, 40 and then 60 seconds before
                        // the second, third and fourth tries.
                        await Task.Delay(TimeSpan.FromSeconds(20 * attempt));
                    }
                }
                // Clearing _sentKey leaves the next run to compare again and retry the pictures
                // that were refused.
                if (refused)
                    _sentKey = null;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Sending QR menu pictures failed");
                _sentKey = null;
            }
        }
        finally
        {
            // Always clears the busy flag, even on an early return or a failure, so a later run
            // can start.
            Interlocked.Exchange(ref _sendingPictures, 0);
        }
    }
}
