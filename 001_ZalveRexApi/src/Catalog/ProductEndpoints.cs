/*
 * Serves the product catalogue over HTTP: a list with an optional category filter and word search,
 * a lookup by product number, and create and update. Both reads go through Project, which builds
 * the response in the database query, including on-hand stock summed from stock movements for the
 * caller's shop. Create and update first require saved business settings, gather every validation
 * message into one dictionary, check the chosen category and tax category, and let the auto-part
 * and pharmacy rules act according to the business type. Update loads the tracked product and sets
 * the client's Version as its original value before saving, so a stale edit surfaces as
 * DbUpdateConcurrencyException and becomes a 409. Unique-index violations also map to 409
 * responses.
 */
using System.Linq.Expressions;
using ZalveRex.Api.AutoParts;
using ZalveRex.Api.Data;
using ZalveRex.Api.Inventory;
using ZalveRex.Api.Business;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Shops;
using ZalveRex.Api.Taxes;
using ZalveRex.Api.Users;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Catalog;

public static class ProductEndpoints
{
    /// <summary>
    /// Of the four routes, only POST and PUT attach the "Products" permission policy here. The
    /// method returns the builder so callers can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapProductEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/products");

        group.MapGet("/", GetProductsAsync);
        group.MapPost("/", CreateProductAsync).RequireAuthorization(AuthPolicies.Permission("Products"));
        // The guid constraint means a malformed id never reaches the handler; the route simply
        // does not match.
        group.MapPut("/{id:guid}", UpdateProductAsync).RequireAuthorization(AuthPolicies.Permission("Products"));
        group.MapGet("/by-number/{number:long}", GetByNumberAsync);

        return app;
    }

    /// <summary>
    /// Builds one IQueryable step by step, so filtering, search and projection all run as a single
    /// database query.
    /// </summary>
    private static async Task<IResult> GetProductsAsync(
        string? search,
        Guid? categoryId,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        IQueryable<Product> query = db.Products.AsNoTracking();

        // Compares against the nullable CategoryId, so products with no category never match a
        // given filter.
        if (categoryId.HasValue)
        {
            query = query.Where(p => p.CategoryId == categoryId);
        }

        // Every word must match: name, SKU, category, barcode, or the auto-parts card.
        var words = (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6);
        // Each word adds its own Where, so the conditions are ANDed. For "brake bosch", a product
        // must match "brake" somewhere and also "bosch" somewhere. Only the first six words count,
        // and an empty or blank search leaves the query unfiltered.
        foreach (var word in words)
        {
            // The term is escaped and then wrapped in %, so "10%" becomes "%10\%%". The @"\"
            // passed to each ILike call must match the escape character that EscapeLikePattern
            // uses.
            var pattern = $"%{EscapeLikePattern(word)}%";
            // The null checks on optional navigations and columns keep each OR branch
            // well-defined. Any one of the fields, or any fitment's make, model or note, is enough
            // to match the word.
            query = query.Where(p =>
                EF.Functions.ILike(p.Name, pattern, @"\")
                || EF.Functions.ILike(p.Sku, pattern, @"\")
                || (p.Category != null && EF.Functions.ILike(p.Category.Name, pattern, @"\"))
                || (p.Barcode != null && EF.Functions.ILike(p.Barcode, pattern, @"\"))
                || (p.AutoPart != null && (
                    (p.AutoPart.PartNumber != null && EF.Functions.ILike(p.AutoPart.PartNumber, pattern, @"\"))
                    || (p.AutoPart.OemNumber != null && EF.Functions.ILike(p.AutoPart.OemNumber, pattern, @"\"))
                    || (p.AutoPart.Brand != null && EF.Functions.ILike(p.AutoPart.Brand, pattern, @"\"))
                    || p.AutoPart.Fitments.Any(f => EF.Functions.ILike(f.Make.Name, pattern, @"\")
                        || (f.Model != null && EF.Functions.ILike(f.Model.Name, pattern, @"\"))
                        || (f.Note != null && EF.Functions.ILike(f.Note, pattern, @"\")))))
                || (p.Pharmacy != null && p.Pharmacy.GenericName != null
                    && EF.Functions.ILike(p.Pharmacy.GenericName, pattern, @"\"))
            );
        }

        // Results are ordered by name, with no paging. ShopContext.From supplies the shop whose
        // stock movements are summed into the on-hand figure.
        var products = await Project(query.OrderBy(p => p.Name), db, ShopContext.From(http)).ToListAsync(cancellationToken);
        return TypedResults.Ok(products);
    }

    /// <summary>
    /// Uses the same Project as the list, so the single-product response carries the same stock,
    /// tax, fitment and image fields.
    /// </summary>
    private static async Task<IResult> GetByNumberAsync(
        long number,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        var product = await Project(
                db.Products.AsNoTracking().Where(p => p.ProductNumber == number),
                db,
                ShopContext.From(http))
            .FirstOrDefaultAsync(cancellationToken);

        // Returns 404 with the requested number in the message when no row matches.
        return product is null
            ? TypedResults.NotFound(new ApiProblem<string>($"No product with number {number}."))
            : TypedResults.Ok(product);
    }

    /// <summary>
    /// Runs entirely inside the query. On-hand stock is a correlated sum of movement quantities for
    /// this product and shop; the cast to decimal? lets an empty set give null, which becomes 0. A
    /// missing tax category gives rate 0. The image version comes from any one image row, or null
    /// if there is none.
    /// </summary>
    internal static IQueryable<ProductResponse> Project(IQueryable<Product> query, DaltanoDbContext db, Guid? shopId) =>
        query.Select(p => new ProductResponse(
            p.Id,
            p.ProductNumber,
            p.Sku,
            p.Name,
            p.Barcode,
            p.UnitPrice,
            p.MaxDiscountPercent,
            p.ReorderLevel,
            db.StockMovements
                .Where(m => m.ProductId == p.Id && m.ShopId == shopId)
                .Sum(m => (decimal?)m.Quantity) ?? 0,
            p.IsActive,
            p.IsService,
            p.CategoryId,
            p.Category == null ? null : p.Category.Name,
            p.TaxCategoryId,
            p.TaxCategory == null ? null : p.TaxCategory.Name,
            p.TaxCategory == null ? 0 : p.TaxCategory.RatePercent,
            p.Version,
            p.AutoPart == null ? null : new AutoPartDto(
                p.AutoPart.PartNumber,
                p.AutoPart.OemNumber,
                p.AutoPart.Brand,
                p.AutoPart.Fitments
                    .OrderBy(f => f.Make.Name)
                    .ThenBy(f => f.Model == null ? "" : f.Model.Name)
                    .Select(f => new FitmentDto(f.Make.Name, f.Model == null ? null : f.Model.Name, f.Note))
                    .ToList()),
            db.ProductImages
                .Where(i => i.ProductId == p.Id)
                .Select(i => (long?)i.Version)
                .FirstOrDefault(),
            p.Pharmacy == null ? null : new PharmacyDto(
                p.Pharmacy.GenericName,
                p.Pharmacy.Strength,
                p.Pharmacy.Form,
                p.Pharmacy.PrescriptionOnly)));

    /// <summary>
    /// Validates the request, builds the product with any auto-part and pharmacy details, and saves
    /// it in one SaveChanges.
    /// </summary>
    private static async Task<IResult> CreateProductAsync(
        CreateProductRequest request,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        // Refuse to create products before business setup is finished — otherwise
        // a client could POST directly and bypass the setup wizard.
        var settings = await BusinessSettings.GetAsync(db, cancellationToken);
        if (settings is null)
        {
            return SetupRequired();
        }

        // Trims the inputs, and a null SKU or name becomes "" so the length checks report it as
        // missing.
        string sku = request.Sku?.Trim() ?? "";
        string name = request.Name?.Trim() ?? "";
        string? barcode = NormaliseBarcode(request.Barcode);

        var errors = new Dictionary<string, string[]>();
        // The SKU is checked only here, because update never changes it.
        if (sku.Length == 0)
        {
            errors["sku"] = ["SKU is required."];
        }
        else if (sku.Length > 64)
        {
            errors["sku"] = ["SKU must be at most 64 characters."];
        }

        ValidateCommonFields(name, barcode, request.UnitPrice, request.MaxDiscountPercent, request.ReorderLevel, errors);

        // Passing null as the current id means an inactive category or tax category is always
        // refused on create.
        var category = await FindChoosableCategoryAsync(request.CategoryId, null, db, errors, cancellationToken);
        var taxCategory = await FindChoosableTaxCategoryAsync(
            request.TaxCategoryId, null, db, errors, cancellationToken);
        // Both rule helpers write into the same errors dictionary, so every problem is returned
        // together in one response.
        var autoPart = AutoPartRules.Validate(request.AutoPart, settings.BusinessType, errors);
        var pharmacy = PharmacyRules.Validate(request.Pharmacy, settings.BusinessType, errors);
        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        var now = DateTimeOffset.UtcNow;
        // The UnitPrice! dereference relies on ValidateCommonFields having rejected a null price.
        // A discount of 0 or null is stored as null. IsService defaults to false when omitted.
        var product = new Product
        {
            Id = Guid.CreateVersion7(),
            Sku = sku,
            Name = name,
            Barcode = barcode,
            UnitPrice = request.UnitPrice!.Value,
            MaxDiscountPercent = request.MaxDiscountPercent > 0 ? request.MaxDiscountPercent : null,
            ReorderLevel = request.ReorderLevel,
            IsActive = true,
            IsService = request.IsService ?? false,
            Category = category,
            TaxCategory = taxCategory,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // The product is added to the context before the auto-part and pharmacy details attach to
        // it, so all of them are inserted by the same save.
        db.Products.Add(product);
        if (pharmacy is not null)
        {
            PharmacyRules.Apply(product, pharmacy);
        }

        if (autoPart is not null)
        {
            product.AutoPart = new AutoPartDetails
            {
                ProductId = product.Id,
                PartNumber = autoPart.PartNumber,
                OemNumber = autoPart.OemNumber,
                Brand = autoPart.Brand,
            };
            // Fitments are built by the helper, which receives the context; a vehicle-index clash
            // it may cause is reported by DuplicateConflict.
            await AutoPartRules.ReplaceFitmentsAsync(product.AutoPart, autoPart.Fitments, db, cancellationToken);
        }

        try
        {
            // A unique violation on SKU, barcode or a vehicle index becomes a 409 instead of an
            // unhandled error.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            return DuplicateConflict(ex);
        }

        // A new product has no stock movements or image yet, so on-hand is passed as 0 and the
        // image version is left null.
        return TypedResults.Created($"/products/{product.Id}", ToResponse(product, 0));
    }

    /// <summary>
    /// Validates the request, loads the tracked product, overwrites the editable fields, and
    /// returns the saved state with stock recomputed.
    /// </summary>
    private static async Task<IResult> UpdateProductAsync(
        Guid id,
        UpdateProductRequest request,
        HttpContext http,
        DaltanoDbContext db,
        CancellationToken cancellationToken)
    {
        var settings = await BusinessSettings.GetAsync(db, cancellationToken);
        if (settings is null)
        {
            return SetupRequired();
        }

        string name = request.Name?.Trim() ?? "";
        string? barcode = NormaliseBarcode(request.Barcode);

        var errors = new Dictionary<string, string[]>();
        ValidateCommonFields(name, barcode, request.UnitPrice, request.MaxDiscountPercent, request.ReorderLevel, errors);
        // Unlike create, update requires isActive, version and isService to be sent explicitly. A
        // missing value is reported rather than defaulted.
        if (request.IsActive is null)
        {
            errors["isActive"] = ["Active status is required."];
        }
        if (request.Version is null)
        {
            errors["version"] = ["Version is required."];
        }
        if (request.IsService is null)
        {
            errors["isService"] = ["Product/service type is required."];
        }

        var autoPart = AutoPartRules.Validate(request.AutoPart, settings.BusinessType, errors);
        var pharmacy = PharmacyRules.Validate(request.Pharmacy, settings.BusinessType, errors);
        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // The entity is tracked so the changes below are saved. AsSplitQuery loads the two fitment
        // include chains as separate queries rather than one joined result.
        var product = await db.Products
            .Include(p => p.Pharmacy)
            .Include(p => p.Category)
            .Include(p => p.TaxCategory)
            .Include(p => p.AutoPart)!.ThenInclude(a => a!.Fitments).ThenInclude(f => f.Make)
            .Include(p => p.AutoPart)!.ThenInclude(a => a!.Fitments).ThenInclude(f => f.Model)
            .AsSplitQuery()
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
        if (product is null)
        {
            return TypedResults.NotFound(new ApiProblem<string>("Product not found."));
        }

        // Keep the category/tax category a line already picked even if it has since been
        // switched off — editing that line shouldn't silently remove its category.
        var category = await FindChoosableCategoryAsync(
            request.CategoryId, product.CategoryId, db, errors, cancellationToken);
        var taxCategory = await FindChoosableTaxCategoryAsync(
            request.TaxCategoryId, product.TaxCategoryId, db, errors, cancellationToken);
        // This is a second validation pass. The category checks need the stored ids, so they run
        // after the 404 check, and a missing product takes precedence over them.
        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // SKU is not editable — it stays as it was created.
        db.Entry(product).Property(p => p.Version).OriginalValue = request.Version!.Value;
        product.Name = name;
        product.Barcode = barcode;
        product.UnitPrice = request.UnitPrice!.Value;
        // Applies the same discount rule as create: 0 or null is stored as null.
        product.MaxDiscountPercent = request.MaxDiscountPercent > 0 ? request.MaxDiscountPercent : null;
        product.ReorderLevel = request.ReorderLevel;
        product.IsActive = request.IsActive!.Value;
        product.IsService = request.IsService!.Value;
        product.UpdatedAt = DateTimeOffset.UtcNow;
        product.Category = category;
        // Both the navigation and the foreign key are set, so a null choice clears the link.
        product.CategoryId = category?.Id;
        product.TaxCategory = taxCategory;
        product.TaxCategoryId = taxCategory?.Id;

        // When the auto-part validation gives null, any existing auto-part details are left as
        // they are, not removed.
        if (autoPart is not null)
        {
            // Creates the details row only if the product had none before.
            product.AutoPart ??= new AutoPartDetails { ProductId = product.Id };
            product.AutoPart.PartNumber = autoPart.PartNumber;
            product.AutoPart.OemNumber = autoPart.OemNumber;
            product.AutoPart.Brand = autoPart.Brand;
            await AutoPartRules.ReplaceFitmentsAsync(product.AutoPart, autoPart.Fitments, db, cancellationToken);
        }

        if (pharmacy is not null)
        {
            PharmacyRules.Apply(product, pharmacy);
        }

        try
        {
            // Any save failure other than a concurrency or unique-index error propagates.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Raised when the Version the client sent no longer matches the stored row.
            return TypedResults.Conflict(new ApiProblem<string>(
                "This product was changed by someone else. Refresh and try again."));
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            return DuplicateConflict(ex);
        }

        // The update does not touch stock, but the response still needs on-hand for the caller's
        // shop, so it is summed here as in Project.
        var shopId = ShopContext.From(http);
        decimal onHand = await db.StockMovements
            .Where(m => m.ProductId == product.Id && m.ShopId == shopId)
            .SumAsync(m => (decimal?)m.Quantity, cancellationToken) ?? 0;

        // Uses the same "any one image row, or null" rule as Project, so both responses agree.
        var imageVersion = await db.ProductImages
            .Where(i => i.ProductId == product.Id)
            .Select(i => (long?)i.Version)
            .FirstOrDefaultAsync(cancellationToken);

        return TypedResults.Ok(ToResponse(product, onHand, imageVersion));
    }

    /// <summary>
    /// Adds at most one message per field key and never clears existing entries. A null reorder
    /// level or discount passes, and only the name and price are required.
    /// </summary>
    private static void ValidateCommonFields(
        string name,
        string? barcode,
        decimal? unitPrice,
        decimal? maxDiscountPercent,
        decimal? reorderLevel,
        Dictionary<string, string[]> errors)
    {
        // The null reorder level fails both comparisons, so it is accepted. The rounding check
        // rejects 1.2345, because rounding to 3 places gives 1.235, which differs.
        if (reorderLevel < 0 || (reorderLevel is not null && decimal.Round(reorderLevel.Value, 3) != reorderLevel.Value))
        {
            errors["reorderLevel"] = ["Low-stock level must be zero or more, with at most 3 decimals."];
        }

        // The relational pattern does not match null, so a missing discount is allowed. The
        // decimal-place check runs only for values within range.
        if (maxDiscountPercent is < 0 or > 100)
        {
            errors["maxDiscountPercent"] = ["Maximum discount must be between 0 and 100 percent."];
        }
        else if (maxDiscountPercent is not null && decimal.Round(maxDiscountPercent.Value, 2) != maxDiscountPercent.Value)
        {
            errors["maxDiscountPercent"] = ["Maximum discount can have at most 2 decimal places."];
        }
        if (name.Length == 0)
        {
            errors["name"] = ["Name is required."];
        }
        else if (name.Length > 200)
        {
            errors["name"] = ["Name must be at most 200 characters."];
        }

        if (barcode is not null && barcode.Length > 64)
        {
            errors["barcode"] = ["Barcode must be at most 64 characters."];
        }

        // 12.345 fails here because rounding to 2 places gives 12.35, which is not equal.
        if (unitPrice is null)
        {
            errors["unitPrice"] = ["Unit price is required."];
        }
        else if (unitPrice < 0)
        {
            errors["unitPrice"] = ["Unit price cannot be negative."];
        }
        else if (decimal.Round(unitPrice.Value, 2) != unitPrice.Value)
        {
            errors["unitPrice"] = ["Unit price can have at most 2 decimal places."];
        }
    }

    /// <summary>
    /// Returns null with no error when no id is given. It records an error and returns null when
    /// the id is unknown, or inactive and not already the product's own tax category.
    /// </summary>
    private static async Task<TaxCategory?> FindChoosableTaxCategoryAsync(
        Guid? taxCategoryId,
        Guid? currentTaxCategoryId,
        DaltanoDbContext db,
        Dictionary<string, string[]> errors,
        CancellationToken cancellationToken)
    {
        if (taxCategoryId is null)
        {
            return null;
        }

        var taxCategory = await db.TaxCategories.FirstOrDefaultAsync(
            t => t.Id == taxCategoryId, cancellationToken);
        if (taxCategory is null)
        {
            errors["taxCategoryId"] = ["The selected tax category does not exist."];
            return null;
        }

        if (!taxCategory.IsActive && taxCategory.Id != currentTaxCategoryId)
        {
            errors["taxCategoryId"] = ["The selected tax category is inactive."];
            return null;
        }

        return taxCategory;
    }

    /// <summary>
    /// Follows the same rules as the tax category lookup, keyed on "categoryId" and checked against
    /// the product's current category.
    /// </summary>
    private static async Task<Category?> FindChoosableCategoryAsync(
        Guid? categoryId,
        Guid? currentCategoryId,
        DaltanoDbContext db,
        Dictionary<string, string[]> errors,
        CancellationToken cancellationToken)
    {
        if (categoryId is null)
        {
            return null;
        }

        var category = await db.Categories.FirstOrDefaultAsync(c => c.Id == categoryId, cancellationToken);
        if (category is null)
        {
            errors["categoryId"] = ["The selected category does not exist."];
            return null;
        }

        if (!category.IsActive && category.Id != currentCategoryId)
        {
            errors["categoryId"] = ["The selected category is inactive."];
            return null;
        }

        return category;
    }

    /// <summary>
    /// A blank or whitespace-only barcode is stored as null; anything else is trimmed.
    /// </summary>
    private static string? NormaliseBarcode(string? barcode) =>
        string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();

    /// <summary>Escapes LIKE wildcards so a search term's own % or _ match literally.</summary>
    private static string EscapeLikePattern(string value) =>
        value.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    /// <summary>
    /// 23505 is the PostgreSQL SQLSTATE for unique_violation.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException ex) =>
        ex.InnerException is Npgsql.PostgresException { SqlState: "23505" };

    private static IResult SetupRequired() =>
        TypedResults.Conflict(new ApiProblem<string>("Business setup has not been completed."));

    /// <summary>
    /// A constraint name starting with "IX_vehicle_" points to a concurrent make or model insert,
    /// so the client is told to save again. Every other unique clash is reported as a duplicate SKU
    /// or barcode.
    /// </summary>
    private static IResult DuplicateConflict(DbUpdateException ex) =>
        (ex.InnerException as Npgsql.PostgresException)?.ConstraintName is { } constraint
        && constraint.StartsWith("IX_vehicle_", StringComparison.Ordinal)
            ? TypedResults.Conflict(
                new ApiProblem<string>("A vehicle make or model was just added on another terminal. Please save again."))
            : TypedResults.Conflict(new ApiProblem<string>("A product with this SKU or barcode already exists."));

    /// <summary>
    /// Builds the response in memory from an entity already loaded, with arguments in the same
    /// order as Project. Names are read null-safely, so a fitment with no loaded Make sorts first
    /// under "".
    /// </summary>
    private static ProductResponse ToResponse(Product product, decimal onHand, long? imageVersion = null) =>
        new(
            product.Id,
            product.ProductNumber,
            product.Sku,
            product.Name,
            product.Barcode,
            product.UnitPrice,
            product.MaxDiscountPercent,
            product.ReorderLevel,
            onHand,
            product.IsActive,
            product.IsService,
            product.CategoryId,
            product.Category?.Name,
            product.TaxCategoryId,
            product.TaxCategory?.Name,
            product.TaxCategory?.RatePercent ?? 0,
            product.Version,
            product.AutoPart is null ? null : new AutoPartDto(
                product.AutoPart.PartNumber,
                product.AutoPart.OemNumber,
                product.AutoPart.Brand,
                product.AutoPart.Fitments
                    .OrderBy(f => f.Make?.Name ?? "")
                    .ThenBy(f => f.Model?.Name ?? "")
                    .Select(f => new FitmentDto(f.Make?.Name ?? "", f.Model?.Name, f.Note))
                    .ToList()),
            imageVersion,
            PharmacyDto.From(product.Pharmacy));
}
