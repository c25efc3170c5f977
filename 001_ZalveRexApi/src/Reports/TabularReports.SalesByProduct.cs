/*
 * Builds a sales-by-product table for a period. Sale lines are summed per product in the database,
 * then matched in memory to each product's current category and filtered. The result is emitted as
 * category header rows, product rows, per-category subtotals and one grand total, and passed to
 * Table with the column layout.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    public static async Task<ReportTable> SalesByProductByMonth(DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct)
    {
        // Sales come from one shop unless the period covers all shops, within the half-open range
        // from FromUtc up to but not including ToUtc. When a product's lines carry differing SKUs
        // or names, Max keeps the greatest value.
        var rows = await db.Sales.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(s => s.CreatedAt >= period.FromUtc && s.CreatedAt < period.ToUtc)
            .SelectMany(s => s.Lines)
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Sku = g.Max(x => x.Sku),
                Name = g.Max(x => x.ProductName),
                Quantity = g.Sum(x => x.Quantity),
                Discount = g.Sum(x => x.Discount),
                Tax = g.Sum(x => x.TaxAmount),
                Total = g.Sum(x => x.LineTotal),
            })
            .ToListAsync(ct);
        var ids = rows.Select(l => l.ProductId).ToList();
        // One query loads category id and name for only the products that sold.
        var productInfo = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.CategoryId, Category = p.Category == null ? null : p.Category.Name }).ToDictionaryAsync(p => p.Id, ct);
        var categories = productInfo.ToDictionary(p => p.Key, p => p.Value.Category);
        // Lines whose product id is not found in Products, or that the category filter leaves out,
        // are left out here, so they appear in no group, subtotal or grand total.
        var includedRows = rows.Where(l => productInfo.TryGetValue(l.ProductId, out var p) && period.Includes(l.ProductId, p.CategoryId)).ToList();
        var output = new List<ReportRow>();
        // The category lookup cannot miss, since every included row matched a product. OrderBy on
        // a bool puts false first, so "(no category)" sorts after every named category.
        foreach (var group in includedRows.GroupBy(l => categories[l.ProductId] ?? "(no category)").OrderBy(g => g.Key == "(no category)").ThenBy(g => g.Key))
        {
            output.Add(new ReportRow(new[] { group.Key, "", "", "", "", "" }, "group"));
            // Within a category, products run from highest to lowest sales total.
            foreach (var item in group.OrderByDescending(l => l.Total))
                output.Add(new ReportRow(new[] { item.Sku, item.Name, Q(item.Quantity), K(item.Discount), K(item.Tax), K(item.Total) }, "normal"));
            output.Add(new ReportRow(new[] { "", group.Key + " subtotal", Q(group.Sum(x => x.Quantity)), K(group.Sum(x => x.Discount)), K(group.Sum(x => x.Tax)), K(group.Sum(x => x.Total)) }, "subtotal"));
        }
        // Summing the included rows directly gives the same figures as adding up the subtotals.
        output.Add(new ReportRow(new[] { "Total", "", Q(includedRows.Sum(x => x.Quantity)), K(includedRows.Sum(x => x.Discount)), K(includedRows.Sum(x => x.Tax)), K(includedRows.Sum(x => x.Total))}, "total"));
        return Table(info,
            period, new[] { L("SKU", 1.3f), L("Product", 3), R("Qty", .7f), R("Discount", 1.1f), R("Tax", 1.1f), R("Sales", 1.3f) }, output,
            new[] { "Grouped by each product's current category. Sales values include tax." });
    }
}
