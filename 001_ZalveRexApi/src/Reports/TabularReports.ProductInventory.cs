using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    // ---- Products / Inventory ----

    /// <summary>The product master folder — one row per product: number, SKU, name, category,
    /// tax, price, max discount, and the current on-hand quantity.</summary>
    public static async Task<ReportTable> ProductInventory(ReportInfo info, Period period, DaltanoDbContext db, CancellationToken ct)
    {
        // No tracking, since the rows are only read for the report.
        var products = db.Products.AsNoTracking();
        if (period.CategoryId.HasValue) products = products.Where(p => p.CategoryId == period.CategoryId);

        // The stock total runs as a correlated subquery in the same SQL statement; the (decimal?)
        // cast makes SUM over no movements come back null, so a product with no movements shows 0
        // instead of failing.
        var rows = await products.OrderBy(p => p.Name)
            .Select(p => new
            {
                p.ProductNumber,
                p.Sku,
                p.Name,
                Category = p.Category == null ? null : p.Category.Name,
                Tax = p.TaxCategory == null ? null : p.TaxCategory.Name,
                p.UnitPrice,
                p.MaxDiscountPercent,
                p.IsService,
                p.IsActive,
                // the on-hand quantity: net of every stock movement for the product (in the
                // chosen shop, or across all shops)
                OnHand = db.StockMovements.Where(m => m.ProductId == p.Id && (period.AllShops || m.ShopId == period.ShopId)).Sum(m => (decimal?)m.Quantity) ?? 0m
            })
            .ToListAsync(ct);

        // Service products always show "service" in the last column, never their stock figure;
        // inactive ones stay listed with a suffix on the name.
        var body = rows.Select(p => new ReportRow(
        [
            p.ProductNumber.ToString(Invariant), p.Sku, p.Name + (p.IsActive ? "" : " (inactive)"), p.Category ?? "", p.Tax ?? "",
            K(p.UnitPrice), p.MaxDiscountPercent is { } d ? d.ToString("0.##", Invariant) + "%" : "", p.IsService ? "service" : Q(p.OnHand)
        ], "normal")).ToList();
        // The closing row must keep eight cells to line up with the eight columns below.
        body.Add(new ReportRow([$"{rows.Count} products", "", "", "", "", "", "", ""], "total"));

        return Table(info, period,
            new[] { L("No.", 0.6f), L("SKU", 1.3f), L("Name", 3f), L("Category", 1.4f), L("Tax", 1f), R("Price", 1.1f), R("Max disc.", 0.8f), R("On hand", 0.8f) },
            body, []);
    }
}
