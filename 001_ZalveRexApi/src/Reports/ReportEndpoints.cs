using System.Linq.Expressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Reports;

/// <summary>Reporting endpoints (read-only, permission-checked).</summary>
public static class ReportEndpoints
{
    public static IEndpointRouteBuilder MapReportEndpoints(this IEndpointRouteBuilder app)
    {
        // All three routes require the same "Reports" permission.
        var group = app.MapGroup("/reports");

        // Sales summary over a period (branch-scoped).
        group.MapGet("/sales-summary", GetSalesSummaryAsync)
            .RequireAuthorization(AuthPolicies.Permission("Reports"));

        // Most sold products over a period (branch-scoped, by revenue).
        group.MapGet("/top-products", GetTopProductsAsync)
            .RequireAuthorization(AuthPolicies.Permission("Reports"));

        // Customer balances (not filtered by branch).
        group.MapGet("/customer-balances", GetCustomerBalancesAsync)
            .RequireAuthorization(AuthPolicies.Permission("Reports"));

        return app;
    }

    private static async Task<IResult> GetSalesSummaryAsync(
        DateTimeOffset? from, DateTimeOffset? to, HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // ValidatePeriod returns null only when both bounds are present and to > from, which is
        // what makes the null-forgiving .Value reads below hold.
        if (ValidatePeriod(from, to) is { } invalid)
        {
            return invalid;
        }

        // The period is half-open [from, to) in UTC; a sale at exactly "to" belongs to the next
        // period, so consecutive periods never count it twice.
        var fromUtc = from!.Value.ToUniversalTime();
        var toUtc = to!.Value.ToUniversalTime();
        var shopId = ShopContext.From(http);

        // GroupBy on a constant folds every matching row into one group; with no sales there is no
        // group, FirstOrDefault yields null, and the response falls back to zeros.
        var query = db.Sales.Where(s =>
            s.CreatedAt >= fromUtc
            && s.CreatedAt < toUtc
            && s.ShopId == shopId);

        // Totals aggregate in one grouped query instead of loading every sale to sum in memory.
        var summary = await query
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Count = g.Count(),
                Subtotal = g.Sum(s => s.Subtotal),
                DiscountTotal = g.Sum(s => s.DiscountTotal),
                Total = g.Sum(s => s.Total),
                TaxTotal = g.Sum(s => s.TaxTotal),
                ReturnedTotal = g.Sum(s => s.ReturnedTotal),
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Refunds that actually happen in the period (by return date).
        var returns = await db.SaleReturns
            .Where(r => r.CreatedAt >= fromUtc && r.CreatedAt < toUtc
                && r.ShopId == shopId)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Total = g.Sum(r => r.Total) })
            .FirstOrDefaultAsync(cancellationToken);

        // Paid at the moment of sale (ReceivedAt equals the sale's CreatedAt) for sales in the period.
        var collected = await db.SalePayments
            .Where(p => p.Sale.CreatedAt >= fromUtc && p.Sale.CreatedAt < toUtc
                && p.Sale.ShopId == shopId
                && p.ReceivedAt == p.Sale.CreatedAt)
            .SumAsync(p => (decimal?)p.Amount, cancellationToken) ?? 0;

        // Everything paid so far on the sales of the period.
        var paid = await db.SalePayments
            .Where(p => p.Sale.CreatedAt >= fromUtc && p.Sale.CreatedAt < toUtc
                && p.Sale.ShopId == shopId)
            .SumAsync(p => (decimal?)p.Amount, cancellationToken) ?? 0;

        // Money received in the period by payment method (by ReceivedAt).
        var receivedByMethod = await db.SalePayments
            .Where(p => p.ReceivedAt >= fromUtc && p.ReceivedAt < toUtc
                && p.ShopId == shopId)
            .GroupBy(p => p.Method)
            .Select(g => new { Method = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToListAsync(cancellationToken);

        // Every PaymentMethod value is listed, with 0 when nothing was received by that method, so
        // the response always carries one entry per method in enum order.
        var receivedMethods = Enum.GetValues<PaymentMethod>()
            .Select(m => new PaymentMethodTotal(m.ToString(),
                receivedByMethod.FirstOrDefault(r => r.Method == m)?.Amount ?? 0))
            .ToList();

        return Results.Ok(new SalesSummaryResponse(
            from!.Value,
            to!.Value,
            summary?.Count ?? 0,
            summary?.Subtotal ?? 0,
            summary?.DiscountTotal ?? 0,
            summary?.Total ?? 0,
            summary?.TaxTotal ?? 0,
            collected,
            (summary?.Total ?? 0) - (summary?.ReturnedTotal ?? 0) - paid,
            receivedMethods,
            receivedMethods.Sum(p => p.Amount),
            returns?.Total ?? 0,
            returns?.Count ?? 0));
    }

    /// <summary>
    /// Products sold in the period, ranked by line revenue, limited to <c>limit</c>
    /// (default 20, between 1 and 200).
    /// </summary>
    private static async Task<IResult> GetTopProductsAsync(
        DateTimeOffset? from, DateTimeOffset? to, int? limit,
        HttpContext http, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        if (ValidatePeriod(from, to) is { } invalid)
        {
            return invalid;
        }

        var fromUtc = from!.Value.ToUniversalTime();
        var toUtc = to!.Value.ToUniversalTime();
        // A missing limit means 20; anything outside 1..200 is pulled to the nearest bound, e.g. 0
        // becomes 1 and 500 becomes 200.
        var max = Math.Clamp(limit ?? 20, 1, 200);
        var shopId = ShopContext.From(http);

        var rows = await db.Sales
            .Where(s => s.CreatedAt >= fromUtc && s.CreatedAt < toUtc
                && s.ShopId == shopId)
            .SelectMany(s => s.Lines)
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Quantity = g.Sum(l => l.Quantity),
                Total = g.Sum(l => l.LineTotal),
            })
            .OrderByDescending(r => r.Total)
            .Take(max)
            .ToListAsync(cancellationToken);

        // Names are looked up only for the at most 200 ranked products, after ranking in SQL.
        var ids = rows.Select(r => r.ProductId).ToList();
        var names = await db.Products
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Sku, p.Name }, cancellationToken);

        // A product id with no matching row still appears, with empty SKU and name.
        var result = rows
            .Select(r => new TopProductResponse(
                r.ProductId,
                names.TryGetValue(r.ProductId, out var sku) ? sku.Sku : "",
                names.TryGetValue(r.ProductId, out var name) ? name.Name : "",
                r.Quantity,
                r.Total))
            .ToList();

        return Results.Ok(result);
    }

    /// <summary>
    /// Customer balances: per customer, the sum of what is still owed on each sale (total
    /// minus returns minus payments), counting only sales that still owe something. No period
    /// filter: a balance is an outstanding amount, not a period total.
    /// </summary>
    private static async Task<IResult> GetCustomerBalancesAsync(
        DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Per-sale balance computed in SQL: sales net of returns and payments; owing sales only.
        var balances = await db.Sales
            .Where(s => s.CustomerId != null)
            .Select(s => new
            {
                CustomerId = s.CustomerId!.Value,
                s.CreatedAt,
                Balance = s.Total - s.ReturnedTotal - (s.Payments.Sum(p => (decimal?)p.Amount) ?? 0),
            })
            .Where(s => s.Balance > 0)
            .ToListAsync(cancellationToken);

        // Customers are loaded once for all distinct ids instead of once per sale.
        var ids = balances.Select(s => s.CustomerId).Distinct().ToList();
        var customers = await db.Customers
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, cancellationToken);

        // Balances from several owing sales of one customer are added, e.g. 40 + 60 = 100; the
        // date reported is the earliest owing sale's CreatedAt. Sales already settled or overpaid
        // were dropped in SQL, so a credit on one sale never offsets a debt on another.
        var result = balances
            .GroupBy(s => s.CustomerId)
            .Select(g => new CustomerBalanceResponse(
                g.Key,
                customers[g.Key].Name,
                customers[g.Key].Phone,
                g.Sum(r => r.Balance),
                g.Min(r => r.CreatedAt)))
            .OrderByDescending(r => r.Balance)
            .ToList();

        return Results.Ok(result);
    }

    /// <summary>
    /// Both bounds of the period are required and the end must be after the start.
    /// Returns a validation problem when they are not, otherwise null.
    /// </summary>
    private static IResult? ValidatePeriod(DateTimeOffset? from, DateTimeOffset? to)
    {
        var errors = new Dictionary<string, string[]>();
        // Both missing bounds are reported together; the ordering check runs only when both are
        // present and replaces the "to" message.
        if (from is null) errors["from"] = ["Start of period is required."];
        if (to is null) errors["to"] = ["End of period is required."];
        if (from is not null && to is not null && to <= from)
            errors["to"] = ["End of period must be after the start."];
        return errors.Count > 0 ? Results.ValidationProblem(errors) : null;
    }
}
