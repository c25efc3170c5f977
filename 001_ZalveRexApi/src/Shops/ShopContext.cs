using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;

namespace ZalveRex.Api.Shops;

/// <summary>
/// The per-request shop: the <c>X-Shop-Id</c> header a device sends.
/// For write endpoints the header is validated <b>server-side</b> —
/// an unknown or inactive shop is a 409 with a readable message, never a
/// 500 — and a picked shop is gated by the licence.
/// </summary>
public static class ShopContext
{
    public const string HeaderName = "X-Shop-Id";
    public const string MainShopName = "Main shop";

    /// <summary>
    /// Returns null for an absent header as well as for text that is not a GUID.
    /// </summary>
    public static Guid? From(HttpContext http) =>
        Guid.TryParse(http.Request.Headers[HeaderName].ToString(), out var id) ? id : null;

    /// <summary>
    /// Resolves the request's shop for a write endpoint and gates it on the licence.
    /// No header = the main shop (null). A picked shop that no longer exists, is inactive,
    /// or that the licence no longer covers is refused with a conflict.
    /// </summary>
    public static async Task<(Guid? ShopId, IResult? Problem)> ForWriteAsync(
        HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // An absent or unparseable header both count as the main shop, so no database lookup is
        // needed.
        var shopId = From(http);
        if (shopId is null) return (null, null);

        // Only the two fields needed for the checks are read, untracked; the order of checks
        // decides which conflict message the device sees.
        var target = await db.Shops.AsNoTracking().Where(s => s.Id == shopId.Value)
            .Select(s => new { s.IsActive, s.Name }).FirstOrDefaultAsync(cancellationToken);
        if (target is null)
            return (null, Results.Conflict(
                new { error = "The selected shop no longer exists. Choose the shop again." }));
        if (!target.IsActive)
            return (null, Results.Conflict(
                new { error = $"Shop \"{target.Name}\" is inactive. Choose another shop." }));

        // The licence is checked last, so a missing or inactive shop is reported even when extra
        // shops are not licensed.
        var licences = http.RequestServices.GetRequiredService<LicenceService>();
        if (!await ShopEndpoints.ShopsAllowedAsync(licences, cancellationToken))
            return (null, Results.Conflict(
                new { error = "This licence no longer includes extra shops. Sales can only be recorded for the main shop; the other shops' history stays in the reports. Contact Daltano to add shops again." }));

        // The main shop is never gated by the licence; only a picked shop reaches this point.
        return (shopId, null);
    }

    /// <summary>
    /// The shop's display name: "Main shop" for null, "?" for an unknown shop.
    /// </summary>
    public static async Task<string> NameAsync(DaltanoDbContext db, Guid? shopId, CancellationToken cancellationToken)
    {
        if (shopId is null) return MainShopName;
        var name = await db.Shops.Where(s => s.Id == shopId.Value).Select(s => s.Name)
            .FirstOrDefaultAsync(cancellationToken);
        // A deleted shop still gets a display name instead of failing.
        return name ?? "?";
    }
}
