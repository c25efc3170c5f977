using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;

namespace ZalveRex.Api.Shops;

/// <summary>
/// Shops are added and renamed by an admin as the business grows. A shop
/// holds its own code, name, address and phone.
///
/// Deactivating a shop is the way to archive one: it stays in the list and
/// stops counting against the licence.
/// </summary>
public static class ShopEndpoints
{
    public static IEndpointRouteBuilder MapShopEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/shops");

        group.MapGet("/", GetShopsAsync);

        group.MapPost("/", CreateShopAsync).RequireAuthorization("Admin");
        group.MapPut("/{id:guid}", UpdateShopAsync).RequireAuthorization("Admin");

        return app;
    }

    /// <summary>Every shop — outlets must be able to label their documents.</summary>
    private static async Task<IResult> GetShopsAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Active shops sort first, then by name; archived shops are still returned.
        var shops = await db.Shops.AsNoTracking()
            .OrderByDescending(s => s.IsActive)
            .ThenBy(s => s.Name)
            .Select(s => new ShopResponse(s.Id, s.Code, s.Name, s.Address, s.Phone, s.IsActive))
            .ToListAsync(cancellationToken);

        return Results.Ok(shops);
    }

    private static async Task<IResult> CreateShopAsync(
        SaveShopRequest request, DaltanoDbContext db, LicenceService licences, CancellationToken cancellationToken)
    {
        // A licence limited to one shop is refused outright before any count, with its own
        // message.
        if (!await ShopsAllowedAsync(licences, cancellationToken)) return NotAvailable();

        // Check before validating: an over-limit request shouldn't be redirected
        // to fix its fields. Re-checked on activation in UpdateShopAsync.
        if (await ShopLimitReachedAsync(db, licences, exceptId: null, cancellationToken) is { } blocked)
        {
            return blocked;
        }

        var (fields, errors) = Validate(request);
        if (errors.Count > 0) return Results.ValidationProblem(errors);
        if (await IsDuplicateAsync(db, exceptId: null, fields, cancellationToken) is { } duplicate)
        {
            return duplicate;
        }

        var shop = new Shop
        {
            Id = Guid.CreateVersion7(),
            IsActive = true,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        Apply(shop, fields);

        db.Shops.Add(shop);
        await db.SaveChangesAsync(cancellationToken);
        return Results.Created($"/shops/{shop.Id}", ToResponse(shop));
    }

    private static async Task<IResult> UpdateShopAsync(
        Guid id, SaveShopRequest request, DaltanoDbContext db, LicenceService licences,
        CancellationToken cancellationToken)
    {
        // Updates must send IsActive explicitly. A missing flag is a validation error rather than
        // being read as false, which would archive the shop.
        var (fields, errors) = Validate(request, requireActiveFlag: true);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // The shop is tracked, not AsNoTracking, so the changes from Apply below are saved by
        // SaveChangesAsync.
        var shop = await db.Shops.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
        if (shop is null) return Results.NotFound(new { error = "Shop not found." });

        if (await IsDuplicateAsync(db, id, fields, cancellationToken) is { } duplicate)
        {
            return duplicate;
        }

        // Waking an archived shop back up must still fit the licence.
        var activating = !shop.IsActive && request.IsActive!.Value;
        // Only a false-to-true change is checked. Archiving, or editing an already active shop,
        // never touches the limit.
        if (activating && await ShopLimitReachedAsync(db, licences, exceptId: id, cancellationToken) is { } blocked)
        {
            return blocked;
        }

        Apply(shop, fields);
        // Not null here: Validate was called with requireActiveFlag, so a missing flag has already
        // returned a validation problem.
        shop.IsActive = request.IsActive!.Value;

        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToResponse(shop));
    }

    /// <summary>
    /// Cleans and checks a request. Only structure is checked here — that the
    /// shop has a name; duplicates are a database question, asked once the
    /// fields are clean.
    /// </summary>
    private static (ShopFields Fields, Dictionary<string, string[]> Errors) Validate(
        SaveShopRequest request, bool requireActiveFlag = false)
    {
        var errors = new Dictionary<string, string[]>();

        // A missing code or name becomes an empty string, so the length checks below report it as
        // required rather than failing on null.
        var code = (request.Code ?? "").Trim().ToUpperInvariant();
        var name = (request.Name ?? "").Trim();
        // Blank or whitespace-only address and phone are stored as null, not as empty strings.
        var address = Clean(request.Address);
        var phone = Clean(request.Phone);

        if (code.Length == 0)
        {
            errors["code"] = ["A short code is required, e.g. MAT."];
        }
        else if (code.Length > Shop.CodeMaxLength)
        {
            errors["code"] = [$"Code must be at most {Shop.CodeMaxLength} characters."];
        }

        if (name.Length == 0)
        {
            errors["name"] = ["Shop name is required."];
        }
        else if (name.Length > Shop.NameMaxLength)
        {
            errors["name"] = [$"Name must be at most {Shop.NameMaxLength} characters."];
        }
        else if (string.Equals(name, "Main shop", StringComparison.OrdinalIgnoreCase))
        {
            // The main shop is the business itself, so its name is reserved.
            errors["name"] = ["\"Main shop\" is the business itself; choose another name."];
        }

        if (address is { Length: > 300 })
        {
            errors["address"] = ["Address must be at most 300 characters."];
        }

        if (phone is { Length: > Shop.PhoneMaxLength })
        {
            errors["phone"] = [$"Phone must be at most {Shop.PhoneMaxLength} characters."];
        }

        if (requireActiveFlag && request.IsActive is null)
        {
            errors["isActive"] = ["Active flag is required."];
        }

        return (new ShopFields(code, name, address, phone), errors);
    }

    /// <summary>
    /// Both checks are polite 409s rather than the database refusing the save.
    /// </summary>
    private static async Task<IResult?> IsDuplicateAsync(
        DaltanoDbContext db, Guid? exceptId, ShopFields fields, CancellationToken cancellationToken)
    {
        // Codes are stored trimmed and upper-cased by Validate, so an exact match here already
        // ignores case. With a null exceptId, as on create, every existing shop is compared.
        if (await db.Shops.AnyAsync(s => s.Id != exceptId && s.Code == fields.Code, cancellationToken))
        {
            return Results.Conflict(new { error = $"Another shop already uses the code {fields.Code}." });
        }

        // Case-insensitive — "mufulira" is the same shop as "Mufulira" on a
        // sales document.
        if (await db.Shops.AnyAsync(
            s => s.Id != exceptId && s.Name.ToLower() == fields.Name.ToLower(), cancellationToken))
        {
            return Results.Conflict(new { error = $"Another shop is already called \"{fields.Name}\"." });
        }

        return null;
    }

    private static void Apply(Shop shop, ShopFields fields)
    {
        shop.Code = fields.Code;
        shop.Name = fields.Name;
        shop.Address = fields.Address;
        shop.Phone = fields.Phone;
    }

    /// <summary>
    /// 409 when one more active shop would not fit the licence; otherwise
    /// null. Runs only when a change would *add* to the count, so it never
    /// refuses someone who is already over.
    /// </summary>
    private static async Task<IResult?> ShopLimitReachedAsync(
        DaltanoDbContext db, LicenceService licences, Guid? exceptId, CancellationToken cancellationToken)
    {
        // Fetched on every call, so a licence change takes effect at the next create or
        // reactivation.
        var licence = await licences.GetStatusAsync(cancellationToken);
        // The main shop is the business itself, so the count after this change
        // = active shops + the main shop + the new one. `exceptId` keeps
        // reactivating a shop from counting itself twice.
        var activeCount = await db.Shops.CountAsync(s => s.IsActive && s.Id != exceptId, cancellationToken);
        // The 2 is the main shop plus the one being added. With MaxShops = 3 and one active shop,
        // 1 + 2 = 3 fits; with two active, 4 > 3 is refused.
        if (activeCount + 2 <= licence.MaxShops) return null;

        return Results.Conflict(new
        {
            error = licence.MaxShops <= 1
                ? $"The {licence.PlanName} plan is for one shop. Upgrade the licence to add shops."
                : $"The {licence.PlanName} plan allows {licence.MaxShops} shops including the main shop. Upgrade the licence to add more.",
        });
    }

    /// <summary>
    /// May this licence have shops *beyond* the main one? True when the
    /// licence allows more than one shop.
    /// </summary>
    public static async Task<bool> ShopsAllowedAsync(LicenceService licences, CancellationToken cancellationToken)
    {
        var licence = await licences.GetStatusAsync(cancellationToken);
        return licence.MaxShops > 1;
    }

    private static IResult NotAvailable() => Results.Conflict(new
    {
        error = "This licence is for one shop. Contact Daltano to add shops.",
    });

    /// <summary>
    /// Returns null for null, empty or whitespace, and the trimmed text otherwise.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static ShopResponse ToResponse(Shop s) =>
        new(s.Id, s.Code, s.Name, s.Address, s.Phone, s.IsActive);

    private sealed record ShopFields(string Code, string Name, string? Address, string? Phone);
}
