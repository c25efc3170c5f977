using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using ZalveRex.Api.Licensing;

namespace ZalveRex.Api.Business;

/// <summary>The settings the owner can change after setup ("Review later").</summary>
public static class SettingsEndpoints
{
    /// <summary>
    /// 512 KB, counted in decoded bytes rather than base64 characters.
    /// </summary>
    public const int MaxLogoBytes = 512 * 1024;

    public static IEndpointRouteBuilder MapSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/settings");

        group.MapGet("/business", GetBusinessAsync).RequireAuthorization();
        group.MapPut("/business", SaveBusinessAsync).RequireAuthorization("Admin");

        group.MapGet("/selling", GetSellingAsync).RequireAuthorization();
        group.MapPut("/selling", SaveSellingAsync).RequireAuthorization("Admin");

        // The logo is shown before anyone logs in, so it is served openly. It only exists once the business
        // is set up, which is itself public information on the sign-in screen.
        group.MapGet("/logo", GetLogoAsync).AllowAnonymous();
        group.MapPut("/logo", UploadLogoAsync).RequireAuthorization("Admin");
        group.MapDelete("/logo", DeleteLogoAsync).RequireAuthorization("Admin");

        return app;
    }

    private static async Task<IResult> GetBusinessAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var s = await BusinessSettings.GetAsync(db, cancellationToken);
        return s is null
            ? Results.Conflict(new { message = "Business setup has not been completed." })
            : Results.Ok(new BusinessContactResponse(s.BusinessName, s.BusinessType.ToString(), s.Phone, s.Town));
    }

    private static async Task<IResult> SaveBusinessAsync(
        SaveBusinessContactRequest request, DaltanoDbContext db, LicenceService licences, CancellationToken cancellationToken)
    {
        var errors = new Dictionary<string, string[]>();
        var (phone, town) = BusinessSettings.ValidateContact(request.Phone, request.Town, errors);

        // A null name leaves the stored name alone, but an empty or blank one is an error. This
        // lets a client update the phone and town without sending the name.
        var name = request.BusinessName?.Trim();
        if (name is not null)
        {
            if (name.Length == 0) errors["businessName"] = ["Enter the business name."];
            else if (name.Length > BusinessSettings.BusinessNameMaxLength)
                errors["businessName"] = [$"The business name can be at most {BusinessSettings.BusinessNameMaxLength} characters."];
        }

        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // The settings live in a single row with Id 1. A missing row means setup has not run yet,
        // so the client gets a 409 rather than a 404.
        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings is null) return Results.Conflict(new { message = "Business setup has not been completed." });

        settings.Phone = phone;
        settings.Town = town;
        // An empty name has already been rejected above. The pattern only keeps a null name from
        // overwriting the stored one.
        if (name is { Length: > 0 }) settings.BusinessName = name;
        await db.SaveChangesAsync(cancellationToken);

        // The name and phone are sent to the licence server on every check-in, so refresh it now rather than
        // leaving the backend out of date until the next scheduled recheck.
        licences.RefreshInBackground();

        return Results.Ok(new BusinessContactResponse(settings.BusinessName, settings.BusinessType.ToString(), settings.Phone, settings.Town));
    }

    private static async Task<IResult> GetSellingAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var s = await BusinessSettings.GetAsync(db, cancellationToken);
        return s is null
            ? Results.Conflict(new { message = "Business setup has not been completed." })
            : Results.Ok(ToSelling(s));
    }

    private static SellingSettingsResponse ToSelling(BusinessSettings s) => new(
        s.StopSalesWhenOutOfStock,
        s.QuotationsEnabled,
        s.CustomerCreditAllowed,
        s.CashiersMayReturn,
        s.ReturnDays ?? 30,
        s.TaxStatus.ToString(),
        null,
        s.BarFocus.ToString());

    private static async Task<IResult> SaveSellingAsync(SaveSellingSettingsRequest request, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings is null) return Results.Conflict(new { message = "Business setup has not been completed." });

        // Every field is optional. Null leaves the stored value as it is, so the screen can send
        // only what changed.
        if (request.StopSalesWhenOutOfStock is { } stop) settings.StopSalesWhenOutOfStock = stop;

        // Quotations (HideQuotations) and customer credit (NoCustomerCredit) are stored as "hide/no", and this screen
        // shows them as the happy option. Translate once here so the database, and the checks written against it, keep
        // meaning exactly what they always did.
        if (request.QuotationsEnabled is { } quotations) settings.HideQuotations = !quotations;
        if (request.CustomerCreditAllowed is { } credit) settings.NoCustomerCredit = !credit;
        if (request.CashiersMayReturn is { } returns) settings.CashiersMayReturn = returns;
        if (request.ReturnDays is { } days)
        {
            // 0 means no time limit. Keeping that as its own value, rather than a huge number, is what lets the screen say
            // "no limit" plainly.
            if (days is < 0 or > 3650)
                return Results.ValidationProblem(
                    new Dictionary<string, string[]> { ["returnDays"] = ["Days for returns: 0 (no limit) up to 3650."] });
            settings.ReturnDays = days;
        }

        // Only catering shops can say whether they sell drinks, food, or both. Anywhere else the question is
        // meaningless, so it is refused rather than ignored.
        var barFocusChanged = false;
        if (request.BarFocus is not null)
        {
            var parsed = BarFocusRules.Parse(request.BarFocus);
            // A well-formed focus is still refused when the shop is not a bar or restaurant, so
            // the same error covers both cases.
            if (parsed is null || settings.BusinessType != BusinessType.BarRestaurant)
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["barFocus"] = ["Bars and restaurants only: Drinks, Food or Both."],
                });
            // The flag is worked out before the assignment. Sending the focus the shop already has
            // adds no categories and moves nothing to the kitchen.
            barFocusChanged = parsed.Value != settings.BarFocus;
            settings.BarFocus = parsed.Value;
        }

        // Changing the focus after setup has to add the categories that are now missing and send the food
        // categories to the kitchen.
        string? barMessage = null;
        if (barFocusChanged)
        {
            // Adding categories is saved before rerouting, so AddKitchenStationsAsync can find the
            // new food categories when it queries the database.
            var added = await StarterData.AddCategoriesAsync(db, BusinessType.BarRestaurant, cancellationToken, settings.BarFocus);
            await db.SaveChangesAsync(cancellationToken);
            var rerouted = await StarterData.AddKitchenStationsAsync(db, settings.BarFocus, cancellationToken);
            barMessage = string.Join(" ", new[]
            {
                added > 0 ? $"Added {added} categories." : null,
                rerouted > 0 ? $"{rerouted} food categories now print in the kitchen." : null,
            }.Where(m => m is not null));
        }

        if (request.TaxStatus is not null)
        {
            var parsed = TaxRules.Parse(request.TaxStatus);
            // The default TaxStatus value is refused along with unparseable text, so a client can
            // never set the status back to that unset value.
            if (parsed is null || parsed.Value == default(TaxStatus))
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["taxStatus"] = ["Choose NotRegistered, TurnoverTax or Vat."],
                });

            // The switch is applied only on an actual change. Re-sending the current status leaves
            // prices and notes untouched and adds no message.
            if (parsed.Value != settings.TaxStatus)
            {
                settings.TaxStatus = parsed.Value;

                // Save the new status first so ApplyAsync sees it.
                await db.SaveChangesAsync(cancellationToken);
                var switchNote = await TaxRules.ApplyAsync(db, parsed.Value, cancellationToken);
                // The bar note and the tax note are joined with a space and empty parts are
                // dropped. If neither step ran, Message stays null.
                barMessage = string.Join(" ", new[] { barMessage, switchNote }.Where(m => !string.IsNullOrEmpty(m)));
            }
        }

        // Covers the plain fields and ReturnDays, which the earlier saves may not have written. If
        // a later validation fails, the changes made before it are already saved by those earlier
        // calls.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToSelling(settings) with { Message = barMessage });
    }

    /// <summary>Returns the uploaded logo, or 404 when there is none. The app falls back to its own mark itself.</summary>
    private static async Task<IResult> GetLogoAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // NoTracking: this runs unauthenticated on every launch, and the settings row should not be tracked or written.
        var row = await db.BusinessSettings.AsNoTracking().Where(s => s.Id == 1)
            .Select(s => new { s.Logo, s.LogoContentType })
            .FirstOrDefaultAsync(cancellationToken);

        // An empty stored array is treated as no logo. An unknown content type falls back to a
        // generic binary type.
        return row?.Logo is { Length: > 0 } bytes
            ? Results.File(bytes, row.LogoContentType ?? "application/octet-stream")
            : Results.NotFound(new { message = "No logo has been uploaded." });
    }

    private static async Task<IResult> UploadLogoAsync(UploadLogoRequest request, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        byte[] bytes;
        // Null data is treated as an empty string, which decodes to zero bytes and gets the
        // "Choose an image file." message.
        try { bytes = Convert.FromBase64String(request.Base64Data ?? ""); }
        catch (FormatException) { return Invalid("The image data is not valid."); }

        if (bytes.Length == 0) return Invalid("Choose an image file.");
        // The check is on the decoded size. A 512 KB image arrives as roughly 683 KB of base64
        // text.
        if (bytes.Length > MaxLogoBytes) return Invalid($"The logo must be smaller than {MaxLogoBytes / 1024} KB.");

        var contentType = DetectImageType(bytes);
        if (contentType is null) return Invalid("The logo must be a PNG or JPEG image.");

        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        if (settings is null) return Results.Conflict(new { message = "Business setup has not been completed." });

        settings.Logo = bytes;
        settings.LogoContentType = contentType;
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    private static async Task<IResult> DeleteLogoAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var settings = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);
        // Deleting is idempotent. It returns 204 even before setup or when no logo exists.
        if (settings is not null)
        {
            settings.Logo = null;
            settings.LogoContentType = null;
            await db.SaveChangesAsync(cancellationToken);
        }
        return Results.NoContent();
    }

    /// <summary>
    /// Identify the image from its first bytes rather than trusting whatever the client claimed. The server never
    /// renders this file, but a bogus "image" would still be served back to every till on launch.
    /// </summary>
    private static string? DetectImageType(byte[] bytes)
    {
        // The PNG signature is 8 bytes long, but only the first four are compared, and the file
        // must be longer than 8 bytes.
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return "image/png";
        // JPEG files start FF D8 FF. More than three bytes are required.
        if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "image/jpeg";
        return null;
    }

    /// <summary>A 400 with the error under "logo", like every other validation failure.</summary>
    private static IResult Invalid(string message) =>
        Results.ValidationProblem(new Dictionary<string, string[]> { ["logo"] = [message] });
}
