/*
 * Defines the catalog's product records: a full product view that also satisfies the pricing
 * interface, plus request bodies for creating and updating products.
 */
using ZalveRex.Api.Pricing;

namespace ZalveRex.Api.Catalog;

public sealed record ProductDto(
    Guid Id,
    string Name,
    string? Barcode,
    string? Description,
    decimal UnitPrice,
    decimal MaxDiscountPercent,
    decimal MinPrice,
    decimal ReorderLevel,
    bool IsService,
    bool IsActive,
    Guid? CategoryId,
    Guid? TaxCategoryId,
    uint Version,
    AutoParts.AutoPartDto? AutoPart = null,
    Pharmacy.PharmacyDto? Pharmacy = null)
    : IPriceable;

/// <summary>
/// Unlike ProductDto, this record has no Id, MinPrice, IsActive or Version, so callers cannot
/// supply those here.
/// </summary>
public sealed record CreateProductRequest(
    string Name,
    string? Barcode,
    string? Description,
    decimal UnitPrice,
    decimal MaxDiscountPercent,
    decimal ReorderLevel,
    bool IsService,
    Guid? CategoryId = null,
    Guid? TaxCategoryId = null,
    AutoParts.AutoPartDto? AutoPart = null,
    Pharmacy.PharmacyDto? Pharmacy = null);

/// <summary>
/// All fields are nullable, so a request may carry only some values; Description cannot be changed
/// through this record.
/// </summary>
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
