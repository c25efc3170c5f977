using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Data;
using ZalveRex.Api.Kitchen;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Menu;
using ZalveRex.Api.Middleware;
using ZalveRex.Api.Track;
using ZalveRex.Api.Users;
using ZalveRex.Api.Business;
using ZalveRex.Licensing;
/// <summary>
/// The pieces of QrOrdering written against another product's code (BarOrders, RestaurantTables,
/// RestaurantMenuItems, BusinessLogo, SharedFile, AppPaths, PostImageAsync...). Left out of the build;
/// QrOrdering.cs builds the menu, logo and banner from this project's own tables instead.
/// </summary>
public sealed partial class QrOrdering
{
    static void MapFoodMove(RouteGroupBuilder g)
    {
        // A move of the food alone - kitchen only, never drinks: the drinks
        // board does not care what the food is doing.
        g.MapPost("/orders/{id:guid}/food", async (Guid id, QrFoodRequest r, HttpContext http, DaltanoDbContext db, QrOrdering q, CancellationToken ct) =>
        {
            // A missing status defaults to Served.
            var moved = await q.StatusAsync(id, new QrStatusRequest(r.Status ?? "Served", r.From, r.Reason), ct);

            if (moved.Value is { } order && order is { HasDrinks: false, KitchenNumber: { } kitchenNumber, FoodStatus: { } food })
                await KitchenOrders.FollowStaffAsync(db, kitchenNumber, food, user: CurrentUser.Id(http), ct);

            return moved.Value is { } o ? Results.Ok(o) : moved.Error;
        });
    }

    /// <summary>The name, the menu and the floor layout.</summary>
    private static async Task<(string? Name, QrMenu Menu, List<QrPlaceIn> Places, string? LogoVersion)> BuildAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1, ct);

        // The SELLING menu: a category whose own schedule has shut it, or
        // that has no ITEMS LEFT to come out, is not on it, with everything
        // else intact; and prices, formats and modifier groups are read with
        // the period the clock is in NOW. So the card can never offer what the
        // till could never ring up - same rule as the screen.
        var filtered = await BarOrders.SellingMenuAsync(db, db.BarCategories, ct);

        // A licence that may not resell gets no QR menu at all - the cloud
        // shows a notice and the menu has nothing to resell.
        var licence = settings?.ResellerLicenceNumber;

        // With no selling menu, or a licence that may not resell, an empty menu is published. Its
        // hash still changes the key, so the switch to empty goes up like any other change.
        var menu = filtered is null || settings is not { ResellAllowed: true }
            ? new QrMenu([], [])
            : new QrMenu(await ProductImages.SellingCategoriesAsync(db, filtered, Fetch("qr/v1/pos/images", licence), ct), await ProductImages.ExtrasAsync(db, filtered, Fetch("qr/v1/pos/images", licence), ct));

        // Places are sorted by floor, sequence and then label, so the serialized list, and with it
        // the key, stays stable from one call to the next.
        var places = await db.RestaurantTables.AsNoTracking()
            .OrderBy(t => t.Floor).ThenBy(t => t.Sequence).ThenBy(t => t.Label)
            .Select(t => new QrPlaceIn(t.Id.ToString(), t.Label, (int?)t.Floor, (int?)t.Sequence))
            .ToListAsync(ct);

        // A changed logo has to change the version, or nothing goes up and the
        // screen keeps the old face.
        var logo = await LogoAsync(db, ct);
        return (settings?.BusinessName, menu, places, logo?.Version);
    }

    /// <summary>
    /// The logo - kept in the database as bytes, or in the folder beside the
    /// program. The column is read first.
    /// </summary>
    private static async Task<Logo?> LogoAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().Where(s => s.Id == 1).Select(s => new { s.Logo, s.LogoContentType }).FirstOrDefaultAsync(ct);
        // A logo stored in the column wins over the file. Its version comes from hashing the
        // bytes, so identical bytes never trigger a resend.
        if (settings?.Logo is { Length: > 0 } inColumn && settings.LogoContentType is { } t) return new(inColumn, t, "col-" + Hash(inColumn));

        var path = BusinessLogo.FilePath(BusinessLogo.DefaultFolder!);
        if (!File.Exists(path)) return null;
        var contentType = BusinessLogo.ContentTypeOf(path);
        if (contentType is null) return null;

        // Read under the shared lock: the logo can be replaced from the admin
        // screen while the publish reads it - an exclusive read would fail the
        // whole picture.
        return new(await SharedFile.ReadAllBytesAsync(path, ct), contentType, Hash(System.IO.File.GetLastWriteTimeUtc(path).Ticks.ToString()));
    }

    /// <summary>The DJ-booth banner and the footer under the card - same picture, same width.</summary>
    private static async Task<Logo?> BannerAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // The banner file folder comes from the backup folder when one is set, otherwise from the
        // default data folder.
        var folder = (await db.BusinessSettings.AsNoTracking().Where(s => s.Id == 1).Select(s => s.BackupFolder).FirstOrDefaultAsync(ct))
            ?? AppPaths.DefaultDataFolder;

        var row = await db.BusinessSettings.AsNoTracking().Where(s => s.Id == 1).Select(s => s.QrBanner).FirstOrDefaultAsync(ct);
        // The banner column is served with the fixed banner content type. The stored content type
        // column is not read here.
        if (row is { Length: > 0 } inColumn) return new(inColumn, QrBanner.ContentType, "col-" + Hash(inColumn));

        var path = QrBanner.FilePath(folder);
        if (!File.Exists(path)) return null;

        // Same shared-lock rule as the logo: the picture can be replaced while
        // the publish reads it.
        return new(await SharedFile.ReadAllBytesAsync(path, ct), QrBanner.ContentType, Hash(File.GetLastWriteTimeUtc(path).Ticks.ToString()));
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

        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var image in remove)
                    try
                    {
                        // Deletes use no cancellation token, because they run after the HTTP
                        // request that started them has finished.
                        await CallAsync<QrShopState>(HttpMethod.Delete, $"qr/v1/pos/shop/images/{Uri.EscapeDataString(image)}", null, CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogInformation(ex, "Clearing QR shop/images/{Image} failed", image);
                    }

                foreach (var image in send)
                    try
                    {
                        using var scope = _scopes.CreateScope();
                        var db = scope.ServiceProvider.GetRequiredService<DaltanoDbContext>();

                        // This read has no Id == 1 filter, unlike the other settings reads, and
                        // uses whichever row comes first.
                        var settings = await db.BusinessSettings.AsNoTracking().Select(s => new { s.BackupFolder, s.ResellerLicenceNumber }).FirstOrDefaultAsync();
                        var folder = settings?.BackupFolder ?? AppPaths.DefaultDataFolder;

                        // Logo and banner are told apart from product photos by version, not by
                        // key. If the logo and banner ever carry the same version, the banner
                        // entry is sent as the logo.
                        if (wanted[image] == logoVersion && await LogoAsync(db, CancellationToken.None) is { } logo)
                        {
                            await PostImageAsync(logo.Data, logo.ContentType, new BusinessImageRequest("shop", "logo"), settings?.ResellerLicenceNumber, CancellationToken.None);
                            continue;
                        }
                        if (wanted[image] == bannerVersion && await BannerAsync(db, CancellationToken.None) is { } banner)
                        {
                            await PostImageAsync(banner.Data, banner.ContentType, new BusinessImageRequest("shop", "banner"), settings?.ResellerLicenceNumber, CancellationToken.None);
                            continue;
                        }

                        // Every key left at this point is expected to be a menu item id. A key
                        // that does not parse throws, and that failure is caught and logged for
                        // this one image only.
                        var id = Guid.Parse(image);
                        var item = await db.RestaurantMenuItems.Include(i => i.ImagePayload).FirstOrDefaultAsync(i => i.Id == id);
                        if (item is null) continue;

                        // Stored bytes first, the picture folder after it:
                        // older installations still hold their photos in the
                        // database, newer ones beside the application.
                        byte[] data;
                        string contentType;

                        if (item.ImagePayload is { Length: > 0 } stored && item.ImageContentType is { } storedType)
                        {
                            data = stored;
                            // The fitted content type is used when one exists. Otherwise the
                            // stored type is used as it is.
                            contentType = ProductImages.FitName(storedType) ?? storedType;
                        }
                        else if (await ProductImages.ReadAsync(folder, item.ImagePath, CancellationToken.None) is (var photoData, var photoType))
                        {
                            data = photoData;

                            // A PNG goes up unchanged: it can carry a
                            // transparent window. The JPEG case still
                            // downsizes - large photos arrive as megabyte
                            // JPEGs.
                            contentType = ProductImages.FitName(photoType) ?? photoType;
                            // Only JPEGs are shrunk. If shrinking fails, this image throws, and
                            // the error is logged by the catch below.
                            if (contentType == "image/jpeg")
                                data = ProductImages.Fit(contentType, data)
                                    ?? throw new InvalidOperationException($"The picture for {item.Name} ({photoData.Length} bytes) could not be shrunk enough for {QrImage.Jpeg.Pattern}.");
                        }
                        else continue;

                        await PostImageAsync(data, contentType, new BusinessImageRequest(item.Id.ToString(), item.ImageKindFor), settings?.ResellerLicenceNumber, CancellationToken.None);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Every failed picture is logged - hiding them is how
                        // broken art went unnoticed.
                        _logger.LogInformation(ex, "Pushing QR shop/images/{Image} failed", image);
                    }
            }
            finally
            {
                // Resetting the flag in finally keeps a failing pass from blocking every future
                // picture pass.
                Interlocked.Exchange(ref _sendingPictures, 0);
            }
        });
    }
}
