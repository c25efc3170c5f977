using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Bar;
using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Fiscal;
using ZalveRex.Api.Taxes;

namespace ZalveRex.Api.Catalog;

/// <summary>
/// Sensible categories for each kind of business. No prices, no stock, no
/// items — prices differ by branch, and a starter item would be wrong almost
/// everywhere, so the user fills those in. Categories cost nothing to delete,
/// rename or get wrong, so this is safe to offer.
/// </summary>
public static class StarterData
{
    public const string VatName = "VAT";

    /// The starter categories for each kind of business.
    public static readonly IReadOnlyDictionary<BusinessType, string[]> Categories =
        new Dictionary<BusinessType, string[]>
        {
            [BusinessType.BarRestaurant] =
            [
                // What a bar actually sells, in the order you'd see it on the
                // shelf — what people order most comes first.
                "Beer", "Cider", "Spirits", "Wine", "Soft drinks",
                "Energy drinks", "Water", "Juice", "Hot drinks", "Food",
                "Snacks", "Cigarettes",
            ],
            [BusinessType.Supermarket] =
            [
                "Groceries", "Bakery", "Dairy", "Meat and fish",
                "Fruit and vegetables", "Beverages", "Snacks and sweets",
                "Toiletries", "Household", "Baby care", "Frozen",
                "Stationery",
            ],
            [BusinessType.Pharmacy] =
            [
                // Medicine first, the way a chemist lays it out.
                "Pain and fever", "Cold and flu", "Antibiotics", "Stomach",
                "Vitamins", "First aid", "Skin care", "Baby care",
                "Personal care", "Groceries", "Drinks", "Snacks",
            ],
            [BusinessType.AutoShop] =
            [
                // Parts by where they go, then what the bay charges for fitting.
                "Filters", "Brakes", "Oils", "Ignition", "Belts",
                "Suspension", "Electrical", "Engine parts", "Body", "Tyres",
                "Accessories", "Labour",
            ],
        };

    /// The bar's starter categories by focus: drinks, food, or both.
    public static readonly IReadOnlyDictionary<BarFocus, string[]> BarCategories =
        new Dictionary<BarFocus, string[]>
        {
            [BarFocus.Drinks] = Categories[BusinessType.BarRestaurant],
            [BarFocus.Food] =
            [
                "Breakfast", "Starters", "Nshima meals", "Rice and pasta", "Grills",
                "Chicken", "Fish", "Sides", "Desserts", "Soft drinks", "Juice",
                "Water", "Hot drinks", "Beer", "Wine",
            ],
            [BarFocus.Both] =
            [
                // A drink-led bar that also cooks: the drinks, then a kitchen.
                "Beer", "Cider", "Spirits", "Wine", "Soft drinks", "Water",
                "Juice", "Hot drinks", "Food", "Nshima meals", "Grills",
                "Sides", "Snacks",
            ],
        };

    /// The categories that belong to the kitchen, by normalized name.
    public static readonly IReadOnlySet<string> KitchenCategories = new[]
    {
        "Breakfast", "Starters", "Nshima meals", "Rice and pasta", "Grills",
        "Chicken", "Fish", "Sides", "Desserts", "Food",
    }.Select(Category.Normalize).ToHashSet();

    /// The common taxes with their rates and fiscal tax codes.
    public static readonly (string Name, decimal Rate, string ZraTaxCode)[] Taxes =
    [
        (VatName, 16m, "A"),
        ("Zero-rated", 0m, "C3"),
        ("Exempt", 0m, "D"),
    ];

    /// Adds whatever categories are missing, leaving the ones that exist alone.
    /// Matching is by the same normalized name the database treats as unique, so
    /// a category already there under another spelling isn't duplicated. A bar
    /// gets the list for the given `focus`; every other business gets its own list.
    public static async Task<int> AddCategoriesAsync(
        DaltanoDbContext db,
        BusinessType type,
        CancellationToken ct,
        BarFocus focus = BarFocus.Drinks)
    {
        // Only the normalized names are needed to decide what is missing, so the whole category
        // rows are never loaded.
        var existing = await db.Categories
            .Select(c => c.NormalizedName)
            .ToListAsync(ct);

        // Seeded from what the database already holds and added to as the loop runs, so a name
        // that normalizes the same as an earlier entry in the wanted list is skipped as well.
        var names = new HashSet<string>(existing);
        var added = 0;

        // The focus matters only for a bar; for any other type it is ignored. A type with no entry
        // in either table throws KeyNotFoundException here.
        var wanted = type == BusinessType.BarRestaurant
            ? BarCategories[focus]
            : Categories[type];

        foreach (var name in wanted)
        {
            var normalized = Category.Normalize(name);
            // HashSet.Add returns false when the normalized name is already present, so an
            // existing or repeated category is skipped and keeps its own spelling.
            if (!names.Add(normalized)) continue;

            // The new rows are only tracked here; nothing is written until the caller calls
            // SaveChangesAsync.
            db.Categories.Add(new Category
            {
                Id = Guid.CreateVersion7(),
                Name = name,
                NormalizedName = normalized,
            });
            added++;
        }

        // Counts only the categories queued by this call, so a second run on unchanged data
        // returns 0.
        return added;
    }

    /// Sends the active kitchen categories to the kitchen station, skipping those
    /// that already have a station. A drinks-only bar gets none.
    public static async Task<int> AddKitchenStationsAsync(
        DaltanoDbContext db, BarFocus focus, CancellationToken ct)
    {
        // A drinks-only bar has no kitchen, so it never gets a station and no query is run.
        if (focus == BarFocus.Drinks) return 0;

        // The categories that already have a station are collected first, so a category sent
        // elsewhere by hand is left where it is.
        var set = (await db.BarCategoryStations.Select(s => s.CategoryId).ToListAsync(ct)).ToHashSet();
        var added = 0;
        // Inactive categories are left out, so a kitchen category the user switched off gets no
        // station.
        var active = await db.Categories.Where(c => c.IsActive)
            .Select(c => new { c.Id, c.NormalizedName }).ToListAsync(ct);

        // Matches on the normalized name, so a kitchen category entered under another spelling or
        // case still goes to the kitchen.
        foreach (var c in active.Where(c => KitchenCategories.Contains(c.NormalizedName) && !set.Contains(c.Id)))
        {
            db.BarCategoryStations.Add(new BarCategoryStation
            {
                CategoryId = c.Id,
                Station = PrintStation.Kitchen,
            });
            added++;
        }
        return added;
    }

    /// Adds the common taxes that are missing, leaving what's there alone.
    /// Matched on the normalized name, the same rule as categories. Each of
    /// these taxes that has no fiscal tax code yet gets one, whether the tax
    /// is new or was already there.
    public static async Task<int> AddTaxesAsync(
        DaltanoDbContext db, CancellationToken ct)
    {
        // Keyed by normalized name, so a tax added in this run goes in here too and a later entry
        // with the same name reuses its id.
        var existing = await db.TaxCategories
            .ToDictionaryAsync(t => t.NormalizedName, t => t.Id, ct);

        // The tax categories that already have a fiscal code; an existing code is never replaced,
        // even when it differs from the one in Taxes.
        var codes = (await db.FiscalTaxCodes.Select(t => t.TaxCategoryId).ToListAsync(ct))
            .ToHashSet();

        var added = 0;
        foreach (var (name, rate, taxCode) in Taxes)
        {
            var normalized = Category.Normalize(name);
            // An existing tax keeps its own rate; only a missing tax is created with the starter
            // rate.
            if (!existing.TryGetValue(normalized, out var id))
            {
                // The id is made here rather than by the database so the fiscal code below can
                // point at it before anything is saved.
                id = Guid.CreateVersion7();
                existing[normalized] = id;
                db.TaxCategories.Add(new TaxCategory
                {
                    Id = id,
                    Name = name,
                    NormalizedName = normalized,
                    RatePercent = rate,
                });
                added++;
            }

            // This runs for an existing tax as well as a new one, so a tax that has lost its code
            // gets it back without being duplicated.
            if (codes.Add(id))
                db.FiscalTaxCodes.Add(new FiscalTaxCode
                {
                    TaxCategoryId = id,
                    ZraTaxCode = taxCode,
                });
        }

        // The no-tax bucket always has its code (D), so a cleared table
        // re-seeds it.
        if (codes.Add(Guid.Empty))
            db.FiscalTaxCodes.Add(new FiscalTaxCode
            {
                TaxCategoryId = Guid.Empty,
                ZraTaxCode = "D",
            });

        // Counts only the new taxes; a fiscal code added to a tax that was already there does not
        // count.
        return added;
    }

    public static IEndpointRouteBuilder MapStarterDataEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/categories/common", async (
            DaltanoDbContext db,
            CancellationToken ct) =>
        {
            // Returns null until business setup has saved the settings row; the business type
            // comes from that row.
            var settings = await BusinessSettings.GetAsync(db, ct);
            if (settings is null)
                return Results.Conflict(new { error = "Business setup has not been completed." });

            // A bar gets the list for its stored BarFocus.
            var added = await AddCategoriesAsync(db, settings.BusinessType, ct, settings.BarFocus);
            // Nothing above writes; this single save commits every new category at once.
            await db.SaveChangesAsync(ct);

            return Results.Ok(new
            {
                added,
                message = added == 0
                    ? "The common categories are already there."
                    : $"Added {added} categories.",
            });
        })
        .RequireAuthorization("Admin");

        app.MapPost("/tax-categories/common", async (
            DaltanoDbContext db,
            CancellationToken ct) =>
        {
            var added = await AddTaxesAsync(db, ct);
            // Saves the new taxes and their fiscal codes together, so a code is never saved
            // without its tax.
            await db.SaveChangesAsync(ct);

            return Results.Ok(new
            {
                added,
                message = added == 0
                    ? "The common taxes are already there."
                    : $"Added {added} taxes.",
            });
        })
        .RequireAuthorization("Admin");

        return app;
    }
}
