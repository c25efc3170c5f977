/*
 * Maps a "/suppliers" route group with list, get, create, update and delete handlers, plus a
 * per-supplier summary of purchased products, all over DaltanoDbContext. Create and update reject
 * a blank name, trim text fields, and check case-insensitive name uniqueness before saving. Create
 * also turns a PostgreSQL unique violation (23505) into the same 409. Delete refuses a supplier
 * that has purchases and turns a foreign-key violation (23503) into 409. The product summary reads
 * purchase lines and groups them per product in memory.
 */
using ZalveRex.Api.Common;
using ZalveRex.Api.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Security;
using ZalveRex.Api.Tenants;

namespace ZalveRex.Api.Suppliers;

public static class SupplierEndpoints
{
    public static RouteGroupBuilder MapSupplierEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/suppliers")
            .WithTags("Suppliers");

        // With the default includeInactive=false only active suppliers are returned. When it is
        // true the condition holds for every row. Results are sorted by name.
        group.MapGet("/", async (DaltanoDbContext db, CancellationToken cancellationToken, bool includeInactive = false) =>
        {
            var suppliers = await db.Suppliers
                .AsNoTracking()
                .Where(s => includeInactive || s.IsActive)
                .OrderBy(s => s.Name)
                .ToListAsync(cancellationToken);

            var response = suppliers.Select(s => new SupplierResponse
            {
                Id = s.Id,
                Name = s.Name,
                CompanyName = s.CompanyName,
                Email = s.Email,
                Phone = s.Phone,
                Notes = s.Notes,
                IsActive = s.IsActive,
                CreatedAtUtc = s.CreatedAtUtc,
                UpdatedAtUtc = s.UpdatedAtUtc
            }).ToList();

            return Results.Ok(response);
        })
        .WithName("ListSuppliers")
        .Produces<List<SupplierResponse>>();

        // Returns inactive suppliers as well, and 404 only when no row has this id.
        group.MapGet("/{id:guid}", async (Guid id, DaltanoDbContext db, CancellationToken cancellationToken) =>
        {
            var supplier = await db.Suppliers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

            if (supplier is null)
                return Results.NotFound();

            return Results.Ok(new SupplierResponse
            {
                Id = supplier.Id,
                Name = supplier.Name,
                CompanyName = supplier.CompanyName,
                Email = supplier.Email,
                Phone = supplier.Phone,
                Notes = supplier.Notes,
                IsActive = supplier.IsActive,
                CreatedAtUtc = supplier.CreatedAtUtc,
                UpdatedAtUtc = supplier.UpdatedAtUtc
            });
        })
        .WithName("GetSupplier")
        .Produces<SupplierResponse>()
        .Produces(StatusCodes.Status404NotFound);

        group.MapPost("/", async (SupplierRequest request, DaltanoDbContext db, CancellationToken cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["name"] = ["Supplier name is required."]
                });
            }

            // Leading and trailing whitespace is removed before both the duplicate check and
            // storage, so names that differ only in outer spaces collide.
            var trimmedName = request.Name.Trim();

            // ToLower on both sides makes the comparison case-insensitive. The check does not
            // filter on IsActive, so an inactive supplier's name also blocks creation.
            var exists = await db.Suppliers
                .AnyAsync(s => s.Name.ToLower() == trimmedName.ToLower(), cancellationToken);

            if (exists)
            {
                return Results.Conflict(new { message = "A supplier with this name already exists." });
            }

            var supplier = new Supplier
            {
                Id = Guid.NewGuid(),
                Name = trimmedName,
                CompanyName = request.CompanyName?.Trim(),
                Email = request.Email?.Trim(),
                Phone = request.Phone?.Trim(),
                Notes = request.Notes?.Trim(),
                IsActive = true,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            db.Suppliers.Add(supplier);

            // The check above and this insert are separate round trips. If the database rejects
            // the insert with unique violation 23505, for instance because another request added
            // the name in between, the handler returns the same 409 message.
            try
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
            {
                return Results.Conflict(new { message = "A supplier with this name already exists." });
            }

            var response = new SupplierResponse
            {
                Id = supplier.Id,
                Name = supplier.Name,
                CompanyName = supplier.CompanyName,
                Email = supplier.Email,
                Phone = supplier.Phone,
                Notes = supplier.Notes,
                IsActive = supplier.IsActive,
                CreatedAtUtc = supplier.CreatedAtUtc,
                UpdatedAtUtc = supplier.UpdatedAtUtc
            };

            return Results.Created($"/suppliers/{supplier.Id}", response);
        })
        .WithName("CreateSupplier")
        .ProducesValidationProblem()
        .Produces(StatusCodes.Status409Conflict)
        .Produces<SupplierResponse>(StatusCodes.Status201Created);

        // Every field is replaced: null optional fields clear the stored values, and IsActive is
        // taken from the request on every call.
        group.MapPut("/{id:guid}", async (Guid id, SupplierRequest request, DaltanoDbContext db, CancellationToken cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["name"] = ["Supplier name is required."]
                });
            }

            // Loaded with tracking, unlike the read handlers, so the assignments below are written
            // by SaveChangesAsync.
            var supplier = await db.Suppliers
                .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

            if (supplier is null)
                return Results.NotFound();

            var trimmedName = request.Name.Trim();

            // The supplier's own row is excluded, so keeping its name or changing only the letter
            // case passes the check.
            var duplicate = await db.Suppliers
                .AnyAsync(s => s.Id != id && s.Name.ToLower() == trimmedName.ToLower(), cancellationToken);

            if (duplicate)
            {
                return Results.Conflict(new { message = "Another supplier with this name already exists." });
            }

            supplier.Name = trimmedName;
            supplier.CompanyName = request.CompanyName?.Trim();
            supplier.Email = request.Email?.Trim();
            supplier.Phone = request.Phone?.Trim();
            supplier.Notes = request.Notes?.Trim();
            supplier.IsActive = request.IsActive;
            supplier.UpdatedAtUtc = DateTimeOffset.UtcNow;

            await db.SaveChangesAsync(cancellationToken);

            return Results.Ok(new SupplierResponse
            {
                Id = supplier.Id,
                Name = supplier.Name,
                CompanyName = supplier.CompanyName,
                Email = supplier.Email,
                Phone = supplier.Phone,
                Notes = supplier.Notes,
                IsActive = supplier.IsActive,
                CreatedAtUtc = supplier.CreatedAtUtc,
                UpdatedAtUtc = supplier.UpdatedAtUtc
            });
        })
        .WithName("UpdateSupplier")
        .ProducesValidationProblem()
        .Produces(StatusCodes.Status409Conflict)
        .Produces<SupplierResponse>()
        .Produces(StatusCodes.Status404NotFound);

        group.MapDelete("/{id:guid}", async (Guid id, DaltanoDbContext db, CancellationToken cancellationToken) =>
        {
            var supplier = await db.Suppliers
                .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

            if (supplier is null)
                return Results.NotFound();

            // Any purchase with this supplier blocks deletion, whatever its date or the supplier's
            // state.
            var hasPurchases = await db.Purchases
                .AnyAsync(p => p.SupplierId == id, cancellationToken);

            if (hasPurchases)
            {
                return Results.Conflict(new
                {
                    message = "This supplier has purchase transactions and cannot be deleted."
                });
            }

            db.Suppliers.Remove(supplier);

            // The 23503 foreign-key violation covers rows other than purchases that still
            // reference the supplier. The response suggests deactivating the supplier instead.
            try
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23503" })
            {
                return Results.Conflict(new
                {
                    message = "This supplier has linked transactions and cannot be deleted. Deactivate instead."
                });
            }

            return Results.NoContent();
        })
        .WithName("DeleteSupplier")
        .Produces(StatusCodes.Status204NoContent)
        .Produces(StatusCodes.Status404NotFound)
        .Produces(StatusCodes.Status409Conflict);

        group.MapGet("/{id:guid}/products", async (Guid id, DaltanoDbContext db, CancellationToken cancellationToken) =>
        {
            // A missing supplier gives 404, while an inactive one still lists its products.
            var supplier = await db.Suppliers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

            if (supplier is null)
                return Results.NotFound();

            // Only lines for active products are read. They are sorted by product name, then
            // newest purchase first, and capped at 2000 lines before grouping. Because the sort is
            // by name first, the cap drops lines of products late in the alphabet.
            var products = await db.PurchaseLines
                .AsNoTracking()
                .Where(l => l.Purchase.SupplierId == id && l.Product.IsActive)
                .Select(l => new
                {
                    l.ProductId,
                    l.Product.Name,
                    l.Product.Barcode,
                    l.Product.SalePrice,
                    l.Product.Category.CategoryName,
                    l.Product.Uom.UomName,
                    l.UnitCost,
                    l.Purchase.Number,
                    l.Purchase.PurchaseDate
                })
                .OrderBy(x => x.Name)
                .ThenByDescending(x => x.PurchaseDate)
                .ThenByDescending(x => x.Number)
                .Take(2000)
                .ToListAsync(cancellationToken);

            // GroupBy keeps that order, so g.First() is each product's latest line from this
            // supplier. PurchaseCount counts lines, not distinct purchases, so two lines for the
            // same product in one purchase count twice.
            var grouped = products
                .GroupBy(x => x.ProductId)
                .Select(g =>
                {
                    var latest = g.First();
                    return new SupplierSuppliedProductResponse
                    {
                        ProductId = g.Key,
                        ProductName = latest.Name,
                        Barcode = latest.Barcode,
                        CategoryName = latest.CategoryName,
                        SalePrice = latest.SalePrice,
                        UomName = latest.UomName,
                        LastUnitCost = latest.UnitCost,
                        LastPurchaseDate = latest.PurchaseDate,
                        LastPurchaseNumber = latest.Number,
                        MinUnitCost = g.Min(x => x.UnitCost),
                        PurchaseCount = g.Count()
                    };
                })
                .OrderBy(p => p.ProductName)
                .ToList();

            return Results.Ok(grouped);
        })
        .WithName("ListProductsBySupplier")
        .Produces<List<SupplierSuppliedProductResponse>>();

        return group;
    }
}
