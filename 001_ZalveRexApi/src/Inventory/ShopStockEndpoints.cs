using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Shops;

namespace ZalveRex.Api.Inventory;

/// <summary>On-hand stock for one product, broken down per shop — what the Stock dialog needs.
/// A row's <see cref="ShopId"/> is null for the main (no branch) location, otherwise the
/// branch shop's id.</summary>
public sealed record ShopStockResponse(Guid? ShopId, string Name, decimal OnHand, bool IsCurrent);

public static class ShopStockEndpoints
{
    /// <summary>
    /// Registers a read-only GET route and returns the builder so further mappings can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapShopStockEndpoints(this IEndpointRouteBuilder app)
    {
        // Read-only.
        app.MapGet("/products/{id:guid}/stock", async (
            Guid id,
            HttpContext http,
            DaltanoDbContext db,
            CancellationToken ct) =>
        {
            // Checked first so an unknown product gets 404, while a known product with no
            // movements still gets rows of zero.
            if (!await db.Products.AnyAsync(p => p.Id == id, ct))
                return Results.NotFound(new { message = "Product not found." });

            // A null result marks the main location as current; otherwise it is matched against
            // each branch id to set IsCurrent.
            var current = ShopContext.From(http);
            // On-hand is the net sum of all movement quantities per shop, computed in the
            // database; main-location movements group under a null key.
            var totals = await db.StockMovements
                .Where(m => m.ProductId == id)
                .GroupBy(m => m.ShopId)
                .Select(g => new { ShopId = g.Key, OnHand = g.Sum(m => m.Quantity) })
                .ToListAsync(ct);
            // Shops without movements yield 0, e.g. +10 and -3 gives 7, none gives 0.
            decimal OnHandOf(Guid? shopId) =>
                totals.FirstOrDefault(t => t.ShopId == shopId)?.OnHand ?? 0m;

            // Only active shops are listed, so stock held at inactive shops is omitted.
            var shops = await db.Shops.AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.Name)
                .Select(s => new { s.Id, s.Name })
                .ToListAsync(ct);

            // The main location always comes first, ahead of the name-sorted branches.
            var result = new List<ShopStockResponse> { new(null, "Main shop", OnHandOf(null), current is null) };
            result.AddRange(shops.Select(s => new ShopStockResponse(
                s.Id, s.Name, OnHandOf(s.Id), current == s.Id)));
            return Results.Ok(result);
        });

        return app;
    }
}
