/*
 * Serves the bar's happy-hour rules, the mapping of catalog categories to print stations, and
 * stock links that let one product draw its stock from another. Each handler takes the request's
 * DaltanoDbContext and collects field-keyed errors, which it returns as a validation problem. It
 * then reads rows, or adds or updates them and saves. One save method serves both creating (null
 * id) and updating happy hours. Stations and links are looked up by category or product id and
 * updated in place when found, and a None station is kept as no row at all. Stock links stay one
 * level deep: a source cannot itself borrow, and a product others borrow from cannot borrow.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Bar;

public static partial class BarEndpoints
{
    /// <summary>
    /// Lists every rule with active ones first, because descending on a bool puts true before
    /// false, then by start time. It is read untracked because nothing is saved.
    /// </summary>
    static async Task<IResult> GetHappyHoursAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var rules = await db.HappyHours.AsNoTracking()
            .OrderByDescending(h => h.IsActive)
            .ThenBy(h => h.StartTime)
            .ToListAsync(ct);
        return Results.Ok(rules.Select(ToHappyHourResponse).ToList());
    }

    static async Task<IResult> GetActiveHappyHoursAsync(
        DaltanoDbContext db, BarPricing pricing, CancellationToken ct)
    {
        // One timestamp feeds both the rule lookup and EndsAt, so each reported end time belongs
        // to the moment the rule was found active.
        var now = DateTimeOffset.UtcNow;
        // The false argument matches what AddRoundAsync passes for the rules on now; it passes
        // true only for its grace lookup.
        var rules = await pricing.ActiveRulesAsync(db, now, false, ct);

        return Results.Ok(rules.Select(r => new ActiveHappyHourResponse(
            r.Id, r.Name, r.DiscountPercent, r.CategoryIds, pricing.EndsAt(r, now).ToString("HH:mm"))).ToList());
    }

    /// <summary>
    /// The POST route calls this with a null id to create a rule, and the PUT route passes the
    /// route id to update one. Every field is checked before any database write, so one response
    /// reports all bad fields at once.
    /// </summary>
    static async Task<IResult> SaveHappyHourAsync(
        Guid? id, SaveHappyHourRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        var errors = new Dictionary<string, string[]>();

        var name = Clean(request.Name);
        if (name is null)
            errors["name"] = ["Name is required, e.g. \"After work\"."];
        else if (name.Length > HappyHour.NameMaxLength)
            errors["name"] = ["Name must be at most 80 characters."];

        // Only values from 1 through 127 pass; null, 0 or 128 all get the same message.
        if (request.Days is null or < 1 or > 127)
            errors["days"] = ["Choose at least one day."];

        // The format "H:mm" takes one- or two-digit hours, so "7:30" and "17:30" both parse. A
        // null time trims to null and fails to parse.
        if (!TimeOnly.TryParseExact(request.StartTime?.Trim(), "H:mm", out var start))
            errors["startTime"] = ["Start time like 17:00."];
        // Only an end equal to the start is refused, so an end earlier than the start passes
        // validation.
        if (!TimeOnly.TryParseExact(request.EndTime?.Trim(), "H:mm", out var end))
            errors["endTime"] = ["End time like 19:00."];
        else if (end == start)
            errors["endTime"] = ["The end time must differ from the start time."];

        // For example, 12.5 and 100 pass, while 0, 100.01 and 12.345 fail.
        if (request.DiscountPercent is null
            || request.DiscountPercent is <= 0 or > 100
            || !Money.HasAtMostTwoDecimals(request.DiscountPercent.Value))
            errors["discountPercent"] = ["Percent off must be more than 0 and at most 100."];

        // Duplicates are dropped before counting so the check below compares like with like. For
        // [A, A, B] where only A exists, one match against two ids reports the error.
        var categoryIds = (request.CategoryIds ?? []).Distinct().ToList();
        if (categoryIds.Count > 0
            && await db.Categories.CountAsync(c => categoryIds.Contains(c.Id), ct) != categoryIds.Count)
            errors["categoryIds"] = ["One of the categories does not exist."];

        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        HappyHour rule;
        if (id is null)
        {
            // The new rule is only queued here; it is written by the SaveChangesAsync below, after
            // every field is set.
            rule = new HappyHour { Id = Guid.CreateVersion7() };
            db.HappyHours.Add(rule);
        }
        else
        {
            // The rule is loaded tracked, so the assignments below are saved as an update.
            rule = await db.HappyHours.FirstOrDefaultAsync(h => h.Id == id, ct)!;
            if (rule is null)
                return Results.NotFound(new { title = "Happy hour not found." });
        }

        // The null-forgiving operators rest on the validation above: reaching this point means the
        // name, Days and DiscountPercent were all present and valid.
        rule.Name = name!;
        rule.Days = request.Days!.Value;
        rule.StartTime = start;
        rule.EndTime = end;
        rule.DiscountPercent = request.DiscountPercent!.Value;
        rule.CategoryIds = categoryIds;
        // A missing IsActive keeps the rule's current value; for a new rule that is whatever a
        // fresh HappyHour starts with.
        rule.IsActive = request.IsActive ?? rule.IsActive;

        await db.SaveChangesAsync(ct);
        return Results.Ok(ToHappyHourResponse(rule));
    }

    /// <summary>
    /// Times go out as "HH:mm" with two-digit hours, so a rule saved from "7:30" comes back as
    /// "07:30".
    /// </summary>
    static HappyHourResponse ToHappyHourResponse(HappyHour h)
        => new(h.Id, h.Name, h.Days, h.StartTime.ToString("HH:mm"),
            h.EndTime.ToString("HH:mm"), h.DiscountPercent, h.CategoryIds, h.IsActive);

    /// <summary>
    /// Every active category appears, ordered by name; a category with no station row reports None.
    /// </summary>
    static async Task<IResult> GetStationsAsync(DaltanoDbContext db, CancellationToken ct)
    {
        var stations = await db.BarCategoryStations.AsNoTracking()
            .ToDictionaryAsync(s => s.CategoryId, s => s.Station, ct);

        var categories = await db.Categories.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(ct);

        return Results.Ok(categories.Select(c => new StationResponse(
            c.Id, c.Name, stations.GetValueOrDefault(c.Id, PrintStation.None).ToString())).ToList());
    }

    static async Task<IResult> SaveStationAsync(
        Guid categoryId, SaveStationRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        // Matching ignores case, so "bar" and "BAR" both select Bar.
        if (!Enum.TryParse<PrintStation>(request.Station, ignoreCase: true, out var station))
            return Invalid("station", "Station must be None, Bar or Kitchen.");

        if (!await db.Categories.AnyAsync(c => c.Id == categoryId, ct))
            return Results.NotFound(new { title = "Category not found." });

        var existing = await db.BarCategoryStations.FirstOrDefaultAsync(s => s.CategoryId == categoryId, ct);
        // None is kept as no row, which is what GetStationsAsync and ToResponseAsync read as None.
        // Choosing None removes any existing row and otherwise changes nothing.
        if (station == PrintStation.None)
        {
            if (existing is not null)
                db.BarCategoryStations.Remove(existing);
        }
        else if (existing is null)
        {
            // Otherwise the category's row is added when missing or updated in place, so the save
            // path never adds a second row for a category.
            db.BarCategoryStations.Add(new BarCategoryStation { CategoryId = categoryId, Station = station });
        }
        else
        {
            existing.Station = station;
        }

        await db.SaveChangesAsync(ct);
        return Results.Ok(new { CategoryId = categoryId, Station = station.ToString() });
    }

    // ------------------------------------------------------------ Stock links

    static async Task<IResult> GetStockLinksAsync(DaltanoDbContext db, CancellationToken ct)
    {
        // Names for both sides of every link come from a single product query over the combined
        // distinct ids.
        var links = await db.BarStockLinks.AsNoTracking().ToListAsync(ct);

        var ids = links.SelectMany(l => new[] { l.ProductId, l.SourceProductId }).Distinct().ToList();
        var names = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // A product missing from the names lookup shows as "?". Sorting happens in memory after
        // projection, so items are grouped under the product they draw from.
        return Results.Ok(links
            .Select(l => new StockLinkResponse(
                l.ProductId, names.GetValueOrDefault(l.ProductId, "?"),
                l.SourceProductId, names.GetValueOrDefault(l.SourceProductId, "?"),
                l.UnitsPerSource))
            .OrderBy(l => l.SourceProductName).ThenBy(l => l.ProductName)
            .ToList());
    }

    /// <summary>
    /// Creates or replaces the link for productId. Checks run cheapest first: request fields, then
    /// that both products exist, then the one-level rule against existing links.
    /// </summary>
    static async Task<IResult> SaveStockLinkAsync(
        Guid productId, SaveStockLinkRequest request, DaltanoDbContext db, CancellationToken ct)
    {
        if (request.SourceProductId is not Guid sourceId)
            return Invalid("sourceProductId", "Choose the bottle (or other item) the stock comes from.");
        if (sourceId == productId)
            return Invalid("sourceProductId", "A product can't take stock from itself.");

        // For example, 25 and 0.125 pass. 0 and 1001 fail, and so does 0.3333, because rounding it
        // to three places gives 0.333, which differs.
        if (request.UnitsPerSource is not { } units
            || units <= 0
            || units > 1000
            || Math.Round(units, 3) != units)
            return Invalid("unitsPerSource", "How many per bottle: a number between 0 and 1000, e.g. 25.");

        var products = await db.Products.AsNoTracking()
            .Where(p => p.Id == productId || p.Id == sourceId)
            .ToListAsync(ct);
        // The two ids are already known to differ, so fewer than two rows means one of them does
        // not exist.
        if (products.Count != 2)
            return Results.NotFound(new { title = "Product not found." });

        // A link never chains bottle to bottle.
        var sourceIsLinked = await db.BarStockLinks.AnyAsync(l => l.ProductId == sourceId, ct);
        if (sourceIsLinked)
            return Invalid("sourceProductId", "That item itself takes stock from another; choose the bottle.");

        // This is the reverse of the check above. A product that others already draw from cannot
        // start borrowing itself, which would form a chain.
        var productAlreadyASource = await db.BarStockLinks.AnyAsync(l => l.SourceProductId == productId, ct);
        if (productAlreadyASource)
            return Invalid("productId", "Other items take stock from this one, so it can't take stock from another.");

        // An existing link for the product is overwritten rather than a second one added.
        var link = await db.BarStockLinks.FirstOrDefaultAsync(l => l.ProductId == productId, ct);
        if (link is null)
        {
            link = new BarStockLink { ProductId = productId };
            db.BarStockLinks.Add(link);
        }

        link.SourceProductId = sourceId;
        link.UnitsPerSource = request.UnitsPerSource!.Value;

        await db.SaveChangesAsync(ct);
        return Results.Ok(new { ProductId = productId, SourceProductId = sourceId, UnitsPerSource = link.UnitsPerSource });
    }

    static async Task<IResult> DeleteStockLinkAsync(Guid productId, DaltanoDbContext db, CancellationToken ct)
    {
        // The pattern binds the link in one step; a product with no link answers 404 rather than
        // succeeding silently.
        if (await db.BarStockLinks.FirstOrDefaultAsync(l => l.ProductId == productId, ct) is not { } link)
            return Results.NotFound(new { title = "This product does not take stock from another." });

        db.BarStockLinks.Remove(link);
        await db.SaveChangesAsync(ct);
        return Results.NoContent();
    }
}
