/*
 * Builds the tabular reports catalogue. GetReportAsync finds the requested key in Catalog and
 * turns the query-string values into a Period record holding the time window, UTC offset, product,
 * category, reason and shop filters. It hands both to RunAsync, which yields a ReportTable. Most
 * builder methods below take the same path: query rows whose timestamp lies from FromUtc up to but
 * not including ToUtc, narrow to one shop when ShopId is set, load the results, group and sum in
 * memory, append a row styled "total", and pass columns, rows and an optional footnote to Table.
 * The DbContext is the only state the methods share, and every query written here calls
 * AsNoTracking, so the entities read are not tracked for changes.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;
using ZalveRex.Api.Sales;

namespace ZalveRex.Api.Reports;

/// <summary>
/// The tabular reports catalog: a list of reports, and each one as a table that can then be printed,
/// saved as a PDF, or saved as a CSV spreadsheet.
///
/// Every figure here is read straight from the database. Money is in kwacha.
/// </summary>
public static partial class TabularReports
{
    /// <summary>
    /// Serves one report by key and returns NotFound when the key is not in Catalog. Query-string
    /// values arrive as nullable parameters: a missing offset counts as zero minutes, and blank
    /// reason or shop text becomes null. groupByShop has an effect only when no single shop was
    /// chosen. The finished ReportTable goes back inside an Ok result.
    /// </summary>
    private static async Task<IResult> GetReportAsync(string key,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int? utcOffsetMinutes,
        Guid? categoryId,
        Guid? productId,
        string? reason,
        string? shop,
        bool? groupByShop,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // The match uses ==, so it is exact and case-sensitive; if a key were listed twice,
        // FirstOrDefault keeps the first entry.
        var info = Catalog.FirstOrDefault(r => r.Key == key);
        if (info is null) return Results.NotFound();

        // FilterText only records whether any product, category or reason filter was given. For
        // example, a reason of "  spilt " is trimmed to "spilt" and the text becomes "Filtered";
        // with none of the three it reads "All products". The shop value plays no part in
        // FilterText. AllShops is true for blank shop text, and ShopId is whatever ParseGuidOrNull
        // makes of the raw text.
        var period = new Period(
            from, to,
            TimeSpan.FromMinutes(utcOffsetMinutes ?? 0),
            categoryId,
            productId,
            string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            FilterText: categoryId is null && productId is null && string.IsNullOrWhiteSpace(reason)
                ? "All products"
                : "Filtered",
            AllShops: string.IsNullOrWhiteSpace(shop),
            ShopId: ParseGuidOrNull(shop));

        // The plain report is built first in every case, and it is what gets returned when
        // grouping does not apply.
        var report = await RunAsync(key, db, info, period, cancellationToken);

        // Grouped by shop: each shop's own rows with their own subtotal, then the same report again
        // for the whole catalogue as a grand total.
        if (groupByShop == true && period.AllShops)
        {
            // Shops are read in name order, so the grouped sections come out alphabetically.
            var shops = await db.Shops.AsNoTracking()
                .OrderBy(s => s.Name).Select(s => new { s.Id, s.Name }).ToListAsync(cancellationToken);
            // Holds each shop's name with its table, in the same order as the shops list.
            var parts = new List<(string Name, ReportTable Table)>();
            // Each shop gets its own RunAsync, awaited one after another on the same context, so n
            // shops cost n + 2 report runs in all: the first report, one per shop, and the overall
            // one.
            foreach (var shopRow in shops)
            {
                // The with expression copies period and changes only the shop fields, so the
                // dates, offset and product, category and reason filters stay the same for every
                // section.
                var part = await RunAsync(key, db, info, period with { AllShops = false, ShopId = shopRow.Id }, cancellationToken);
                // A section whose rows are all styled total has no data rows, so that shop is left
                // out of the grouped output.
                if (part.Rows.Any(row => row.Style != "total"))
                    parts.Add((shopRow.Name, part));
            }
            // Forces the whole-catalogue view for the grand-total section, whatever ShopId held.
            var overallPeriod = period with { AllShops = true, ShopId = null };
            var overall = await RunAsync(key, db, info, overallPeriod, cancellationToken);
            // GroupByShop receives the overall table and the non-empty shop sections in name
            // order, and the report built before grouping is replaced.
            report = GroupByShop(overall, parts);
        }

        // This check runs after all the awaits; a request cancelled by then gets a bare status
        // code instead of the report.
        if (cancellationToken.IsCancellationRequested) return Results.StatusCode(499);
        return Results.Ok(report);
    }

    // ---------------------------------------------------------------------
    // cash flow: payments by day and method
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> CashFlowAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Only payments on sales that ReceiptSales(db) yields are counted. Room id and name are
        // projected with each payment so that the shop filter can run in the database.
        var query = from p in db.Payments.AsNoTracking()
                    join s in ReceiptSales(db) on p.SaleId equals s.Id
                    where p.PaidAtUtc >= period.FromUtc && p.PaidAtUtc < period.ToUtc
                    select new { p.PaidAtUtc, p.Method, p.Amount, s.RoomId, RoomName = (string?)s.Room!.Name };
        if (period.ShopId is not null) query = query.Where(p => p.RoomId == period.ShopId);
        // Payments are loaded here; the grouping below is done in memory.
        var payments = await query.ToListAsync(ct);

        // The grouping key holds the local day, the method, the room id and the room name. So one
        // method on one day at two rooms gives two detail rows, although the room is not printed.
        // Days come from period.Local with the yyyy-MM-dd format, so a payment just before local
        // midnight lands on that local day, not on its UTC day.
        var grouped = payments
            .GroupBy(p => new { Day = period.Local(p.PaidAtUtc, "yyyy-MM-dd"), p.Method, p.RoomId, p.RoomName })
            .OrderBy(g => g.Key.Day).ThenBy(g => g.Key.Method)
            .Select(g => new
            {
                g.Key.Day,
                MethodName = MethodName(g.Key.Method),
                g.Key.Method,
                g.Key.RoomId,
                g.Key.RoomName,
                Amount = g.Sum(p => p.Amount),
            })
            .OrderBy(g => g.Day).ToList();

        // Detail rows keep the day-then-method order set above, one per grouped entry.
        var rows = grouped.Select(g => new ReportRow(new[]
            {
                g.Day, g.MethodName, K(g.Amount),
            },
            Style: "detail"))
            .ToList();

        // Per-method lines add the grouped amounts across days and rooms and sort largest first.
        // For example, Cash of 300 on one day and 200 on another becomes one Cash line of 500.
        var byMethod = grouped
            .GroupBy(g => new { g.Method, g.MethodName })
            .Select(g => new
            {
                g.Key.MethodName,
                g.Key.Method,
                Amount = g.Sum(x => x.Amount),
            })
            .OrderByDescending(g => g.Amount)
            .ToList();

        // The grand total adds the raw payments, which gives the same figure as adding the
        // per-method lines.
        var total = payments.Sum(p => p.Amount);
        // The total row is added before the per-method group rows, so the method breakdown prints
        // beneath the total.
        rows.Add(new ReportRow([string.Empty, "Total received", K(total)], Style: "total"));

        foreach (var line in byMethod)
        {
            rows.Add(new ReportRow(new[]
                {
                    string.Empty, line.MethodName, K(line.Amount),
                },
                Style: "group"));
        }
        // The footnote counts individual payments, not grouped rows.
        return Table(info, period,
            new[] { L("Day", 1.2f), L("Payment method"), R("Amount"), },
            rows,
            $"{payments.Count} payments.");
    }

    // ---------------------------------------------------------------------
    // payments: every payment received
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> PaymentsAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // The branch below fills count, total and rows, so the total row and the footnote after it
        // work the same either way.
        int count;
        decimal total;
        List<ReportRow> rows;
        // With a shop chosen, the join to ReceiptSales supplies the room id to filter on. The rows
        // are read into memory once, and count and total come from that list.
        if (period.ShopId is not null)
        {
            // Ordered by payment time, so rows print oldest first in both branches.
            var query = from p in db.Payments.AsNoTracking()
                        join s in ReceiptSales(db) on p.SaleId equals s.Id
                        where p.PaidAtUtc >= period.FromUtc && p.PaidAtUtc < period.ToUtc
                            && s.RoomId == period.ShopId
                        orderby p.PaidAtUtc
                        select new { p.PaidAtUtc, s.ReceiptNumber, Customer = s.Customer!.Name, p.Method, p.Reference, p.Amount };
            var payments = await query.ToListAsync(ct);
            count = payments.Count;
            total = payments.Sum(p => p.Amount);
            rows = payments.Select(p => new ReportRow(new[]
                {
                    period.Local(p.PaidAtUtc),
                    p.ReceiptNumber ?? string.Empty,
                    p.Customer ?? "Walk-in",
                    MethodName(p.Method),
                    p.Reference ?? string.Empty,
                    K(p.Amount),
                })).ToList();
        }
        else
        {
            // Without a shop, the projection follows the Sale navigation instead, and the same
            // IQueryable runs three times: once to count, once to sum and once for the rows.
            var query = db.Payments.AsNoTracking()
                .Where(p => p.PaidAtUtc >= period.FromUtc && p.PaidAtUtc < period.ToUtc)
                .OrderBy(p => p.PaidAtUtc)
                .Select(p => new
                {
                    p.PaidAtUtc,
                    p.Sale!.ReceiptNumber,
                    Customer = p.Sale.Customer!.Name,
                    p.Method,
                    p.Reference,
                    p.Amount,
                });
            count = await query.CountAsync(ct);
            total = await query.SumAsync(p => p.Amount, ct);
            // A null customer name prints as Walk-in; a null receipt number or reference prints as
            // an empty cell.
            rows = await query.Select(p => new ReportRow(new[]
                {
                    period.Local(p.PaidAtUtc),
                    p.ReceiptNumber ?? string.Empty,
                    p.Customer ?? "Walk-in",
                    MethodName(p.Method),
                    p.Reference ?? string.Empty,
                    K(p.Amount),
                })).ToListAsync(ct);
        }

        // The total row is padded with empty cells so that its label and amount sit under
        // Reference and Amount.
        rows.Add(new ReportRow([string.Empty, string.Empty, string.Empty, string.Empty, "Total received", K(total)], Style: "total"));
        // The six column definitions match the six cells of every row.
        return Table(info, period,
            new[] { L("When", 2), L("Receipt", 1.4f), L("Customer", 2), L("Method", 1.4f), L("Reference", 1.4f), R("Amount"), },
            rows,
            $"{count} payments.");
    }

    // ---------------------------------------------------------------------
    // credit: unpaid and part-paid
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> CreditDetailsAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Picks undeleted sales in the window that are not marked Paid and for which
        // ReceiptNumberOrThisTill() is not null, oldest first.
        var query = from s in db.Sales.AsNoTracking()
                    where !s.IsDeleted && s.PaymentStatus != PaymentStatus.Paid
                          && s.ReceiptNumberOrThisTill() != null
                          && s.SaleDate >= period.FromUtc && s.SaleDate < period.ToUtc
                    orderby s.SaleDate
                    select s;
        // Whole Sale entities are loaded, because the balance is worked out in memory from
        // TotalAmount and AmountPaid.
        var sales = await query.ToListAsync(ct);

        // owing maps a customer id to that customer's running balance across all of their open
        // sales in the window.
        var owing = new Dictionary<Guid, decimal>();
        foreach (var sale in sales)
        {
            var amount = sale.TotalAmount - sale.AmountPaid;
            // GetValueOrDefault starts a new customer at 0. For example, a customer with a sale of
            // 100 paid 40 and a sale of 50 paid 0 ends at 60 + 50 = 110.
            owing[sale.CustomerId] = owing.GetValueOrDefault(sale.CustomerId) + amount;
        }

        // Only customers that appear in owing are fetched; the Contains over the key list becomes
        // a set-membership filter in SQL.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => owing.Keys.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.Phone, Country = c.Country != null ? c.Country.Code : null })
            .ToDictionaryAsync(c => c.Id, ct);

        var rows = new List<ReportRow>();
        var grandTotal = 0m;
        // Customers are listed by balance, largest first. A customer id with no matching record
        // prints as a dash with an empty phone.
        foreach (var (customerId, amount) in owing.OrderByDescending(p => p.Value))
        {
            var customer = customers.GetValueOrDefault(customerId);
            rows.Add(new ReportRow(new[]
            {
                customer?.Name ?? "—",
                customer?.Phone ?? string.Empty,
                K(amount),
            }));
            grandTotal += amount;
        }

        // grandTotal is the sum of every balance listed above it.
        rows.Add(new ReportRow([string.Empty, "Total", K(grandTotal)], Style: "total"));
        // The footnote counts sales, not customers, so three open sales by one customer count as
        // 3.
        return Table(info, period,
            new[] { L("Customer", 2.2f), L("Phone", 1.2f), R("Balance"), },
            rows,
            $"{sales.Count} sales on account.");
    }

    // ---------------------------------------------------------------------
    // giveaways: free drinks claimed, per night, with what they're worth
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> GiveawaysAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // A claim is recorded as a sale line with the giveaway's name in its note.
        var query = from l in db.SaleLines.AsNoTracking()
                    join s in ReceiptSales(db) on l.SaleId equals s.Id
                    where s.SaleDate >= period.FromUtc && s.SaleDate < period.ToUtc
                        && l.Note != null && l.Note.StartsWith("Giveaway: ")
                    select new { s.SaleDate, s.RoomId, s.ReceiptNumber, s.TillSessionId, l.Note,
                        l.LineDiscountAmount, s.CreatedByUserName };
        // The shop filter is added after the projection, which still carries RoomId for this
        // purpose.
        if (period.ShopId is not null) query = query.Where(l => l.RoomId == period.ShopId);
        // Claims are loaded before grouping, because the key calls GiveawayName and IsSentStraight
        // on each note. The group key is receipt number, giveaway name and whether the claim was
        // sent straight. Two lines of the same giveaway on one receipt therefore become one row
        // whose Cost adds both discounts, for example 15 + 15 = 30. When takes the latest sale
        // date in the group and Who the first line's user. Rows run newest first.
        var claims = await query.ToListAsync(ct);

        // Group by receipt, so two giveaways on one receipt are two claims (a sale of more than
        // one giveaway is rare, but costing them together is the honest reading).
        var rows = claims
            .GroupBy(c => new { c.ReceiptNumber, Name = GiveawayName(c.Note!), Straight = IsSentStraight(c.Note) })
            .Select(g => new
            {
                When = g.Max(c => c.SaleDate),
                g.Key.Name,
                g.Key.Straight,
                Who = g.First().CreatedByUserName,
                Cost = g.Sum(c => c.LineDiscountAmount),
            })
            .OrderByDescending(c => c.When)
            .ToList();

        // The footer total adds the row costs, which is the LineDiscountAmount of every claimed
        // line in the window.
        var total = rows.Sum(r => r.Cost);
        // The third cell turns the Straight flag into one of two labels; a missing user name
        // prints as an empty cell.
        var outTable = new List<ReportRow>(rows.Select(r => new ReportRow(new[]
            {
                period.Local(r.When),
                r.Name,
                r.Straight ? "Sent to the fridge" : "At the till",
                r.Who ?? string.Empty,
                K(r.Cost),
            })));
        // The label sits in the fourth column so that the sum lands in the fifth, under Cost.
        outTable.Add(new ReportRow([string.Empty, string.Empty, string.Empty, "Cost of giveaways", K(total)],
            Style: "total"));
        // The footnote counts grouped rows, so claims merged into one row count once.
        return Table(info, period,
            new[] { L("When", 1.2f), L("Giveaway"), L("How it went", 1.6f), L("Who", 1.2f), R("Cost") },
            outTable,
            $"{rows.Count} claims.");
    }

    // ---------------------------------------------------------------------
    // performer tips: DJ and performer tips, per night, with what the bar owes
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> PerformerTipsAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Tips are chosen by TippedAtUtc. Room and receipt come through the Sale navigation, and
        // the performer's role is read as a nullable PerformerRole.
        var query = db.PerformerTips.AsNoTracking()
            .Where(t => t.TippedAtUtc >= period.FromUtc && t.TippedAtUtc < period.ToUtc)
            .Select(t => new
            {
                t.TippedAtUtc, t.Performer!.Name, PerformerRole = (PerformerRole?)t.Performer.Role,
                t.Sale!.RoomId, t.Sale.ReceiptNumber, t.Amount, t.PaidToPerformer, t.CreatedByUserName,
            });
        // The shop filter matches the room of the tip's sale.
        if (period.ShopId is not null) query = query.Where(t => t.RoomId == period.ShopId);
        var tips = await query.ToListAsync(ct);

        // Newest first. Any role other than Dj, including null, prints as Performer, and
        // PaidToPerformer chooses between the two settlement labels.
        var rows = tips.OrderByDescending(t => t.TippedAtUtc)
            .Select(t => new ReportRow(new[]
            {
                period.Local(t.TippedAtUtc),
                t.Name,
                t.PerformerRole == PerformerRole.Dj ? "DJ" : "Performer",
                t.PaidToPerformer ? "Sent straight to them" : "With the bill, owed back",
                t.ReceiptNumber ?? string.Empty,
                t.CreatedByUserName ?? string.Empty,
                K(t.Amount),
            }))
            .ToList();

        // The total covers every tip in the window, whichever way it was paid out.
        var total = tips.Sum(t => t.Amount);
        rows.Add(new ReportRow([string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "Total", K(total)],
            Style: "total"));
        // There are seven columns, matching the seven cells in each row and in the total row.
        return Table(info, period,
            new[] { L("When", 1.2f), L("Name"), L("Role", 1f), L("Who they were paid"), L("Receipt", 1.4f), L("Who booked", 1.2f), R("Amount") },
            rows,
            $"{tips.Count} tips.");
    }

    // ---------------------------------------------------------------------
    // regulars: customers by their bar code: visits, spend, reward given
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> RegularsAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Customer codes are chosen by LastSeenAtUtc, so a code is included when its latest visit
        // falls in the window. VisitsAtShop and AmountAtShop are read as stored, not added up from
        // sales in the window.
        var query = db.CustomerCodes.AsNoTracking()
            .Where(c => c.LastSeenAtUtc >= period.FromUtc && c.LastSeenAtUtc < period.ToUtc)
            .Select(c => new
            {
                c.Customer!.Name,
                Country = c.Customer.Country != null ? c.Customer.Country.Code : null,
                c.VisitsAtShop, c.AmountAtShop, c.LastSeenAtUtc,
                LastGiveawayName = c.LastGiveaway != null ? c.LastGiveaway.Name : null,
                c.LastGiveawayAtUtc, c.ShopId,
            });
        // ShopId on the code itself is what the shop filter matches.
        if (period.ShopId is not null) query = query.Where(c => c.ShopId == period.ShopId);
        var codes = await query.ToListAsync(ct);

        // Sorted by spend at the shop, highest first. A code with no customer name prints as No
        // card yet, and the last-seen date shows as a local yyyy-MM-dd day.
        var rows = codes.OrderByDescending(c => c.AmountAtShop)
            .Select(c => new ReportRow(new[]
            {
                c.Name ?? "No card yet",
                c.Country ?? string.Empty,
                c.VisitsAtShop.ToString(Invariant),
                K(c.AmountAtShop),
                period.Local(c.LastSeenAtUtc, "yyyy-MM-dd"),
                c.LastGiveawayName ?? string.Empty,
            }))
            .ToList();

        // This table has no total row; the footnote gives the number of codes instead.
        return Table(info, period,
            new[] { L("Customer"), L("Country", 1f), R("Visits", 0.8f), R("Spend"), L("Last seen", 1.2f), L("Last reward taken", 1.8f) },
            rows,
            $"{codes.Count} codes scanned. Reward stock counted at the bar taking them.");
    }

    // ---------------------------------------------------------------------
    // left without paying: tabs the customer walked away from
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> LeftUnpaidAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Only sales with PaymentStatus LeftUnpaid whose SaleDate is in the window, oldest first.
        IQueryable<Sale> query = from t in db.Sales.AsNoTracking()
                    where t.PaymentStatus == PaymentStatus.LeftUnpaid
                        && t.SaleDate >= period.FromUtc && t.SaleDate < period.ToUtc
                    orderby t.SaleDate
                    select t;
        var queryCategoryId = period.CategoryId;
        var queryProductId = period.ProductId;
        if (period.ShopId is not null) query = query.Where(t => t.RoomId == period.ShopId);
        // When a product or category is set, a tab is kept if at least one undeleted line passes
        // both tests. For example, with only a category given, the product test is null and
        // passes, so any undeleted line in that category keeps the tab.
        if (queryCategoryId is not null || queryProductId is not null)
            query = query.Where(t => t.Lines.Any(l => !l.IsDeleted
                && (queryProductId == null || l.ProductId == queryProductId)
                && (queryCategoryId == null || l.Product!.CategoryId == queryCategoryId)));
        // Whole Sale entities are loaded, and the row cells read RemainingBalance and the Room and
        // Customer names from them.
        var tabs = await query.ToListAsync(ct);

        // The last cell describes the settlement: a voucher takes precedence over a till session,
        // and a tab with neither shows Marked unpaid.
        var rows = tabs.Select(t => new ReportRow(new[]
        {
            period.Local(t.SaleDate),
            t.ReceiptNumber ?? string.Empty,
            t.Room!.Name,
            t.Customer!.Name,
            K(t.RemainingBalance),
            t.CreatedByUserName ?? string.Empty,
            t.VoucherId is not null ? "Shift note"
                : t.TillSessionId is not null ? "On the evening's account" : "Marked unpaid",
        })).ToList();

        // loss adds RemainingBalance across the tabs and sits under the Tab column in the total
        // row.
        var loss = tabs.Sum(t => t.RemainingBalance);
        rows.Add(new ReportRow([string.Empty, string.Empty, string.Empty, "Walked off", K(loss), string.Empty, "What it cost"],
            Style: "total"));
        // Seven columns match the seven cells per row, including the settlement note.
        return Table(info, period,
            new[] { L("When", 1.2f), L("Receipt", 1.4f), L("Bar", 1f), L("Customer"), R("Tab"), L("Served by", 1.2f), L("How it was settled", 1.8f) },
            rows,
            $"{tabs.Count} tabs walked off.");
    }

    // ---------------------------------------------------------------------
    // sales by product: quantity, discount, tax, value, grouped by category
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> SalesByProductAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Each sale line is joined to its sale through ReceiptSales and to its product, so
        // category, code and name come from the product table.
        var query = from l in db.SaleLines.AsNoTracking()
                    join s in ReceiptSales(db) on l.SaleId equals s.Id
                    join p in db.Products.AsNoTracking() on l.ProductId equals p.Id
                    where s.SaleDate >= period.FromUtc && s.SaleDate < period.ToUtc
                    select new { l, s, p };
        // The category and product filters stack, so when both are given the product must also
        // belong to that category.
        if (period.CategoryId is not null) query = query.Where(x => x.p.CategoryId == period.CategoryId);
        if (period.ProductId is not null) query = query.Where(x => x.p.Id == period.ProductId);
        // The shop filter is added while loading; either way, every matching line ends up in
        // memory.
        var sales = period.ShopId is not null
            ? await query.Where(x => x.s.RoomId == period.ShopId).ToListAsync(ct)
            : await query.ToListAsync(ct);

        // Category names are fetched only for the categories that appear in the loaded lines.
        var categoryIds = sales.Select(x => x.p.CategoryId).Distinct().ToList();
        var categories = await db.Categories.AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);

        // Lines are grouped in two levels, by category and then by product id, name and code.
        // Categories sort by name, and products sort by name within each category. A category id
        // with no record prints as Uncategorised.
        var grouped = sales
            .GroupBy(x => x.p.CategoryId)
            .Select(group => new
            {
                Category = categories.TryGetValue(group.Key, out var c) ? c.Name : "Uncategorised",
                Products = group
                    .GroupBy(x => new { x.p.Id, x.p.Name, x.p.Code })
                    .Select(p =>
                    {
                        // Quantity and net value for one product, added across all of its lines.
                        var qty = p.Sum(x => x.l.Quantity);
                        var value = p.Sum(x => x.l.NetAmount);
                        // Cost is the quantity-weighted average unit cost: lines of 2 at 10 and 3
                        // at 12 give (20 + 36) / 5 = 11.2. Price is net amount per unit, so 100
                        // over 4 units is 25. Both are 0 when the quantity adds to 0, which avoids
                        // dividing by zero. Gross is net amount, and ValueExVat is net amount less
                        // tax.
                        return new
                        {
                            p.Key.Code,
                            p.Key.Name,
                            Qty = qty,
                            Cost = qty == 0 ? 0m : p.Sum(x => x.l.UnitCost * x.l.Quantity) / qty,
                            Price = qty == 0 ? 0m : value / qty,
                            Discount = p.Sum(x => x.l.LineDiscountAmount),
                            Tax = p.Sum(x => x.l.TaxAmount),
                            Gross = p.Sum(x => x.l.NetAmount),
                            ValueExVat = p.Sum(x => x.l.NetAmount - x.l.TaxAmount),
                        };
                    })
                    .OrderBy(p => p.Name),
            })
            .OrderBy(g => g.Category)
            .ToList();

        // The flattened product list feeds both the grand-total figures and the share base.
        var allProducts = grouped.SelectMany(g => g.Products).ToList();
        // grossTotal is the denominator of every percentage in the table.
        var grossTotal = allProducts.Sum(p => p.Gross);
        var rows = new List<ReportRow>();
        foreach (var group in grouped)
        {
            // A category heading row: the name goes in the first cell, with ten empty cells to
            // fill the eleven columns.
            rows.Add(new ReportRow(new[]
                {
                    group.Category, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                },
                Style: "group"));

            // Running sums for the current category, reset for each group.
            decimal qty = 0, cost = 0, discount = 0, tax = 0, gross = 0, value = 0;
            foreach (var p in group.Products)
            {
                // Share is the product's gross as a percentage of the report's gross, so 250 out
                // of 1,000 is 25 and prints as "25 %". A zero grossTotal gives 0 instead of
                // dividing by zero.
                var share = grossTotal == 0 ? 0 : p.Gross / grossTotal * 100;
                rows.Add(new ReportRow(new[]
                {
                    string.Empty,
                    p.Code ?? string.Empty,
                    p.Name,
                    Q(p.Qty),
                    K(p.Cost),
                    K(p.Price),
                    K(p.Discount),
                    K(p.Tax),
                    K(p.Gross),
                    share.ToString("0.##", Invariant) + " %",
                    K(p.ValueExVat),
                }));
                qty += p.Qty; cost += p.Cost; discount += p.Discount; tax += p.Tax; gross += p.Gross; value += p.ValueExVat;
            }

            // The subtotal leaves the cost and price cells empty. Its share compares the
            // category's gross against the same grand gross, so category shares add to 100 % apart
            // from rounding.
            rows.Add(new ReportRow(new[]
                {
                    group.Category + " total", string.Empty, string.Empty,
                    Q(qty), string.Empty, string.Empty,
                    K(discount), K(tax), K(gross),
                    grossTotal == 0 ? "0 %" : (gross / grossTotal * 100).ToString("0.##", Invariant) + " %",
                    K(value),
                },
                Style: "subtotal"));
        }

        // The grand-total share is fixed at 100 %, or 0 % when there was no gross at all.
        rows.Add(new ReportRow(new[]
            {
                "Grand total", string.Empty, string.Empty,
                Q(allProducts.Sum(p => p.Qty)), string.Empty, string.Empty,
                K(allProducts.Sum(p => p.Discount)),
                K(allProducts.Sum(p => p.Tax)),
                K(grossTotal),
                grossTotal == 0 ? "0 %" : "100 %",
                K(allProducts.Sum(p => p.ValueExVat)),
            },
            Style: "total"));

        // No footnote is passed for this table.
        return Table(info, period,
            new[]
            {
                L("Category", 1.4f), L("Code", 1f), L("Product", 2.2f),
                R("Qty", 0.8f), R("Cost"), R("Inc tax"), R("Disc"), R("Tax"), R("Amt"), R("%", 0.7f), R("Value"),
            },
            rows);
    }

    // ---------------------------------------------------------------------
    // sales by user
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> SalesByUserAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // The product and category tests are written as null-or-match conditions inside the query,
        // so an unset filter lets every line through.
        var query = from l in db.SaleLines.AsNoTracking()
                    join s in ReceiptSales(db) on l.SaleId equals s.Id
                    where s.SaleDate >= period.FromUtc && s.SaleDate < period.ToUtc
                        && (period.ProductId == null || l.ProductId == period.ProductId)
                        && (period.CategoryId == null || l.Product!.CategoryId == period.CategoryId)
                    select new { s, l };
        // The room of the sale decides which shop a line belongs to.
        if (period.ShopId is not null) query = query.Where(x => x.s.RoomId == period.ShopId);
        var sales = await query.ToListAsync(ct);

        // Every user is loaded into a dictionary so that names can be looked up when a sale has no
        // stored user name.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, ct);

        // The seller is the sale's CreatedByUserName, otherwise the user found by CreatedByUserId,
        // otherwise a dash. Because grouping uses that text, different ids that resolve to the
        // same name share one row.
        var lines = sales
            .GroupBy(x => new
            {
                UserName = x.s.CreatedByUserName
                           ?? (x.s.CreatedByUserId.HasValue && users.TryGetValue(x.s.CreatedByUserId.Value, out var u) ? u.UserName : null)
                           ?? "—",
            })
            .Select(g =>
            {
                var sold = g.Sum(x => x.l.NetAmount);
                // Receipts counts distinct receipt numbers, falling back to the sale id as text,
                // so several lines of one sale count once; 5 lines spread over 2 receipts give 2.
                var receipts = g.Select(x => x.s.ReceiptNumber ?? x.s.Id.ToString()).Distinct().Count();
                // Profit is net sold less cost, where cost is unit cost times quantity; sold 500
                // against cost 320 gives 180. TradedAsCash takes lines on sales marked Paid and
                // TradedOnCredit takes every other status, so the two add up to Sold.
                return new
                {
                    User = g.Key.UserName,
                    Receipts = receipts,
                    Qty = g.Sum(x => x.l.Quantity),
                    Cost = g.Sum(x => x.l.UnitCost * x.l.Quantity),
                    Discount = g.Sum(x => x.l.LineDiscountAmount),
                    Tax = g.Sum(x => x.l.TaxAmount),
                    Sold = sold,
                    Profit = g.Sum(x => x.l.NetAmount) - g.Sum(x => x.l.UnitCost * x.l.Quantity),
                    TradedAsCash = g.Where(x => x.s.PaymentStatus == PaymentStatus.Paid).Sum(x => x.l.NetAmount),
                    TradedOnCredit = g.Where(x => x.s.PaymentStatus != PaymentStatus.Paid).Sum(x => x.l.NetAmount)
                };
            })
            .OrderByDescending(q => q.Sold)
            .ToList();

        // Users appear by amount sold, highest first.
        var rows = lines.Select(l => new ReportRow(new[]
            {
                l.User,
                l.Receipts.ToString(Invariant),
                Q(l.Qty),
                K(l.Cost),
                K(l.Discount),
                K(l.Tax),
                K(l.Sold),
                K(l.Profit),
                K(l.TradedAsCash),
                K(l.TradedOnCredit),
            })).ToList();

        // Each total is the column sum of the per-user figures.
        rows.Add(new ReportRow([
            "Total",
            lines.Sum(l => l.Receipts).ToString(Invariant),
            Q(lines.Sum(l => l.Qty)),
            K(lines.Sum(l => l.Cost)),
            K(lines.Sum(l => l.Discount)),
            K(lines.Sum(l => l.Tax)),
            K(lines.Sum(l => l.Sold)),
            K(lines.Sum(l => l.Profit)),
            K(lines.Sum(l => l.TradedAsCash)),
            K(lines.Sum(l => l.TradedOnCredit))],
            Style: "total"));

        // Ten columns match the ten cells in each row and in the total row.
        return Table(info, period,
            new[]
            {
                L("User", 2f), R("Receipts", 0.9f), R("Qty", 0.9f), R("Cost"),
                R("Discount"), R("Tax"), R("Amt"), R("Profit"), R("On sales"),
                R("On credit"),
            },
            rows);
    }

    // ---------------------------------------------------------------------
    // sales by customer
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> SalesByCustomerAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // The same null-or-match product and category tests as the per-user report.
        var query = from l in db.SaleLines.AsNoTracking()
                    join s in ReceiptSales(db) on l.SaleId equals s.Id
                    where s.SaleDate >= period.FromUtc && s.SaleDate < period.ToUtc
                        && (period.ProductId == null || l.ProductId == period.ProductId)
                        && (period.CategoryId == null || l.Product!.CategoryId == period.CategoryId)
                    select new { s, l };
        if (period.ShopId is not null) query = query.Where(x => x.s.RoomId == period.ShopId);
        var sales = await query.ToListAsync(ct);

        // Every customer is loaded so that each sale's customer id can be resolved to a name and
        // phone.
        var customers = await db.Customers.AsNoTracking().ToDictionaryAsync(c => c.Id, ct);

        // The group key is the display name plus the phone. The walk-in id gets a fixed label and
        // an unknown id gets a dash, so two customers with the same name and phone fall into one
        // row. KgMtr multiplies quantity by 1 for Mtr products and by StockConversionFactor for
        // any other unit; 4 units at a factor of 0.5 give 2.
        var lines = sales
            .GroupBy(x => new
            {
                Name = x.s.CustomerId == ReferenceData.WalkInCustomerId
                    ? "Walk-in customer"
                    : customers.TryGetValue(x.s.CustomerId, out var c) ? c.Name : "—",
                Phone = customers.TryGetValue(x.s.CustomerId, out var cc) ? cc.Phone : null,
            })
            .Select(g => new
            {
                g.Key.Name,
                g.Key.Phone,
                Receipts = g.Select(x => x.s.ReceiptNumber ?? x.s.Id.ToString()).Distinct().Count(),
                Qty = g.Sum(x => x.l.Quantity),
                KgMtr = g.Sum(x => x.l.Quantity * (x.l.Product!.UnitOfMeasure == UnitOfMeasure.Mtr ? 1 : x.l.Product.StockConversionFactor)),
                Sold = g.Sum(x => x.l.NetAmount),
            })
            .OrderByDescending(q => q.Sold).ToList();

        // Customers appear by amount sold, highest first, with an empty cell when there is no
        // phone.
        var rows = lines.Select(l => new ReportRow(new[]
            {
                l.Name,
                l.Phone ?? string.Empty,
                l.Receipts.ToString(Invariant),
                Q(l.Qty),
                Q(l.KgMtr),
                K(l.Sold),
            })).ToList();

        // Totals add the per-customer figures column by column.
        rows.Add(new ReportRow([
            "Total", string.Empty,
            lines.Sum(l => l.Receipts).ToString(Invariant),
            Q(lines.Sum(l => l.Qty)),
            Q(lines.Sum(l => l.KgMtr)),
            K(lines.Sum(l => l.Sold))],
            Style: "total"));

        return Table(info, period,
            new[] { L("Customer", 2.2f), L("Tel", 1f), R("Receipts", 0.9f), R("Qty", 0.9f), R("kg/mtr", 0.9f), R("Amt") },
            rows);
    }

    // ---------------------------------------------------------------------
    // inventory difference: opening, in, out, adjusted, closing
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> InventoryMovementAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // values maps each product to CostToBuyFree divided by StockConversionFactor. The nullable
        // cast lets a null result through, and it is stored as 0.
        var values = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, ValueFreePer = p.CostToBuyFree / (decimal?)p.StockConversionFactor })
            .ToDictionaryAsync(p => p.Id, p => p.ValueFreePer ?? 0m, ct);

        // Turns a money figure back into a quantity using that per-unit value: 500 at 25 per unit
        // gives 20. A zero per-unit value yields 0 rather than dividing by zero.
        decimal Quantity(decimal value, Guid productId) =>
            values[productId] == 0 ? 0 : value / values[productId];

        // Movements in the window for the chosen shop, or for every shop when ShopId is null.
        // Product code, name, unit, category and factor are projected so that no second lookup is
        // needed.
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.OccurredAtUtc >= period.FromUtc && m.OccurredAtUtc < period.ToUtc)
            .Where(m => period.ShopId == null || m.ShopId == period.ShopId)
            .Select(m => new
            {
                m.ProductId,
                m.MovementType,
                m.QuantityDelta,
                m.SaleId,
                m.PurchaseId,
                m.Product!.Code,
                m.Product!.Name,
                m.Product.UnitOfMeasure,
                WeightConversionFactor = m.Product.StockConversionFactor,
                m.Product.CategoryId,
                CategoryName = m.Product.Category!.Name,
            })
            .ToListAsync(ct);

        var nowUtc = DateTimeOffset.UtcNow;
        // Sold and StockRemovedFromSale count as sales; every other type is sorted into In or
        // Adjusted by the sign of its delta.
        var soldOrRemoved = new[]
        {
            StockMovementType.Sold, StockMovementType.StockRemovedFromSale
        };

        // period.Includes filters by product and category in memory. Each per-product figure is
        // money, a delta times the per-unit value. In takes positive non-sale deltas, Sold takes
        // negated sale deltas, and Adjusted takes negated negative non-sale deltas; a Sold delta
        // of -3 at 10 adds 30 to Sold. Closing is Opening + In - Sold - Adjusted.
        var grouped = movements
            .Where(m => period.Includes(m.ProductId, m.CategoryId))
            .GroupBy(m => new { m.ProductId })
                .Select(g => new
                {
                    g.Key.ProductId,
                    g.First().CategoryName,
                    g.First().Code,
                    g.First().Name,
                    g.First().UnitOfMeasure,
                    Opening = g.Sum(m => m.QuantityDelta * values[m.ProductId]),
                    In = g.Where(m => !soldOrRemoved.Contains(m.MovementType) && m.QuantityDelta > 0)
                     .Sum(m => m.QuantityDelta * values[m.ProductId]),
                    Sold = g.Where(m => soldOrRemoved.Contains(m.MovementType))
                     .Sum(m => (-m.QuantityDelta) * values[m.ProductId]),
                    Adjusted = g.Where(m => !soldOrRemoved.Contains(m.MovementType) && m.QuantityDelta < 0)
                     .Sum(m => (-m.QuantityDelta) * values[m.ProductId]),
                })
                .OrderBy(m => m.CategoryName).ThenBy(m => m.Name)
                .Select(m => new
                {
                    m.ProductId,
                    m.CategoryName,
                    m.Code,
                    m.Name,
                    m.UnitOfMeasure,
                    m.Opening,
                    m.In,
                    m.Sold,
                    m.Adjusted,
                    Closing = m.Opening + m.In - m.Sold - m.Adjusted,
                }).ToList();

        // MergedRows gets the category as key, a subtotal label, a filter that drops products
        // whose five figures add to zero, and a cells callback. When head is true, the callback
        // fills the category name and money columns. Otherwise it prints product cells in which
        // each money figure is followed by its quantity in brackets, worked out through Quantity.
        var rows = MergedRows(grouped,
            m => m.CategoryName,
            m => m.CategoryName + " total",
            filter: m => (m.Opening + m.In + m.Sold + m.Adjusted + m.Closing) != 0,
            cells: (m, head) =>
                head
                ? new[]
                {
                    m.CategoryName, string.Empty, string.Empty, string.Empty,
                    K(m.Opening), K(m.In), K(m.Sold), K(m.Adjusted), K(m.Closing),
                }
                : new[]
                {
                    string.Empty, m.Code ?? string.Empty, m.Name, $"{m.UnitOfMeasure} ",
                    $"{K(m.Opening)} ({Q(Quantity(m.Opening, m.ProductId))})",
                    $"{K(m.In)} ({Q(Quantity(m.In, m.ProductId))})",
                    $"{K(m.Sold)} ({Q(Quantity(m.Sold, m.ProductId))})",
                    $"{K(m.Adjusted)} ({Q(Quantity(m.Adjusted, m.ProductId))})",
                    $"{K(m.Closing)} ({Q(Quantity(m.Closing, m.ProductId))})",
                });

        // The grand total adds each figure over every product in grouped.
        rows.Add(new ReportRow([
            "Grand total", string.Empty, string.Empty, string.Empty,
            K(grouped.Sum(m => m.Opening)), K(grouped.Sum(m => m.In)),
            K(grouped.Sum(m => m.Sold)), K(grouped.Sum(m => m.Adjusted)),
            K(grouped.Sum(m => m.Closing))], Style: "total"));

        // Nine columns match the nine cells produced by the cells callback.
        return Table(info, period,
            new[]
            {
                L("Category", 1.6f), L("Code", 1f), L("Product", 2.2f), R("UOM"),
                R("Opening"), R("In"), R("Sold"), R("Adjusted"), R("Closing"),
            },
            rows);
    }

    // ---------------------------------------------------------------------
    // stock movement: every movement with its reason
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> StockMovementAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Uses the same per-unit value as the inventory report but keeps it nullable, so a product
        // without a cost stays null here.
        var values = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, ValueFreePer = p.CostToBuyFree / (decimal?)p.StockConversionFactor })
            .ToDictionaryAsync(p => p.Id, p => (decimal?)p.ValueFreePer, ct);

        // A left join to Users, so a movement with no matching user still appears with a null
        // user.
        var query = from m in db.StockMovements.AsNoTracking()
                    where m.OccurredAtUtc >= period.FromUtc && m.OccurredAtUtc < period.ToUtc
                    join u in db.Users.AsNoTracking() on m.CreatedByUserId equals u.Id into uj
                    from u in uj.DefaultIfEmpty()
                    select new { m, u };
        if (period.ShopId is not null) query = query.Where(x => x.m.ShopId == period.ShopId);

        // Everything in the window is loaded first; the product, category and reason filters run
        // on the list afterwards.
        var list = await query.ToListAsync(ct);

        // period.Includes tests each loaded movement's product and category.
        var movements = list.Where(x => period.Includes(x.m.ProductId, x.m.Product!.CategoryId))
            .Select(x =>
            {
                // A value stored on the movement as ExtensionValue comes before the per-unit value
                // from values.
                var unitCost = x.m.ExtensionValue ?? values[x.m.ProductId];

                // Movements stored without a value fall back to the product's current cost.
                var value = unitCost is null ? (decimal?)null : unitCost * x.m.QuantityDelta;
                // Weight is StockConversionFactor for Kg and Mtr products and 1 for any other
                // unit.
                return new
                {
                    x.m.OccurredAtUtc,
                    x.m.Product!.Code,
                    x.m.Product.Name,
                    Category = x.m.Product.Category!.Name,
                    Type = x.m.MovementType,
                    x.m.Note,
                    x.m.ReasonCode,
                    x.m.QuantityDelta,
                    Value = value,
                    Uom = x.m.Product.UnitOfMeasure,
                    Weight = x.m.Product.UnitOfMeasure is UnitOfMeasure.Kg or UnitOfMeasure.Mtr ? x.m.Product.StockConversionFactor : 1,
                    UserName = x.u?.UserName,
                };
            })
            .ToList();

        // The reason filter is an exact match on ReasonCode. The quantity text pairs the raw delta
        // with the unit name and the delta times the weight, so a delta of 4 on a Kg product with
        // a factor of 0.5 carries 4 × 0.5 = 2 in the bracket.
        var shown = movements
            .Where(m => period.ReasonCode == null || m.ReasonCode == period.ReasonCode)
            .OrderBy(m => m.Name).ThenBy(m => m.OccurredAtUtc).Select(x => new
            {
                x.OccurredAtUtc,
                x.Code,
                x.Name,
                x.Category,
                x.Type,
                x.Note,
                x.ReasonCode,
                x.Value,
                x.UserName,
                QuantityDelta = $"{Q(x.QuantityDelta)} ({x.Uom} {Q(x.QuantityDelta * x.Weight)})",
            });

        var rows = new List<ReportRow>();
        // Grouped by product name, so products sharing a name form one block; inside a block the
        // movements keep their time order.
        foreach (var group in shown.GroupBy(m => new { m.Name }).OrderBy(g => g.Key.Name))
        {
            foreach (var m in group)
            {
                rows.Add(new ReportRow(new[]
                {
                    period.Local(m.OccurredAtUtc),
                    m.Code ?? string.Empty,
                    m.Name,
                    StockMovementTypes.DisplayName(m.Type),
                    m.ReasonCode ?? string.Empty,
                    m.Note ?? string.Empty,
                    m.QuantityDelta,
                    m.UserName ?? string.Empty,
                    m.Value is null ? string.Empty : K(m.Value.Value),
                }));
            }
        }

        // The total adds the values, counting a missing value as 0.
        rows.Add(new ReportRow([
            "Total", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 
            string.Empty, string.Empty, K(shown.Sum(m=>m.Value ?? 0))], Style: "total"));

        // shown is a deferred sequence, so Count() here enumerates it again to fill the footnote.
        return Table(info, period,
            new[]
            {
                L("When", 1.5f), L("Code", 1f), L("Product", 1.8f), L("Type", 1.4f),
                L("Reason", 1.2f), L("Note", 2), R("Qty", 0.9f), L("Who", 1.2f), R("Value"),
            },
            rows,
            $"{shown.Count()} movements.");
    }

    // ---------------------------------------------------------------------
    // purchases: what was bought, paid, and still owed
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> PurchasesAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Non-draft, undeleted bills count when they were received in the window, or when they
        // were never received and were created in it. The ordering uses the same
        // received-or-created fallback.
        IQueryable<Purchase> query = from p in db.Purchases.AsNoTracking()
                    where !p.IsDeleted && p.Status != PurchaseStatus.Draft
                        && ((p.ReceivedAtUtc >= period.FromUtc && p.ReceivedAtUtc < period.ToUtc)
                            || (p.ReceivedAtUtc == null
                                && p.CreatedAtUtc >= period.FromUtc && p.CreatedAtUtc < period.ToUtc))
                    orderby p.ReceivedAtUtc ?? p.CreatedAtUtc
                    select p;
        // ShopId on the purchase is what the shop filter matches.
        if (period.ShopId is not null) query = query.Where(p => p.ShopId == period.ShopId);
        var purchases = await query.ToListAsync(ct);

        // Supplier records are fetched once for the distinct supplier ids.
        var supplierIds = purchases.Select(p => p.SupplierId).Distinct().ToList();
        var suppliers = await db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        // The three totals build up in the same pass that writes the rows.
        decimal total = 0, paid = 0, unpaid = 0;
        var rows = new List<ReportRow>();
        foreach (var p in purchases)
        {
            suppliers.TryGetValue(p.SupplierId, out var supplier);
            // The balance is value less paid, so 1,000 paid 600 leaves 400.
            var balance = p.TotalAmountFree - p.AmountPaid;
            total += p.TotalAmountFree;
            paid += p.AmountPaid;
            unpaid += balance;
            // The bill number falls back to the first eight characters of the purchase id. Status
            // text has its underscores replaced with spaces, and an unknown supplier prints as a
            // dash.
            rows.Add(new ReportRow(new[]
            {
                period.Local(p.ReceivedAtUtc ?? p.CreatedAtUtc),
                p.BillNumber ?? p.Id.ToString().Substring(0, 8),
                supplier?.Name ?? "—",
                p.Status.ToString().Replace('_', ' '),
                K(p.TotalAmountFree),
                K(p.AmountPaid),
                K(balance),
            }));
        }

        // Value, paid and balance totals line up under their three columns.
        rows.Add(new ReportRow([string.Empty, string.Empty, string.Empty, "Total", K(total), K(paid), K(unpaid)],
            Style: "total"));
        return Table(info, period,
            new[] { L("Date", 1.2f), L("Bill no.", 1.4f), L("Supplier", 2), L("Status", 1), R("Value", 1.2f), R("Paid", 1.2f), R("Balance", 1.2f) },
            rows,
            $"{purchases.Count} bills.");
    }

    // ---------------------------------------------------------------------
    // supplier payments: every payment made to suppliers
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> SupplierPaymentsAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Every supplier payment in the window by PaidAtUtc, oldest first.
        var query = from p in db.SupplierPayments.AsNoTracking()
                    where p.PaidAtUtc >= period.FromUtc && p.PaidAtUtc < period.ToUtc
                    orderby p.PaidAtUtc
                    select p;
        var payments = await query.ToListAsync(ct);

        // Supplier records are fetched once for the distinct supplier ids.
        var supplierIds = payments.Select(p => p.SupplierId).Distinct().ToList();
        var suppliers = await db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        // total adds each amount as stored. reversed adds each reversal's amount with its sign
        // flipped, so a reversal stored as -200 contributes 200.
        decimal total = 0, reversed = 0;
        var rows = new List<ReportRow>();
        foreach (var p in payments)
        {
            suppliers.TryGetValue(p.SupplierId, out var supplier);
            total += p.Amount;
            if (p.Type == SupplierPaymentType.Reversal) reversed += -p.Amount;
            // Type prints Reversal for reversals and Payment for any other type, and a missing
            // supplier prints as a dash.
            rows.Add(new ReportRow(new[]
            {
                period.Local(p.PaidAtUtc),
                supplier?.Name ?? "—",
                p.Type switch { SupplierPaymentType.Reversal => "Reversal", _ => "Payment" },
                MethodName(p.Method),
                p.Reference ?? string.Empty,
                K(p.Amount),
            }));
        }

        // The total sits in the sixth column, under Amount.
        rows.Add(new ReportRow([string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, K(total)],
            Style: "total"));
        // The footnote repeats the total alongside the reversed figure.
        return Table(info, period,
            new[] { L("When", 2), L("Supplier", 2), L("Type", 1), L("Method", 1.4f), L("Reference", 1.4f), R("Amount") },
            rows,
            $"{payments.Count} payments, totalling {K(total)} ({K(reversed)} of it as reversals).");
    }

    // ---------------------------------------------------------------------
    // turnover tax: sales less returns, per month
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> TurnoverTaxAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Sales are picked by ReceiptNumberOrThisTill() and the window. The shop filter is applied
        // after loading, on the projected RoomId.
        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.ReceiptNumberOrThisTill() != null
                && s.SaleDate >= period.FromUtc && s.SaleDate < period.ToUtc)
            .Select(s => new
            {
                s.SaleDate,
                Paid = s.PaymentStatus == PaymentStatus.Paid ? s.TotalAmount
                    : s.PaymentStatus == PaymentStatus.NotPaid ? 0
                    : s.Payments.Where(p => !p.IsDeleted).Sum(p => p.Amount),
                s.TotalTaxAmount, s.TotalAmount, s.RoomId,
            })
            .ToListAsync(ct);
        if (period.ShopId is not null) sales = sales.Where(s => s.RoomId == period.ShopId).ToList();

        // Returns are SaleCancellations in the window whose original sale has a receipt number;
        // the tax and the room come from the original sale.
        var returns = await db.SaleCancellations.AsNoTracking()
            .Where(c => c.CancelledAtUtc >= period.FromUtc && c.CancelledAtUtc < period.ToUtc
                && c.OriginalSale!.ReceiptNumber != null)
            .Select(c => new
            {
                c.CancelledAtUtc,
                c.AmountToRefund,
                Paid = ((PaymentStatus?)c.OriginalSale!.PaymentStatus) == PaymentStatus.Paid
                        ? c.OriginalSale.TotalAmount
                        : ((PaymentStatus?)c.OriginalSale.PaymentStatus) == PaymentStatus.NotPaid ? 0
                        : c.OriginalSale.Payments.Where(p => !p.IsDeleted).Sum(p => p.Amount),
                Tax = c.OriginalSale.TotalTaxAmount,
                c.OriginalSale!.RoomId,
            })
            .ToListAsync(ct);
        if (period.ShopId is not null) returns = returns.Where(r => r.RoomId == period.ShopId).ToList();

        // Months come from both sale dates and cancellation dates in local time, so a month with
        // only returns still gets a row. yyyy-MM strings sort in calendar order.
        var months = sales.Select(s => s.SaleDate).Concat(returns.Select(r => r.CancelledAtUtc))
            .Select(d => period.Local(d, "yyyy-MM"))
            .Distinct().OrderBy(m => m).ToList();

        // Four running totals, one for each money column.
        var rows = new List<ReportRow>();
        decimal totalInc = 0, totalVat = 0, totalPos = 0, totalTax = 0;
        foreach (var month in months)
        {
            // Each month rescans both lists, formatting every date again to compare it with the
            // month string.
            var sold = sales.Where(s => period.Local(s.SaleDate, "yyyy-MM") == month).ToList();
            var back = returns.Where(r => period.Local(r.CancelledAtUtc, "yyyy-MM") == month).ToList();

            // gross is the month's sales total less its refunds.
            var gross = sold.Sum(s => s.TotalAmount) - back.Sum(r => r.AmountToRefund);
            // vat is sales tax less the tax of the cancelled original sales.
            var vat = sold.Sum(s => s.TotalTaxAmount) - back.Sum(r => r.Tax);
            // pos is sales without tax less refunds without tax. Sales of 1,160 with 160 tax and a
            // refund of 116 with 16 tax give 1,000 − 100 = 900.
            var pos = sold.Sum(s => s.TotalAmount) - sold.Sum(s => s.TotalTaxAmount)
                      - back.Sum(r => r.AmountToRefund) + back.Sum(r => r.Tax);
            // Turnover tax is 4 % of that figure, rounded to two places, so 900 gives 36.00.
            // Math.Round on a decimal defaults to banker's rounding, so 0.125 becomes 0.12.
            var tax = Math.Round(pos * 0.04m, 2);

            rows.Add(new ReportRow(new[]
            {
                month,
                K(gross),
                K(vat),
                K(pos),
                K(tax),
            }));

            // The grand tax total adds the already rounded monthly figures.
            totalInc += gross; totalVat += vat; totalPos += pos; totalTax += tax;
        }

        rows.Add(new ReportRow([
            "Total", K(totalInc), K(totalVat), K(totalPos), K(totalTax)],
            Style: "total"));

        // Five columns match the month label and the four money cells.
        return Table(info, period,
            new[] { L("Month"), R("Sales inc."), R("VAT"), R("Sales less VAT"), R("Turnover tax") },
            rows,
            "Sales less VAT less returns. Amounts in kwacha.");
    }

    // ---------------------------------------------------------------------
    // supplier balances: what the shop still owes
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> SupplierBalancesAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Bills are chosen by CreatedAtUtc alone, and the shop test sits in the query as a
        // null-or-match condition.
        var purchases = await db.Purchases.AsNoTracking()
            .Where(p => !p.IsDeleted && p.Status != PurchaseStatus.Draft
                        && p.CreatedAtUtc >= period.FromUtc && p.CreatedAtUtc < period.ToUtc
                        && (period.ShopId == null || p.ShopId == period.ShopId))
            .Select(p => new
            {
                p.SupplierId, p.BillNumber,
                p.Supplier!.Name,
                p.ReceivedAtUtc, p.TotalAmountFree, p.AmountPaid,
            })
            .ToListAsync(ct);

        // Grouped by supplier name and id, so two suppliers with the same name stay apart. A
        // supplier whose owed sum is exactly zero drops out. A negative balance stays and, because
        // sorting is largest first, goes to the bottom.
        var grouped = purchases
            .GroupBy(p => new { p.Name, p.SupplierId })
            .Select(g => new
            {
                Name = g.Key.Name,
                Purchases = g.Count(),
                Value = g.Sum(p => p.TotalAmountFree),
                Paid = g.Sum(p => p.AmountPaid),
                Owed = g.Sum(p => p.TotalAmountFree - p.AmountPaid),
            })
            .Where(g => g.Owed != 0)
            .OrderByDescending(g => g.Owed)
            .ToList();

        var rows = grouped.Select(g => new ReportRow(new[]
            {
                g.Name, g.Purchases.ToString(Invariant), K(g.Value), K(g.Paid), K(g.Owed),
            })).ToList();

        // Totals add up only the suppliers still listed.
        rows.Add(new ReportRow([
            "Total", grouped.Sum(g => g.Purchases).ToString(Invariant),
            K(grouped.Sum(g => g.Value)), K(grouped.Sum(g => g.Paid)), K(grouped.Sum(g => g.Owed))],
            Style: "total"));

        return Table(info, period,
            new[] { L("Supplier", 2.4f), R("Bills"), R("Value", 1.2f), R("Paid", 1.2f), R("Owed", 1.2f) },
            rows);
    }

    // ---------------------------------------------------------------------
    // product list
    // ---------------------------------------------------------------------

    private static async Task<ReportTable> ProductListAsync(DaltanoDbContext db, ReportInfo info,
        Period period, CancellationToken ct)
    {
        // Every undeleted product in name order; there is no date window in this report.
        var query = from p in db.Products.AsNoTracking()
                    where !p.IsDeleted
                    orderby p.Name
                    select new
                    {
                        p.Id,
                        p.Code,
                        p.Name, ProductStatus = (ProductStatus?)p.VisibilityStatus,
                        p.UnitOfMeasure,
                        p.SellingPricePerUnitFree,
                        p.TaxPercentage,
                        p.MaxDiscountPercentage,
                        CategoryName = p.Category!.Name, p.CategoryId,
                    };
        var products = await query.ToListAsync(ct);
        // period.Includes narrows the list by product and category in memory.
        products = products.Where(p => period.Includes(p.Id, p.CategoryId)).ToList();

        // quantities runs parallel to products, one entry per index.
        List<int?> quantities;
        if (period.ShopId is not null)
        {
            var productIds = products.Select(p => p.Id).ToList();
            // Stock levels for the chosen shop are summed per product in the database.
            var levels = await db.InventoryLevels.AsNoTracking()
                .Where(l => l.ShopId == period.ShopId && productIds.Contains(l.ProductId))
                .GroupBy(l => l.ProductId)
                .Select(g => new { ProductId = g.Key, Quantity = (int?)g.Sum(l => l.QuantityOnHand) })
                .ToDictionaryAsync(l => l.ProductId, l => l.Quantity, ct);
            // A product with no level row gets null and prints as an empty cell, which differs
            // from a level that sums to 0.
            quantities = productIds.Select(id => levels.TryGetValue(id, out var q) ? q : null).ToList();
        }
        else
        {
            // Without a shop, no stock figure is shown for any product.
            quantities = products.Select(p => (int?)null).ToList();
        }

        // The Select index i pairs each product with its quantity. Percentages print with at most
        // one decimal place, so 16 shows as "16 %" and a null percentage as an empty cell.
        var rows = products.Select((p, i) => new ReportRow(new[]
            {
                p.CategoryName, p.Code ?? string.Empty, p.Name,
                p.ProductStatus.ToString(),
                p.UnitOfMeasure.ToString(),
                K(p.SellingPricePerUnitFree),
                p.TaxPercentage is null ? string.Empty : p.TaxPercentage.Value.ToString("0.#", Invariant) + " %",
                p.MaxDiscountPercentage is null ? string.Empty : p.MaxDiscountPercentage.Value.ToString("0.#", Invariant) + " %",
                quantities[i] is null ? string.Empty : quantities[i]!.Value.ToString(Invariant),
            })).ToList();

        // There is no total row; the footnote gives the product count after filtering.
        return Table(info, period,
            new[]
            {
                L("Category"), L("Code", 1f), L("Product", 2.2f),
                L("Status", 1.2f), R("Per", 0.8f), R("Price", 1f), R("Tax", 0.7f), R("Max disc.", 1f), R("In stock", 1f),
            },
            rows,
            $"{products.Count} products.");
    }
}
