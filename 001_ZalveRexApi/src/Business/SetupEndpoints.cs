/*
 * Runs the one-time business setup. A GET reports whether settings exist. A POST validates the
 * owner's form, stores one settings record with starter categories, and then applies the chosen
 * tax status. Every field error is gathered into one dictionary before any database read, so a bad
 * request gets all its messages at once. A repeat setup is refused with a conflict, whether the
 * settings are found up front or a unique-key violation shows up on save. Kitchen stations, tax
 * categories and staff access are added in later steps, and a licence refresh is started without
 * being awaited.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Business;

/// <summary>The reply for the setup status endpoint. Business settings are created once during setup.</summary>
public sealed record SetupStatusResponse(
    bool IsConfigured,
    string? BusinessName,
    string? BusinessType,
    string? CurrencyCode,
    string? Phone = null,
    string? Town = null,
    bool QuotationsEnabled = true,
    bool CustomerCreditAllowed = true,
    string TaxStatus = "NotSet",
    string BarFocus = "Drinks");

/// <summary>The first-time setup the business owner fills in. The type can't be changed later.</summary>
/// <param name="RequestedServices">Services the business asks for; unknown names are dropped.</param>
/// <param name="Town">The business town.</param>
public sealed record CompleteSetupRequest(
    string BusinessName,
    string BusinessType,
    string? Phone = null,
    string? Town = null,
    IReadOnlyList<string>? RequestedServices = null,
    string? TaxStatus = null,
    bool? PhoneSalesEnabled = null,
    string? BarFocus = null);

/// <summary>First-time setup. Both endpoints work without signing in; setup records the business
/// name and type (which can't be changed later) and seeds the starter categories and taxes.</summary>
public static class SetupEndpoints
{
    private const string DefaultCurrencyCode = "ZMW";

    public static IEndpointRouteBuilder MapSetupEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/setup", GetStatusAsync).AllowAnonymous();
        app.MapPost("/setup", CompleteSetupAsync).AllowAnonymous();
        return app;
    }

    private static async Task<IResult> GetStatusAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var settings = await BusinessSettings.GetAsync(db, cancellationToken);
        return Results.Ok(ToResponse(settings));
    }

    private static async Task<IResult> CompleteSetupAsync(
        CompleteSetupRequest request, DaltanoDbContext db, LicenceService licences, CancellationToken cancellationToken)
    {
        // A null name becomes empty, so it fails the required check instead of throwing. The
        // trimmed value is the one that is length-checked and stored.
        var name = request.BusinessName?.Trim() ?? "";
        var errors = new Dictionary<string, string[]>();
        if (name.Length == 0) errors["businessName"] = ["Business name is required."];
        else if (name.Length > BusinessSettings.BusinessNameMaxLength)
            errors["businessName"] = [$"Business name must be at most {BusinessSettings.BusinessNameMaxLength} characters."];

        // Names are matched case-insensitively after trimming, so " barrestaurant " parses to
        // BarRestaurant. Numeric text never matches, because only member names are compared.
        var businessType = ParseBusinessType(request.BusinessType);
        if (businessType is null)
            errors["businessType"] = [$"Business type must be one of: {string.Join(", ", Enum.GetNames<BusinessType>())}."];

        var (phone, town) = BusinessSettings.ValidateContact(request.Phone, request.Town, errors);
        // A missing tax status defaults to NotSet. Text that fails to parse yields null, which
        // becomes a validation error.
        var taxStatus = request.TaxStatus is null ? TaxStatus.NotSet : TaxRules.Parse(request.TaxStatus);
        if (taxStatus is null)
            errors["taxStatus"] = [$"Choose how the business is registered with ZRA: {nameof(TaxStatus.NotRegistered)}, {nameof(TaxStatus.TurnoverTax)} or {nameof(TaxStatus.Vat)}."];

        // This follows the tax-status pattern: an omitted focus means Drinks, and unknown text is
        // an error. The focus is validated even for business types that later ignore it.
        var focus = request.BarFocus is null ? BarFocus.Drinks : BarFocusRules.Parse(request.BarFocus);
        if (focus is null)
            errors["barFocus"] = [$"Choose what the business mostly sells: {nameof(BarFocus.Drinks)}, {nameof(BarFocus.Food)} or {nameof(BarFocus.Both)}."];

        // Returning here, before the database is touched, is what lets the code below apply the !
        // operator to businessType, taxStatus and focus.
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // This read turns a repeat setup into a conflict in the common case. The catch around the
        // save covers two requests that both pass this check at the same time.
        var existing = await BusinessSettings.GetAsync(db, cancellationToken);
        if (existing is not null) return AlreadyConfigured();

        // Quotations are hidden only for bar-restaurants, and only they keep the requested bar
        // focus. Every other type is stored as Drinks, whatever was sent.
        var settings = new BusinessSettings
        {
            BusinessName = name,
            BusinessType = businessType!.Value,
            Phone = phone,
            Town = town,
            RequestedServices = CleanServices(request.RequestedServices),
            HideQuotations = businessType!.Value == BusinessType.BarRestaurant,
            CurrencyCode = DefaultCurrencyCode,
            TaxStatus = taxStatus!.Value,
            PhoneSalesEnabled = request.PhoneSalesEnabled ?? false,
            BarFocus = businessType!.Value == BusinessType.BarRestaurant ? focus!.Value : BarFocus.Drinks,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        db.BusinessSettings.Add(settings);
        // The categories join the same change set as the settings, so the save below commits both
        // or neither.
        await StarterData.AddCategoriesAsync(db, settings.BusinessType, cancellationToken, settings.BarFocus);
        try
        {
            // A unique violation here means a concurrent setup was committed first. Only that
            // Postgres error is caught, so other update failures still propagate.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            return AlreadyConfigured();
        }

        // A bar-restaurant also gets its kitchen stations.
        if (settings.BusinessType == BusinessType.BarRestaurant && await StarterData.AddKitchenStationsAsync(db, settings.BarFocus, cancellationToken) > 0)
            await db.SaveChangesAsync(cancellationToken);

        // This runs after the settings are committed. For Vat it seeds the tax categories and
        // saves on its own. The note it returns is not used here.
        await TaxRules.ApplyAsync(db, settings.TaxStatus, cancellationToken);
        await StaffAccess.EnsureAsync(db, cancellationToken);
        // This is not awaited, so the response does not wait for the licence refresh.
        licences.RefreshInBackground();
        // The reply is built from the in-memory settings just saved; they are not read back from
        // the database.
        return Results.Ok(ToResponse(settings));
    }

    private static string? CleanServices(IReadOnlyList<string>? services)
    {
        // Each requested name is mapped to its spelling in ServiceNames, and unknown or null
        // entries become null and are dropped. Duplicates are then removed. For example, if a
        // listed name is "Delivery", the input ["delivery", " DELIVERY ", "x"] yields "Delivery".
        var names = (services ?? [])
            .Select(s => BusinessSettings.ServiceNames.FirstOrDefault(n => string.Equals(n, s?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Where(n => n is not null)
            .Distinct()
            .ToList();
        // An empty result is stored as null, not as an empty string. Otherwise the names are
        // joined with commas and no spaces.
        return names.Count == 0 ? null : string.Join(",", names);
    }

    private static BusinessType? ParseBusinessType(string? value)
    {
        foreach (var type in Enum.GetValues<BusinessType>())
            if (string.Equals(type.ToString(), value?.Trim(), StringComparison.OrdinalIgnoreCase)) return type;
        return null;
    }

    private static IResult AlreadyConfigured() => Results.Conflict(
        new { error = "Setup has already been completed. The business type cannot be changed." });

    /// <summary>
    /// With no settings, only IsConfigured=false and TaxStatus "NotSet" are passed in. The other
    /// fields take the record defaults, so QuotationsEnabled and CustomerCreditAllowed read true
    /// and BarFocus reads "Drinks".
    /// </summary>
    private static SetupStatusResponse ToResponse(BusinessSettings? settings) => settings is null
        ? new SetupStatusResponse(false, null, null, null, TaxStatus: "NotSet")
        : new SetupStatusResponse(true, settings.BusinessName, settings.BusinessType.ToString(), settings.CurrencyCode,
            settings.Phone, settings.Town, settings.QuotationsEnabled, settings.CustomerCreditAllowed,
            settings.TaxStatus.ToString(), settings.BarFocus.ToString());
}

/// <summary>Tax registration rules: reading the tax status and applying it to the tax categories.</summary>
public static class TaxRules
{
    /// <summary>The tax category name older builds used for turnover tax.</summary>
    private const string OldTurnoverTaxName = "turnover tax";

    /// <summary>The turnover tax rate, as a percentage.</summary>
    public const decimal TurnoverTaxPercent = 5m;

    /// <summary>
    /// Enum.TryParse also accepts numeric text. The IsDefined check rejects numbers that match no
    /// member, so only named statuses come back.
    /// </summary>
    public static TaxStatus? Parse(string? value) =>
        Enum.TryParse(value?.Trim(), ignoreCase: true, out TaxStatus status) && Enum.IsDefined(status) ? status : null;

    /// <summary>
    /// This is true for NotSet as well as Vat, so product tax stays in force until the business
    /// picks a registration that turns it off.
    /// </summary>
    public static bool ChargesProductTax(TaxStatus status) => status is TaxStatus.NotSet or TaxStatus.Vat;

    /// <summary>
    /// Applies the tax status to the catalog. Not registered and turnover tax switch off the old
    /// "turnover tax" category. VAT adds the VAT categories, moves products on the old turnover tax
    /// category to VAT and switches the old category off (it is never deleted). Returns a
    /// plain-language note for the screen, or an empty string.
    /// </summary>
    public static async Task<string> ApplyAsync(DaltanoDbContext db, TaxStatus status, CancellationToken ct)
    {
        // Both names go through Category.Normalize, the same function whose output is compared
        // with the stored NormalizedName, so the lookups compare like with like.
        var oldName = Category.Normalize(OldTurnoverTaxName);
        var vatName = Category.Normalize("VAT");
        var oldTurnoverTax = await db.TaxCategories.FirstOrDefaultAsync(t => t.NormalizedName == oldName, ct);
        switch (status)
        {
            case TaxStatus.NotRegistered:
            case TaxStatus.TurnoverTax:
                // The write happens only when the category exists and is still active, so calling
                // this again causes no extra save.
                if (oldTurnoverTax is not null && oldTurnoverTax.IsActive)
                {
                    oldTurnoverTax.IsActive = false;
                    await db.SaveChangesAsync(ct);
                }
                // The 0.## format drops trailing zeros, so 5m prints as "5".
                return status == TaxStatus.TurnoverTax
                    ? $"Turnover tax: no tax is charged on items or shown on receipts. The Turnover tax report shows the {TurnoverTaxPercent:0.##}% to pay ZRA."
                    : "Not registered for tax: no tax is charged or shown on receipts.";

            case TaxStatus.Vat:
                // The VAT categories are saved before the id lookup below. That lookup queries the
                // database, so it would not see rows that are still unsaved.
                await StarterData.AddTaxesAsync(db, ct);
                await db.SaveChangesAsync(ct);

                var moved = 0;
                if (oldTurnoverTax is not null)
                {
                    // FirstAsync throws if no VAT category exists, so this step depends on
                    // AddTaxesAsync having left one in place.
                    var vatId = await db.TaxCategories.Where(t => t.NormalizedName == vatName).Select(t => t.Id).FirstAsync(ct);
                    // ExecuteUpdateAsync runs a single SQL update directly against the database,
                    // bypassing tracked entities. Its row count feeds the note returned below.
                    moved = await db.Products.Where(p => p.TaxCategoryId == oldTurnoverTax.Id)
                        .ExecuteUpdateAsync(u => u.SetProperty(p => p.TaxCategoryId, vatId), ct);
                    oldTurnoverTax.IsActive = false;
                    await db.SaveChangesAsync(ct);
                }
                return "VAT registered: each product is charged its VAT (16%, zero-rated or exempt; set it on the product)."
                    + (moved > 0 ? $" {moved} products on \"Turnover tax\" were moved to VAT 16%." : "");

            // NotSet, and any value not handled above, changes nothing and returns no note.
            default:
                return "";
        }
    }
}
