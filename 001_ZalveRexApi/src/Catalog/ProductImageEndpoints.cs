/*
 * Serves, stores and removes one picture per product, plus a ranked list of often-sold products.
 * Reads pull the stored bytes straight from the product image table without change tracking.
 * Uploads decode two Base64 payloads, check their sizes and leading signature bytes, then insert
 * or overwrite the product's image row and raise its version. Writes need the Products permission
 * policy, while reads carry no policy here. The frequent list counts recent sale lines per active
 * product in the database, then loads product projections and puts them back in count order in
 * memory.
 */
using ZalveRex.Api.Data;
using ZalveRex.Api.Shops;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Catalog;

public static class ProductImageEndpoints
{
    public static IEndpointRouteBuilder MapProductImageEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/products");

        group.MapGet("/{id:guid}/image", GetImageAsync);
        group.MapGet("/{id:guid}/image/thumbnail", GetThumbnailAsync);
        group.MapPut("/{id:guid}/image", UploadImageAsync).RequireAuthorization(Users.AuthPolicies.Permission("Products"));
        group.MapDelete("/{id:guid}/image", DeleteImageAsync).RequireAuthorization(Users.AuthPolicies.Permission("Products"));

        group.MapGet("/frequent", GetFrequentAsync);

        return app;
    }

    private static async Task<IResult> GetImageAsync(Guid id, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var row = await db.ProductImages
            .AsNoTracking()
            .Where(i => i.ProductId == id)
            .Select(i => new { i.Image, i.ContentType })
            .FirstOrDefaultAsync(cancellationToken);

        return row == null
            ? Results.NotFound(new { error = "This product has no picture." })
            : Results.File(row.Image, row.ContentType);
    }

    private static async Task<IResult> GetThumbnailAsync(Guid id, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var thumbnail = await db.ProductImages
            .AsNoTracking()
            .Where(i => i.ProductId == id)
            .Select(i => i.Thumbnail)
            .FirstOrDefaultAsync(cancellationToken);

        return thumbnail == null
            ? Results.NotFound(new { error = "This product has no picture." })
            : Results.File(thumbnail, DetectImageType(thumbnail) ?? "image/jpeg");
    }

    private static async Task<IResult> UploadImageAsync(
        Guid id,
        UploadProductImageRequest request,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        byte[] image;
        byte[] thumbnail;
        try
        {
            // Missing payloads become empty strings and so empty arrays, which the length check
            // below rejects instead of letting the decode throw.
            image = Convert.FromBase64String(request.ImageBase64 ?? "");
            thumbnail = Convert.FromBase64String(request.ThumbnailBase64 ?? "");
        }
        catch (FormatException)
        {
            return Invalid("The image data is not valid.");
        }

        if (image.Length == 0 || thumbnail.Length == 0)
        {
            return Invalid("Choose an image file.");
        }

        // Limits are in decoded bytes: 2,097,152 for the picture and 204,800 for the thumbnail.
        if (image.Length > 2 * 1024 * 1024)
        {
            return Invalid("The picture must be smaller than 2 MB.");
        }

        if (thumbnail.Length > 200 * 1024)
        {
            return Invalid("The thumbnail is too large.");
        }

        var contentType = DetectImageType(image);
        // Both payloads must carry a recognised signature, but only the main image's type is
        // saved.
        if (contentType == null || DetectImageType(thumbnail) == null)
        {
            return Invalid("The picture must be a PNG or JPEG image.");
        }

        // Checked after validation, so malformed uploads are rejected without touching the
        // database.
        if (!await db.Products.AnyAsync(p => p.Id == id, cancellationToken))
        {
            return Results.NotFound(new { error = "Product not found." });
        }

        var now = DateTimeOffset.UtcNow;
        // Loaded with tracking so that assigning fields to an existing row is saved as an update.
        var entity = await db.ProductImages.FirstOrDefaultAsync(i => i.ProductId == id, cancellationToken);
        if (entity == null)
        {
            entity = new ProductImage { ProductId = id };
            db.ProductImages.Add(entity);
        }

        entity.Image = image;
        entity.Thumbnail = thumbnail;
        entity.ContentType = contentType;
        // Keeps the version strictly increasing even if the clock goes back or two uploads land in
        // the same millisecond: a stored 5000 with a current time of 4000 gives 5001.
        entity.Version = Math.Max(now.ToUnixTimeMilliseconds(), entity.Version + 1);
        entity.UpdatedAt = now;

        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(new ProductImageResponse(id, entity.Version));
    }

    private static async Task<IResult> DeleteImageAsync(Guid id, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Deletes in one statement without loading the row, and answers 204 whether or not a
        // picture existed.
        await db.ProductImages.Where(i => i.ProductId == id).ExecuteDeleteAsync(cancellationToken);
        return Results.NoContent();
    }

    private static async Task<IResult> GetFrequentAsync(
        int? take,
        int? days,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Out-of-range values are pulled to the limits: take=0 becomes 1, take=200 becomes 50;
        // days runs from 1 to 3660.
        var count = Math.Clamp(take ?? 10, 1, 50);
        var since = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 90, 1, 3660));

        // Each sale line counts once, so a product sold on three lines in the window scores 3;
        // lines for inactive products are dropped by the join.
        var counts = await db.SaleLines.AsNoTracking()
            .Join(
                db.Sales, l => l.SaleId, s => s.Id, (l, s) => new { l.ProductId, s.CreatedAt })
            .Where(x => x.CreatedAt >= since)
            .Join(
                db.Products.Where(p => p.IsActive), x => x.ProductId, p => p.Id, (x, p) => x.ProductId)
            .GroupBy(productId => productId)
            .Select(g => new { ProductId = g.Key, Times = g.Count() })
            .OrderByDescending(x => x.Times)
            .Take(count)
            .ToListAsync(cancellationToken);

        var ids = counts.Select(r => r.ProductId).ToList();
        // The id filter returns products in no set order, so the ranking is restored below.
        var products = await ProductEndpoints.Project(
                db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)),
                db,
                ShopContext.From(http))
            .ToListAsync(cancellationToken);

        // Maps each product id to its rank in the counted list for the in-memory sort.
        var order = ids.Select((productId, index) => (productId, index)).ToDictionary(x => x.productId, x => x.index);
        return Results.Ok(products.OrderBy(p => order[p.Id]).ToList());
    }

    /// <summary>
    /// Returns null for anything without a matching signature, including arrays too short to hold
    /// one: PNG needs more than 8 bytes, JPEG more than 3.
    /// </summary>
    internal static string? DetectImageType(byte[] bytes)
    {
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            return "image/png";
        }

        if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }

        return null;
    }

    private static IResult Invalid(string message)
    {
        // Reports every upload error under the single "image" key.
        return Results.ValidationProblem(new Dictionary<string, string[]> { ["image"] = [message] });
    }
}

/// <summary>The picture and its thumbnail as Base64 text (PNG or JPEG).</summary>
public sealed record UploadProductImageRequest(string? ImageBase64, string? ThumbnailBase64);

/// <summary>The product's new picture version, for cache-busting.</summary>
public sealed record ProductImageResponse(Guid ProductId, long Version);
