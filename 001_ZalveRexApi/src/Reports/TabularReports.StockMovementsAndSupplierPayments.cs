using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>
    /// The stock ledger for the period, newest first, optionally narrowed to one category.
    /// A movement that belongs to a sale names the sale; any other shows its reason.
    /// </summary>
    public static async Task<ReportTable> StockMovementsAsync(Period period, DaltanoDbContext db, CancellationToken ct)
    {
        var table = new ReportTable(
            ReportCatalog.Find(ReportCatalog.StockMovementsKey)!,
            ["Date", "Product SKU", "Product", "Type", "Qty", "Reference"]);
        // The shop's ledger (every shop's for all shops) is read ordered by CreatedAt, and the period
        // filter runs in memory on that list, so newest-first order survives the filtering.
        var movements = (await db.StockMovements.AsNoTracking().OrderByDescending(m => m.CreatedAt)
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Select(m => new { m.CreatedAt, m.Type, m.Reason, m.Quantity, m.ReasonCode, m.SaleId, m.Product.Sku, m.Product.Name, m.Product.CategoryId })
            .ToListAsync(ct))
            .Where(m => period.Contains(m.CreatedAt))
            .ToList();
        // The category filter runs after the period filter. When CategoryId is null, movements
        // from every category are kept.
        if (period.CategoryId is not null)
            movements = movements.Where(m => m.CategoryId == period.CategoryId).ToList();
        // Sale numbers are looked up in one batch query keyed by the distinct sale ids, so a sale
        // with several movements is fetched once.
        var saleIds = movements.Where(m => m.SaleId is not null).Select(m => m.SaleId!.Value).Distinct().ToList();
        // Skips the round trip when no movement references a sale, and leaves an empty lookup.
        var saleNumbers = saleIds.Count == 0
            ? []
            : await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).Select(s => new { s.Id, s.Number })
                .ToDictionaryAsync(s => s.Id, s => s.Number, ct);
        foreach (var m in movements)
        {
            // A movement whose sale is not in the lookup falls back to its reason, or to an empty
            // cell.
            string[] cells =
            [
                period.Local(m.CreatedAt, "yyyy-MM-dd HH:mm"),
                m.Sku,
                m.Name,
                StockReasons.NameFor(m.ReasonCode, m.Type),
                m.Quantity.ToString("+0.###;-0.###", Invariant),
                m.SaleId is { } saleId && saleNumbers.TryGetValue(saleId, out var no) ? "Sale #" + no.ToString(Invariant) : m.Reason ?? "",
            ];
            table.Rows.Add(new ReportRow(cells, "normal"));
        }
        return table;
    }

    /// <summary>
    /// The supplier payments log for the period (when the payment was made), newest first,
    /// optionally narrowed to one payment method.
    /// </summary>
    public static async Task<ReportTable> SupplierPaymentsAsync(Period period, DaltanoDbContext db, CancellationToken ct)
    {
        var info = ReportCatalog.Find(ReportCatalog.PaymentsKey)!;
        var table = new ReportTable(info, ["Date", "Supplier", "#", "Method", "Reference", "Amount"]);
        // The date that counts is PaidAt, when the payment was made. As with stock, the period is
        // applied in memory after ordering.
        var rows = (await db.SupplierPayments.AsNoTracking().OrderByDescending(p => p.PaidAt)
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Select(p => new { p.PaidAt, SupplierName = p.Supplier.Name, p.Number, p.Method, p.Reference, p.Amount })
            .ToListAsync(ct))
            .Where(p => period.Contains(p.PaidAt))
            .ToList();
        // Method filtering runs only when the period carries a method. Otherwise every method is
        // listed.
        if (period.Method is { } method)
            rows = rows.Where(p => p.Method == method).ToList();
        foreach (var p in rows)
            table.Rows.Add(new ReportRow([period.Local(p.PaidAt, "yyyy-MM-dd HH:mm"), p.SupplierName,
                "#" + p.Number.ToString(Invariant), MethodName(p.Method), p.Reference ?? "", K(p.Amount)], "normal"));
        return table;
    }
}
