/*
 * Serves per-shop stock over HTTP: it lists products with their on-hand counts, shows a product's
 * recent movements, and records manual adjustments. On-hand is computed here as the sum of
 * StockMovement quantities for a product within the caller's shop, so an adjustment is saved as a
 * new movement row. Recording runs RecordAsync then RecordMovementAsync. The first turns a reason
 * code and a typed amount into a signed quantity. The second validates, locks the product, checks
 * the resulting level and saves, all inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Inventory;

public static class InventoryEndpoints
{
    public static IEndpointRouteBuilder MapInventoryEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/inventory");
        group.MapGet("/", GetInventoryAsync).RequireAuthorization(AuthPolicies.Permission("Stock"));
        group.MapGet("/{productId:guid}/movements", GetMovementsAsync).RequireAuthorization(AuthPolicies.Permission("Stock"));
        // The manual adjustments a user may choose from.
        group.MapGet("/reasons", () => Results.Ok(StockReasons.All.Where(r => r.IsManual).Select(r => new StockReasonResponse(r.Code, r.Name, r.Direction))));
        group.MapPost("/movements", RecordAsync).RequireAuthorization(AuthPolicies.Permission("Stock"));
        return app;
    }

    private static async Task<IResult> GetInventoryAsync(string? search, bool? lowOnly, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var shopId = ShopContext.From(http);
        IQueryable<Product> query = db.Products.AsNoTracking().Where(p => !p.IsService);
        // The search is split on spaces and capped at six tokens. Each token adds its own Where,
        // so every token must match, but any of the five fields may match it. For example, "brake
        // pad" keeps only products that contain both words somewhere.
        foreach (var token in (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6))
        {
            // Backslash is escaped first so the escapes added for % and _ are not doubled; "50%"
            // becomes the pattern "%50\%%", which matches a literal percent sign.
            var pattern = $"%{token.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_")}%";
            query = query.Where(p => EF.Functions.ILike(p.Name, pattern, @"\") ||
                EF.Functions.ILike(p.Sku, pattern, @"\") ||
                (p.Barcode != null && EF.Functions.ILike(p.Barcode, pattern, @"\")) ||
                (p.AutoPart != null && p.AutoPart.PartNumber != null && EF.Functions.ILike(p.AutoPart.PartNumber, pattern, @"\")) ||
                (p.AutoPart != null && p.AutoPart.OemNumber != null && EF.Functions.ILike(p.AutoPart.OemNumber, pattern, @"\")));
        }
        // On-hand is a correlated subquery per product over this shop's movements; the nullable
        // cast makes a product with no movements sum to null, which becomes 0.
        var items = await query.OrderBy(p => p.Name)
            .Select(p => new InventoryItemResponse(p.Id, p.Sku, p.Name, p.Category != null ? p.Category.Name : null, p.AutoPart != null ? p.AutoPart.PartNumber : null,
                p.IsActive,
                db.StockMovements.Where(m => m.ProductId == p.Id && m.ShopId == shopId).Sum(m => (decimal?)m.Quantity) ?? 0m, p.ReorderLevel))
            .ToListAsync(cancellationToken);
        // This filter runs in memory after loading. It keeps only active products that have a
        // reorder level, and a count equal to that level counts as low: a level of 5 with 5 on
        // hand is included.
        if (lowOnly == true) items = items.Where(i => i.IsActive && i.ReorderLevel is { } level && i.OnHand <= level).ToList();
        return TypedResults.Ok(items);
    }

    private static async Task<IResult> GetMovementsAsync(Guid productId, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var shopId = ShopContext.From(http);
        // This takes the newest 200 movements; ReasonName is left empty here and filled in below.
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId && m.ShopId == shopId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(200)
            .Select(m => new StockMovementResponse(m.Id, m.Type.ToString(), "", m.Quantity, m.Reason, m.SaleId, m.CreatedAt))
            .ToListAsync(cancellationToken);
        // This second query reads the reason code and type of every movement this product has in
        // the shop, not just the 200 shown, keyed by movement Id.
        var codes = await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId && m.ShopId == shopId)
            .Select(m => new { m.Id, m.ReasonCode, m.Type })
            .ToDictionaryAsync(m => m.Id, cancellationToken);
        // A movement missing from the lookup falls back to its type text as the reason name.
        return TypedResults.Ok(movements.Select(m => m with
        {
            ReasonName = codes.TryGetValue(m.Id, out var c) ? StockReasons.NameFor(c.ReasonCode, c.Type) : m.Type
        }));
    }

    private static async Task<IResult> RecordAsync(RecordMovementRequest request, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var (shopId, shopError) = await ShopContext.ForWriteAsync(http, db, cancellationToken);
        if (shopError is not null) return shopError;

        var errors = new Dictionary<string, string[]>();
        var reason = StockReasons.Find(request.ReasonCode);
        var typed = request.Quantity ?? 0m;
        // An unknown or non-manual reason is replaced with CountCorrection so the quantity can
        // still be computed. The error already recorded makes the request end as a validation
        // problem.
        if (reason is null || !reason.IsManual)
        {
            errors["reasonCode"] = ["Choose a reason."];
            reason = StockReasons.CountCorrection;
        }
        else if (reason.Direction == 0 && typed == 0m)
        {
            errors["quantity"] = ["Enter the change in stock, e.g. -2 or 3."];
        }
        else if (reason.Direction != 0 && typed <= 0m)
        {
            errors["quantity"] = ["Enter how many items (more than zero)."];
        }
        // A correction is signed as typed; every other manual reason removes or adds the typed count.
        var quantity = reason.Direction == 0 ? typed : reason.Direction * Math.Abs(typed);
        // With a removal reason (Direction -1), a typed 3 or -3 both become -3; with a correction,
        // a typed -2 stays -2.
        return await RecordMovementAsync(request.ProductId, quantity, reason, request.Note, shopId, CurrentUser.Id(http), errors, db, cancellationToken);
    }

    static async Task<IResult> RecordMovementAsync(Guid? productId, decimal quantity, StockReason stockReason, string? reason, Guid? shopId, Guid? userId, Dictionary<string, string[]> errors, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Whitespace-only notes become null, so a required note cannot be satisfied with blanks.
        reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (productId is null) errors["productId"] = ["Choose a product."];
        if (!Money.HasAtMostThreeDecimals(quantity)) errors["quantity"] = ["Quantity can have at most 3 decimal places."];
        if (stockReason.NoteRequired && reason is null) errors["note"] = [$"A note is required for {stockReason.Name}."];
        else if (reason is not null && reason.Length > StockMovement.ReasonMaxLength) errors["reason"] = [$"Reason must be at most {StockMovement.ReasonMaxLength} characters."];

        // All field errors are gathered first, so the client sees every problem in one response.
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // One movement, stamped with the shop; the stock figure is that shop's alone.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // The lock is taken before on-hand is read, so two recordings for the same product run one
        // after the other and the below-zero check sees the latest total. productId is non-null
        // here because a null value added an error and returned above.
        await StockLevels.LockProductsAsync(db, [productId!.Value], cancellationToken);
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);
        // Returning early disposes the transaction without committing, so nothing is written.
        if (product is null) return TypedResults.NotFound(new { error = "Product not found." });
        if (product.IsService) return TypedResults.Conflict(new { error = "Services have no stock." });

        var onHand = (await StockLevels.GetOnHandAsync(db, [product.Id], shopId, cancellationToken))[product.Id];
        // For example, 2 on hand with a quantity of -3 gives -1, so the request is refused.
        if (onHand + quantity < 0) return TypedResults.Conflict(new { error = $"Stock cannot go below zero. On hand: {onHand:0.###}." });

        db.StockMovements.Add(new StockMovement
        {
            Id = Guid.CreateVersion7(),
            ProductId = product.Id,
            Type = stockReason.Type,
            ReasonCode = stockReason.Code,
            Quantity = quantity,
            Reason = reason,
            ShopId = shopId,
            UserId = userId,
            CreatedAt = DateTimeOffset.UtcNow
        });
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The new level is the earlier sum plus this quantity; it is not read back from the
        // database.
        return TypedResults.Ok(new { productId = product.Id, onHand = onHand + quantity });
    }
}
