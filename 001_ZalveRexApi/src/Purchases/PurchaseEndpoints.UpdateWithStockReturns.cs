/*
 * Applies an edit to an existing purchase inside one transaction that row-locks the purchase
 * first, then rejects the edit unless the caller's version matches. The request is validated, the
 * lines are rebuilt and the total recomputed. The amount already paid decides whether the supplier
 * may change and how low the total may go. Stock is reconciled by netting this purchase's existing
 * stock movements against the new line quantities per product, refusing reductions larger than
 * stock on hand. Everything is written by one SaveChangesAsync before commit, and the reloaded
 * purchase is returned.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Suppliers;
using ZalveRex.Api.Users;
using ZalveRex.Licensing;

namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
    public static async Task<IResult> UpdateAsync(
        Guid id,
        SavePurchaseRequest request,
        PosDbContext db,
        HttpContext http,
        CancellationToken cancellationToken)
    {
        // Errors from every check are gathered so one response lists all problems; the version is
        // required because the stale-edit check and the save both compare against it.
        var errors = new Dictionary<string, string[]>();
        var input = Validate(request, errors);
        if (!request.Version.HasValue)
        {
            errors["version"] = ["Version is required."];
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // FOR UPDATE holds the purchase row until the transaction ends, so two edits of the same
        // purchase are handled one after the other.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM purchases WHERE \"Id\" = {id} FOR UPDATE", cancellationToken);

        var purchase = await LoadAsync(db, id, lines: true, cancellationToken);
        if (purchase is null)
        {
            return TypedResults.NotFound(new { error = "Purchase not found." });
        }

        // A different version means the purchase was saved after the caller read it.
        if (purchase.Version != request.Version.GetValueOrDefault())
        {
            return ChangedConflict();
        }

        // The supplier can only be changed while nothing has been paid.
        var alreadyPaid = purchase.Payments.Sum(p => p.Amount);
        if (request.SupplierId != purchase.SupplierId)
        {
            if (alreadyPaid > 0)
            {
                errors["supplierId"] =
                    ["This purchase already has payments, so its supplier cannot be changed."];
            }
            else
            {
                var supplier = await db.Suppliers.FirstOrDefaultAsync(
                    s => s.Id == request.SupplierId, cancellationToken);
                if (supplier is null || !supplier.IsActive)
                {
                    errors["supplierId"] = ["The selected supplier does not exist or is inactive."];
                }
                else
                {
                    purchase.Supplier = supplier;
                }
            }
        }

        // BuildLinesAsync and ApplySellingPricesAsync add their problems to the same errors
        // dictionary, which is checked once afterwards.
        var lines = await BuildLinesAsync(
            db, purchase.Id, request.Lines, errors, cancellationToken);

        await ApplySellingPricesAsync(db, http, request.Lines, errors, cancellationToken);

        var newTotal = lines.Sum(l => l.LineTotal);

        // Decrease rule: the new total cannot fall below what has
        // already been paid. Increases need no check.
        if (newTotal < alreadyPaid)
        {
            // For example, with 500 paid, lines totalling 450 are rejected, while 600 is accepted.
            errors["lines"] =
                [$"K {alreadyPaid:N2} has already been paid on this purchase; the total cannot be less."];
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // Net out against stock that was actually created by THIS purchase,
        // using one GROUP BY query rather than a point lookup per product.
        var current = await db.StockMovements
            .Where(m => m.PurchaseId == id)
            .GroupBy(m => m.ProductId)
            .Select(m => new { ProductId = m.Key, Quantity = m.Sum(m => m.Quantity) })
            .ToDictionaryAsync(
                x => x.ProductId, x => x.Quantity, cancellationToken);
        // Deltas are new quantity minus quantity already moved. With current {A:10, B:4} and
        // wanted {A:6, C:3}, the deltas are A −4, B −4, C +3. The union covers products dropped
        // from the lines and newly added ones. Zero deltas are removed, so unchanged products get
        // no lock and no movement.
        var wanted = QuantitiesByProduct(lines);

        var deltas = current.Keys.Union(wanted.Keys)
            .Select(productId => (ProductId: productId,
                Delta: wanted.GetValueOrDefault(productId) - current.GetValueOrDefault(productId)))
            .Where(d => d.Delta != 0)
            .ToList();

        // Locks are taken before on-hand stock is read, so the shortfall check and the movements
        // written later see the same stock.
        await StockLevels.LockProductsAsync(
            db, deltas.Select(d => d.ProductId), cancellationToken);

        var reductions = deltas.Where(d => d.Delta < 0).ToList();
        if (reductions.Count > 0)
        {
            var onHand = await StockLevels.GetOnHandAsync(
                db, reductions.Select(d => d.ProductId), purchase.ShopId, cancellationToken);
            var names = await db.Products
                .Where(p => reductions.Select(d => d.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);

            // A delta of −4 needs at least 4 on hand in the purchase's shop, so 3 on hand gives a
            // shortfall message. A product missing from onHand counts as 0.
            var shortfalls = reductions
                .Where(d => onHand.GetValueOrDefault(d.ProductId) < -d.Delta)
                .Select(d => $"{names.GetValueOrDefault(d.ProductId, "a product")} has only " +
                    $"{onHand.GetValueOrDefault(d.ProductId)} in stock")
                .ToArray();

            if (shortfalls.Length > 0)
            {
                // Returning here disposes the transaction without committing, so nothing from this
                // edit is kept.
                return TypedResults.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["stock"] = shortfalls,
                });
            }
        }

        // The purchase keeps its original business time unless the user
        // actually changed the date.
        var now = DateTimeOffset.UtcNow;
        // The stored date is shifted to the input's offset before comparing calendar dates. For
        // example, 22:00Z seen at +02:00 becomes 00:00 on the next day.
        var purchaseDate = purchase.PurchaseDate.ToOffset(input.Date.Offset);
        if (purchaseDate.Date != input.Date.Date)
        {
            purchase.PurchaseDate = BusinessTime(input.Date, now);
        }
        purchase.SupplierId = request.SupplierId.GetValueOrDefault();
        purchase.Reference = input.Reference;
        purchase.Note = input.Note;
        purchase.Total = newTotal;
        purchase.UpdatedAt = now;

        // The old lines are removed explicitly rather than only cleared
        // from the collection.
        db.PurchaseLines.RemoveRange(purchase.Lines);
        purchase.Lines.Clear();
        foreach (var line in lines)
        {
            db.PurchaseLines.Add(line);
            purchase.Lines.Add(line);
        }

        var reason = $"Purchase #{purchase.Number} edited";
        // Each movement carries its signed delta, so afterwards this purchase's movements sum to
        // the new line quantities, which the netting on the next edit relies on.
        foreach (var (productId, delta) in deltas)
        {
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(),
                ProductId = productId,
                Type = delta > 0 ? StockMovementType.Adjustment : StockMovementType.Return,
                ReasonCode = StockReasons.Purchase.Code,
                Quantity = delta,
                Reason = reason,
                PurchaseId = purchase.Id,
                ShopId = purchase.ShopId,
                UserId = CurrentUser.Id(http),
                CreatedAt = now,
            });
        }

        await PharmacyBatches.SyncPurchaseAsync(
            db, purchase.Id, purchase.ShopId, lines, now, cancellationToken);

        // The version's original value is set to the caller's version before saving. A
        // DbUpdateConcurrencyException from the save is answered with the same conflict as the
        // earlier check.
        db.Entry(purchase).Property(p => p.Version).OriginalValue = request.Version!.Value;
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            return ChangedConflict();
        }

        // Commit comes only after a successful save and releases the row and product locks.
        await tx.CommitAsync(cancellationToken);

        var doc = await LoadAsync(db, purchase.Id, lines: false, cancellationToken);
        return TypedResults.Ok(await ToResponseAsync(db, doc!, cancellationToken));
    }
}
