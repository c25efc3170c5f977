/*
 * Builds the stock movement report table. Movements are filtered in the database by shop, time
 * window and optional product and reason, joined to their products and ordered by time, then
 * narrowed by category in memory. Sale ids are resolved to sale numbers in one extra query for the
 * note column. Detail rows are followed by in, out and net total rows, and everything goes to
 * Table with six column definitions.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    /// <summary>
    /// Every stock movement in the filtered period, oldest first, with the
    /// in and out subtotals and the net change as the total.
    /// </summary>
    public static async Task<ReportTable> StockMovementsAsync(
        DaltanoDbContext db, Period period, ReportInfo info, CancellationToken ct)
    {
        // The end bound is exclusive, so a movement exactly at ToUtc belongs to the next period;
        // AllShops turns off the shop filter.
        var q = db.StockMovements.AsNoTracking()
            .Where(x => period.AllShops || x.ShopId == period.ShopId)
            .Where(m => m.CreatedAt >= period.FromUtc && m.CreatedAt < period.ToUtc);
        if (period.ProductId is not null) q = q.Where(m => m.ProductId == period.ProductId);
        if (period.ReasonCode is not null)
        {
            // Movements with no reason code match by type only for these three reason codes; any
            // other reason matches only its stored code.
            var reason = StockReasons.Find(period.ReasonCode);
            // Match on the typed reason, falling back to the type itself for
            // movements that carry no reason code.
            q = q.Where(m => m.ReasonCode == reason.Code
                || (m.ReasonCode == null && m.Type == reason.Type
                    && (reason.Code == "GoodsReceived" || reason.Code == "Sale" || reason.Code == "CountCorrection")));
        }

        // This is an inner join, so a movement whose product row is missing drops out of the
        // report and its totals.
        var movements = await q
            .Join(db.Products, m => m.ProductId, p => p.Id,
                (m, p) => new
                {
                    m.CreatedAt, m.Type, m.ReasonCode, m.Quantity, m.Reason, m.SaleId,
                    p.Sku, p.Name, p.CategoryId,
                })
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(ct);

        // Applied after the query, so counts and totals below reflect the category filter too.
        if (period.CategoryId is not null)
            movements = movements.Where(m => m.CategoryId == period.CategoryId).ToList();

        // Turn sale ids into sale numbers for the note column.
        var saleIds = movements.Where(m => m.SaleId is not null).Select(m => m.SaleId!.Value).Distinct().ToList();
        var saleNumbers = await db.Sales.Where(s => saleIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Number, ct);

        // Quantity shows a sign and up to three decimals, so 2.5 becomes "+2.5" and zero becomes
        // "0". The note column prefers the free-text reason, then "Sale #n" when the sale is
        // found, else stays empty.
        var rows = movements.Select(m => new ReportRow(
            new[]
            {
                period.Local(m.CreatedAt, "d MMM yyyy HH:mm"),
                m.Sku,
                m.Name,
                StockReasons.NameFor(m.ReasonCode, m.Type),
                m.Quantity.ToString("+0.###;-0.###;0", Invariant),
                m.Reason ?? (m.SaleId is { } sid && saleNumbers.TryGetValue(sid, out var n) ? "Sale #" + n : ""),
            })).ToList();

        rows.Add(new ReportRow(
            new[] { "", "", "Total in", "", Q(movements.Where(m => m.Quantity > 0).Sum(m => m.Quantity)), "" },
            "subtotal"));
        // The negative sum is negated to show a positive figure, so movements of -2 and -3 give 5.
        rows.Add(new ReportRow(
            new[] { "", "", "Total out", "", Q(-movements.Where(m => m.Quantity < 0).Sum(m => m.Quantity)), "" },
            "subtotal"));
        // Net is the signed sum, so 10 in and 5 out show "+5".
        rows.Add(new ReportRow(
            new[] { $"{movements.Count} movements", "", "Net change", "", movements.Sum(m => m.Quantity).ToString("+0.###;-0.###;0", Invariant), "" },
            "total"));

        return Table(
            info,
            period,
            new[]
            {
                L("Date", 1.4f), L("SKU", 1.2f), L("Product", 2.6f), L("Reason", 1.2f), R("Qty", 0.7f), L("Note / sale", 1.8f),
            },
            rows);
    }
}
