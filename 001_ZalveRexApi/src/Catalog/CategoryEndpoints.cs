/*
 * Maps the /categories endpoints, which list categories by name, create one, and rename or switch
 * one on or off. Create and update both send the request through Validate first, and it cleans the
 * name with Category.Clean. An empty name, or one longer than 100 characters, is answered as a
 * validation problem before any database work is done. Both store the name with its upper-cased
 * NormalizedName. Neither looks for a duplicate beforehand: they let the database's unique index
 * reject it and turn that into a 409 Conflict.
 */
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;
using ZalveRex.Api.Users;

namespace ZalveRex.Api.Catalog;

/// <summary>A product category as the API returns it.</summary>
public sealed record CategoryResponse(Guid Id, string Name, bool IsActive);

/// <summary>Create/update a category. IsActive is read on update only.</summary>
public sealed record SaveCategoryRequest(string? Name, bool? IsActive);

public static class CategoryEndpoints
{
    public static IEndpointRouteBuilder MapCategoryEndpoints(this IEndpointRouteBuilder app)
    {
        // Any signed-in user may read the list; changing it takes the Products permission.
        var group = app.MapGroup("/categories");
        group.MapGet("/", GetAsync);
        group.MapPost("/", CreateAsync).RequireAuthorization(AuthPolicies.Permission(Permissions.Products));
        group.MapPut("/{id:guid}", UpdateAsync).RequireAuthorization(AuthPolicies.Permission(Permissions.Products));
        return app;
    }

    private static async Task<IResult> GetAsync(DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Read with AsNoTracking because the rows are only projected and returned; inactive
        // categories are included, ordered by Name as the database compares it.
        List<CategoryResponse> categories = await db.Categories
            .AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => new CategoryResponse(c.Id, c.Name, c.IsActive))
            .ToListAsync(cancellationToken);
        return TypedResults.Ok(categories);
    }

    private static async Task<IResult> CreateAsync(
        SaveCategoryRequest request, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        (string name, Dictionary<string, string[]> errors) = Validate(request);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // IsActive is not set here, so a new category takes the entity default of true even if the
        // request carries IsActive.
        var category = new Category { Id = Guid.CreateVersion7(), Name = name, NormalizedName = Category.Normalize(name) };
        db.Categories.Add(category);
        // Only a DbUpdateException that DbErrors.IsUniqueViolation accepts becomes a Conflict; any
        // other save failure leaves the endpoint as an exception.
        try
        {
            // The unique index on NormalizedName catches a duplicate, also between two tills.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        {
            return DuplicateName();
        }

        return TypedResults.Created($"/categories/{category.Id}", ToResponse(category));
    }

    private static async Task<IResult> UpdateAsync(
        Guid id, SaveCategoryRequest request, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        (string name, Dictionary<string, string[]> errors) = Validate(request);
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // Loaded tracked, without AsNoTracking, so the property changes below are written by
        // SaveChangesAsync.
        Category? category = await db.Categories.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        // Validation has already run, so a bad name sent with an unknown id gets a 400 rather than
        // a 404.
        if (category is null) return TypedResults.NotFound(new { error = "Category not found." });

        category.Name = name;
        // Recomputed from the cleaned name, so a change of case alone, such as "cola" to "Cola",
        // keeps NormalizedName at COLA and matches only this row in the unique index.
        category.NormalizedName = Category.Normalize(name);
        // Left as it was when the request does not say.
        category.IsActive = request.IsActive ?? category.IsActive;
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (DbErrors.IsUniqueViolation(ex))
        {
            return DuplicateName();
        }

        return TypedResults.Ok(ToResponse(category));
    }

    private static (string Name, Dictionary<string, string[]> Errors) Validate(SaveCategoryRequest request)
    {
        // Equals the 100-character length of the Name and NormalizedName columns.
        const int nameMaxLength = 100;
        var errors = new Dictionary<string, string[]>();
        // Clean turns null into an empty string and squeezes spaces, so "  Soft   drinks " becomes
        // "Soft drinks" (11 characters); a null or all-space name then fails the required check.
        string name = Category.Clean(request.Name);
        if (name.Length == 0)
            errors["name"] = ["Category name is required."];
        else if (name.Length > nameMaxLength)
            errors["name"] = [$"Category name must be at most {nameMaxLength} characters."];
        return (name, errors);
    }

    private static IResult DuplicateName() =>
        TypedResults.Conflict(new { error = "A category with this name already exists." });

    private static CategoryResponse ToResponse(Category c) => new(c.Id, c.Name, c.IsActive);
}
