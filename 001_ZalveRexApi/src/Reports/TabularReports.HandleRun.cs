/*
 * Runs one catalog report for an HTTP request and returns its table, or a 404 or validation
 * problem. The report key is looked up first, then the time offset, reason, category, product and
 * shop filters are resolved into a Period record that also carries human-readable filter labels. A
 * plain request makes one RunAsync call. A grouped request makes one call per shop plus an overall
 * call, and GroupByShop merges them.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;

namespace ZalveRex.Api.Reports;

public static partial class TabularReports
{
    public static async Task<IResult> HandleRun(
        string key, Guid? categoryId, Guid? productId, int? utcOffsetMinutes, string? reason, DaltanoDbContext db, CancellationToken cancellationToken,
        string? shop = null, bool? groupByShop = null, DateTimeOffset? from = null, DateTimeOffset? to = null)
    {
        // An unknown key returns 404 before any database work.
        var info = Catalog.FirstOrDefault(r => r.Key == key);
        if (info is null)
            return Results.NotFound(new { error = $"Unknown report \"{key}\"." });

        // The offset is clamped to ±14 hours, so 900 becomes 840, and a missing value means UTC.
        var offset = TimeSpan.FromMinutes(Math.Clamp(utcOffsetMinutes ?? 0, -840, 840));
        // An unrecognised reason yields a null code, so that filter is dropped rather than
        // rejected.
        var reasonCode = StockReasons.Find(reason)?.Code;
        var filterLabels = new List<string>();
        if (categoryId is { } cat)
            filterLabels.Add($"Category: {await db.Categories.Where(c => c.Id == cat).Select(c => c.Name).FirstOrDefaultAsync(cancellationToken) ?? "?"}");
        if (productId is { } prod)
            filterLabels.Add($"Product: {await db.Products.Where(p => p.Id == prod).Select(p => p.Name).FirstOrDefaultAsync(cancellationToken) ?? "?"}");
        if (reasonCode is not null)
            filterLabels.Add($"Reason: {StockReasons.Find(reasonCode).Name}");

        var shops = await db.Shops.AsNoTracking().OrderBy(s => s.Name).Select(s => new { s.Id, s.Name }).ToListAsync(cancellationToken);
        // A blank value or "all" (trimmed, any case) selects every shop; "main" selects the main
        // shop and leaves shopId null.
        var allShops = string.IsNullOrWhiteSpace(shop) || shop.Trim().Equals("all", StringComparison.OrdinalIgnoreCase);
        Guid? shopId = null;
        if (!allShops && !shop!.Trim().Equals("main", StringComparison.OrdinalIgnoreCase))
        {
            // Any other value must parse as a Guid of a loaded shop, or the request gets a 400.
            if (!Guid.TryParse(shop, out var parsed) || shops.All(s => s.Id != parsed))
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["shop"] = ["Unknown shop."] });

            shopId = parsed;
        }
        // Grouping needs all shops, the flag set to true and at least one shop row.
        var grouped = allShops && groupByShop == true && shops.Count > 0;
        if (shops.Count > 0)
            filterLabels.Add(allShops ? grouped ? "All shops, grouped by shop" : "All shops" : $"Shop: {(shopId is null ? "Main shop" : shops.First(s => s.Id == shopId).Name)}");

        var period = new Period(from, to, offset, categoryId, productId, reasonCode, string.Join("; ", filterLabels), allShops, shopId);
        // Only reports that use a period need both dates, and an equal start and end is rejected.
        if (info.UsesPeriod && (from is null || to is null || to <= from))
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["period"] = ["Choose a start and end date (end after start)."] });

        if (grouped)
        {
            var sections = new List<(string Title, ReportTable Table)>();
            // Main shop comes first with a null id, then shops by name. For example, two shops
            // give three section runs plus the overall run.
            var candidates = new List<(Guid? Id, string Title)> { (null, "Main shop") };
            candidates.AddRange(shops.Select(s => ((Guid?)s.Id, s.Name)));
            foreach (var candidate in candidates)
                sections.Add((candidate.Title, await RunAsync(key, db, info, period with { AllShops = false, ShopId = candidate.Id }, cancellationToken)));
            var overall = await RunAsync(key, db, info, period, cancellationToken);
            return Results.Ok(GroupByShop(overall, sections));
        }

        return Results.Ok(await RunAsync(key, db, info, period, cancellationToken));
    }
}
