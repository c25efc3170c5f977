/*
 * Lists active products with their fiscal item codes and saves a product's three codes.
 * GetItemCodesAsync filters by a text search and, optionally, by products still missing a code.
 * SaveItemCodeAsync creates or updates the product's FiscalItem row. It clears the row's
 * registration whenever a code changes, so the product is registered again later.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Fiscal;

public static partial class FiscalEndpoints
{
    private static async Task<IResult> GetItemCodesAsync(
        string? search, bool? missingOnly, DaltanoDbContext db, CancellationToken ct)
    {
        // Only active products are listed. The save endpoint below still accepts any existing
        // product id.
        var query = db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The same pattern is tried against the name, the product number as text and the
            // category name. For example, "12" matches product 112 as well as any name containing
            // "12".
            var pattern = $"%{search.Trim()}%";
            query = query.Where(p => EF.Functions.ILike(p.Name, pattern) ||
                                     EF.Functions.ILike(p.ProductNumber.ToString(), pattern) ||
                                     (p.Category != null && EF.Functions.ILike(p.Category.Name, pattern)));
        }

        // Only the three codes edited here count as missing. ZraItemCode is not checked.
        if (missingOnly == true)
            query = query.Where(p => p.FiscalItem == null ||
                                     p.FiscalItem.ItemClassCode == null ||
                                     p.FiscalItem.PackagingUnitCode == null ||
                                     p.FiscalItem.QuantityUnitCode == null);

        // Rows are taken in product-number order, with at most 500 per call. They are projected to
        // an anonymous shape in the query and mapped to ItemCodeResponse in memory afterwards.
        var rows = await query
            .OrderBy(p => p.ProductNumber)
            .Take(500)
            .Select(p => new
            {
                p.Id,
                ProductNumber = p.ProductNumber,
                p.Name,
                Category = p.Category != null ? p.Category.Name : null,
                ItemClassCode = p.FiscalItem != null ? p.FiscalItem.ItemClassCode : null,
                PackagingUnitCode = p.FiscalItem != null ? p.FiscalItem.PackagingUnitCode : null,
                QuantityUnitCode = p.FiscalItem != null ? p.FiscalItem.QuantityUnitCode : null,
                ZraItemCode = p.FiscalItem != null ? p.FiscalItem.ZraItemCode : null,
            })
            .ToListAsync(ct);

        return Results.Ok(rows.Select(r => new ItemCodeResponse(
            r.Id,
            r.ProductNumber,
            r.Name,
            r.Category,
            r.ItemClassCode,
            r.PackagingUnitCode,
            r.QuantityUnitCode,
            r.ZraItemCode)));
    }

    private static async Task<IResult> SaveItemCodeAsync(
        Guid productId, SaveItemCodeRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // This check covers inactive products too. Only a product id that does not exist at all
        // gets a 404.
        if (!await db.Products.AnyAsync(p => p.Id == productId, ct))
            return Results.NotFound(new { Error = "Product not found." });

        var row = await db.FiscalItems.FirstOrDefaultAsync(i => i.ProductId == productId, ct);
        if (row is null)
        {
            // A new row starts with null codes. If the request also sends no codes, nothing counts
            // as changed.
            row = new FiscalItem { ProductId = productId };
            db.FiscalItems.Add(row);
        }

        // Trim runs before the comparison, so "ABC " against a stored "ABC" counts as unchanged
        // and the registration is kept. A code longer than 20 characters is stored cut.
        var itemClass = Trim(request.ItemClassCode);
        var package = Trim(request.PackagingUnitCode);
        var quantity = Trim(request.QuantityUnitCode);

        // Changing a code is a new item as far as ZRA is concerned, so it goes
        // back through ItemSave the next time it's sold.
        if (row.ItemClassCode != itemClass ||
            row.PackagingUnitCode != package ||
            row.QuantityUnitCode != quantity)
            row.RegisteredAt = null;

        row.ItemClassCode = itemClass;
        row.PackagingUnitCode = package;
        row.QuantityUnitCode = quantity;

        // The new FiscalItem, when one was created, and the changed fields are saved in one call.
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }
}
