/*
 * Maps HTTP endpoints to list, create and update tax categories in DaltanoDbContext. Create and
 * update require the Admin policy, while listing sets none of its own. Both writes run the same
 * Validate first and return a validation problem if it finds errors. They then set the name, a
 * normalized copy made by Category.Normalize, and the rate, and save. A unique-constraint
 * violation on save becomes a 409 Conflict rather than an exception.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Taxes;

/// <summary>A tax rate/category as the API returns it.</summary>
public sealed record TaxCategoryResponse(Guid Id, string Name, decimal RatePercent, bool IsActive);

/// <summary>Create/update a tax category. IsActive is required on update only.</summary>
public sealed record SaveTaxCategoryRequest(string? Name, decimal? RatePercent, bool? IsActive);

public static class TaxCategoryEndpoints
{
    public static IEndpointRouteBuilder MapTaxCategoryEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/tax-categories");
        group.MapGet("/", GetAsync);
        group.MapPost("/", CreateAsync).RequireAuthorization("Admin");
        // The guid constraint means ids that are not GUIDs do not match this route.
        group.MapPut("/{id:guid}", UpdateAsync).RequireAuthorization("Admin");
        return app;
    }

    private static async Task<IResult> GetAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // A read-only projection, so tracking is off, sorted by name.
        List<TaxCategoryResponse> taxes = await db.TaxCategories
            .AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new TaxCategoryResponse(t.Id, t.Name, t.RatePercent, t.IsActive))
            .ToListAsync(cancellationToken);
        return TypedResults.Ok(taxes);
    }

    private static async Task<IResult> CreateAsync(
        SaveTaxCategoryRequest request, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        (string name, Dictionary<string, string[]> errors) = Validate(request, requireActiveFlag: false);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // Version 7 GUIDs are time-ordered.
        var tax = new TaxCategory { Id = Guid.CreateVersion7(), Name = name, NormalizedName = Category.Normalize(name) };
        // Validate has already rejected a null rate, so the value is present here.
        tax.RatePercent = request.RatePercent!.Value;
        // Create ignores any IsActive in the request; new categories always start active.
        tax.IsActive = true;
        db.TaxCategories.Add(tax);

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        {
            return DuplicateName();
        }

        return TypedResults.Created($"/tax-categories/{tax.Id}", ToResponse(tax));
    }

    private static async Task<IResult> UpdateAsync(
        Guid id, SaveTaxCategoryRequest request, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        (string name, Dictionary<string, string[]> errors) = Validate(request, requireActiveFlag: true);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // Loaded with tracking so that the assignments below are saved by SaveChangesAsync.
        TaxCategory? tax = await db.TaxCategories.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
        if (tax is null) return TypedResults.NotFound(new { error = "Tax category not found." });

        tax.Name = name;
        tax.NormalizedName = Category.Normalize(name);
        tax.RatePercent = request.RatePercent!.Value;
        tax.IsActive = request.IsActive!.Value;

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        {
            return DuplicateName();
        }

        return TypedResults.Ok(ToResponse(tax));
    }

    private static (string Name, Dictionary<string, string[]> Errors) Validate(
        SaveTaxCategoryRequest request, bool requireActiveFlag)
    {
        const int maxRatePercent = 100;
        var errors = new Dictionary<string, string[]>();

        // Length is checked on the cleaned name, which is also the name that gets stored.
        string name = Category.Clean(request.Name);
        if (name.Length == 0)
            errors["name"] = ["Tax name is required."];
        else if (name.Length > TaxCategory.NameMaxLength)
            errors["name"] = [$"Tax name must be at most {TaxCategory.NameMaxLength} characters."];

        // Both bounds are inclusive: 0 and 100 pass, and 100.01 fails.
        if (request.RatePercent is null || request.RatePercent < 0m || request.RatePercent > maxRatePercent)
            errors["ratePercent"] = [$"Rate must be between 0 and {maxRatePercent} percent."];
        else if (decimal.Round(request.RatePercent.Value, 2) != request.RatePercent.Value)
            errors["ratePercent"] = ["Rate can have at most 2 decimal places."];

        // Only update demands the flag, because create sets it itself.
        if (requireActiveFlag && request.IsActive is null)
            errors["isActive"] = ["Active status is required."];

        // The name is returned even when there are errors, so callers must check the error count
        // before using it.
        return (name, errors);
    }

    private static IResult DuplicateName() =>
        TypedResults.Conflict(new { error = "A tax category with this name already exists." });

    private static TaxCategoryResponse ToResponse(TaxCategory t) =>
        new(t.Id, t.Name, t.RatePercent, t.IsActive);
}
