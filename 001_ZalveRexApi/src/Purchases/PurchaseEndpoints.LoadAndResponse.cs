/*
 * Loads a purchase together with its supplier, lines and payments, then shapes it into a response.
 * The response adds each product's current catalog number and list price, selling totals at those
 * prices, the amount paid, the balance and the payment status. ToResponseAsync reads Supplier,
 * Lines and Payments from the purchase, so they must already be loaded, as LoadAsync does.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Suppliers;

namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
    /// <summary>
    /// Returns null when no purchase has the id; tracking defaults to false, so a caller that
    /// modifies and saves the purchase must pass true.
    /// </summary>
    private static async Task<Purchase?> LoadAsync(DaltanoDbContext db, Guid id, bool tracking = false, CancellationToken cancellationToken = default)
    {
        var query = db.Purchases
            .Include(p => p.Supplier)
            .Include(p => p.Lines)
            .Include(p => p.Payments)
            .AsSplitQuery();

        return await (tracking ? query : query.AsNoTracking())
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
    }

    private static async Task<PurchaseResponse> ToResponseAsync(DaltanoDbContext db, Purchase purchase, CancellationToken cancellationToken)
    {
        var productIds = purchase.Lines.Select(l => l.ProductId).ToList();
        // One query fetches all line products, keyed by id.
        var products = await db.Products
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductNumber, p.UnitPrice })
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        var lines = purchase.Lines.OrderBy(l => l.LineNumber).Select(l =>
        {
            var product = products.GetValueOrDefault(l.ProductId);
            // A product missing from the catalog gives a null number and list price 0, so its
            // selling total is 0; with a list price, quantity 3 at 2.50 gives 7.50 after
            // Money.Round.
            var listPrice = product?.UnitPrice ?? 0;

            return new PurchaseLineResponse(
                l.LineNumber,
                l.ProductId,
                product?.ProductNumber,
                l.Sku,
                l.ProductName,
                l.Quantity,
                l.UnitCost,
                l.LineTotal,
                listPrice,
                Money.Round(l.Quantity * listPrice),
                l.BatchNumber,
                l.ExpiryDate);
        }).ToList();

        // For a Total of 100 with payments of 30 and 50, paid is 80 and the balance is 20;
        // overpayment makes the balance negative.
        var paid = purchase.Payments.Sum(p => p.Amount);

        return new PurchaseResponse(
            purchase.Id,
            purchase.Number,
            purchase.SupplierId,
            purchase.Supplier.Name,
            purchase.PurchaseDate,
            purchase.Reference,
            purchase.Note,
            purchase.Total,
            lines.Sum(l => l.SellingTotal),
            paid,
            purchase.Total - paid,
            SaleEndpoints.PaymentStatus(purchase.Total, paid),
            purchase.Version,
            lines,
            purchase.Payments.OrderBy(p => p.PaidAt).Select(p => new SupplierPaymentLineResponse(
                p.Method.ToString(), p.Amount, p.Reference, p.PaidAt)).ToList());
    }

    private sealed record Fields(DateTimeOffset Date, string? Reference, string? Note);
}
