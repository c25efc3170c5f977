/*
 * Returns purchase summaries filtered by the supplier if one is given, otherwise by the current
 * shop, then optionally to unpaid ones and by search words. Each row's paid amount, balance and
 * payment status are worked out from its payments.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Suppliers;
using ZalveRex.Api.Data;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Sales;          // PaymentStatus
using System.Security.Claims;

namespace ZalveRex.Api.Purchases;

public static partial class PurchaseEndpoints
{
    public static async Task<IResult> GetAll(
        [FromQuery] Guid? supplierId,
        [FromQuery] bool? unpaidOnly,
        [FromQuery] string? search,
        DaltanoDbContext db,
        HttpContext http,
        CancellationToken cancellationToken)
    {
        var query = db.Purchases.AsNoTracking();

        // A supplier filter replaces the shop filter, so that supplier's purchases from every shop
        // are returned.
        if (supplierId.HasValue)
            query = query.Where(p => p.SupplierId == supplierId);
        else
        {
            var shopId = ShopContext.From(http);
            query = query.Where(p => p.ShopId == shopId);
        }

        if (unpaidOnly == true)
            query = query.Where(p => p.Total > (p.Payments.Sum(x => (decimal?)x.Amount) ?? 0m));

        // Up to six space-separated words are used, and a purchase must match each of them.
        foreach (var term in (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6))
        {
            var cleaned = term.TrimStart('#');
            // "#42" becomes 42, which matches purchase number 42 or a reference containing "42".
            if (long.TryParse(cleaned, out var n))
                query = query.Where(p => p.Number == n || (p.Reference != null && p.Reference.Contains(cleaned)));
            else
            {
                // Backslash is escaped first so the later escapes aren't doubled; "50%" becomes
                // "%50\%%", matching a literal percent sign.
                var pattern = $"%{term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";
                query = query.Where(p => EF.Functions.ILike(p.Supplier.Name, pattern, "\\")
                    || (p.Reference != null && EF.Functions.ILike(p.Reference, pattern, "\\")));
            }
        }

        var rows = await query
            .OrderByDescending(p => p.PurchaseDate).ThenByDescending(p => p.Number)
            .Take(MaxLines)
            .Select(p => new
            {
                p.Id,
                p.Number,
                p.SupplierId,
                SupplierName = p.Supplier.Name,
                p.PurchaseDate,
                p.Reference,
                p.Total,
                Paid = p.Payments.Sum(x => (decimal?)x.Amount) ?? 0m,
                ShopName = db.Shops.Where(s => s.Id == p.ShopId).Select(s => s.Name).FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // Balance is Total minus Paid: 100 total and 30 paid gives 70.
        return Results.Ok(rows.Select(r => new PurchaseSummaryResponse(
            r.Id, r.Number, r.SupplierId, r.SupplierName, r.PurchaseDate,
            r.Reference, r.Total, r.Paid, r.Total - r.Paid,
            Sales.SaleEndpoints.PaymentStatus(r.Total, r.Paid), r.ShopName ?? "Main shop")).ToList());
    }
}
