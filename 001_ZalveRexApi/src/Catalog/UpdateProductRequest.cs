/*
 * Body of a product update; every field is nullable, and Pharmacy may also be left out of the body
 * entirely.
 */
namespace ZalveRex.Api.Catalog;

public sealed record UpdateProductRequest(
    string? Name,
    string? Barcode,
    decimal? UnitPrice,
    decimal? MaxDiscountPercent,
    decimal? ReorderLevel,
    bool? IsActive,
    bool? IsService,
    Guid? CategoryId,
    Guid? TaxCategoryId,
    uint? Version,
    AutoParts.AutoPartDto? AutoPart,
    Pharmacy.PharmacyDto? Pharmacy = null);
