/*
 * Defines the product record returned to callers, with stock, pricing, tax, category and optional
 * pharmacy data, and the record carrying fields for creating a product.
 */
using ZalveRex.Api.AutoParts;
using ZalveRex.Api.Pharmacy;

namespace ZalveRex.Api.Catalog;

/// <summary>
/// AutoPart is required, while ImageVersion and Pharmacy default to null and may be omitted.
/// </summary>
public sealed record ProductResponse(
    Guid Id,
    long ProductNumber,
    string Sku,
    string Name,
    string? Barcode,
    decimal UnitPrice,
    decimal? MaxDiscountPercent,
    decimal? ReorderLevel,
    decimal OnHand,
    bool IsActive,
    bool IsService,
    Guid? CategoryId,
    string? CategoryName,
    Guid? TaxCategoryId,
    string TaxCategoryName,
    decimal TaxRate,
    uint Version,
    AutoPartDto AutoPart,
    long? ImageVersion = null,
    PharmacyDto? Pharmacy = null);

/// <summary>
/// Only Sku is non-nullable, so any other field may be left unset.
/// </summary>
public sealed record CreateProductRequest(
    string Sku,
    string? Name,
    string? Barcode,
    decimal? UnitPrice,
    decimal? MaxDiscountPercent,
    decimal? ReorderLevel,
    bool? IsService,
    Guid? CategoryId,
    Guid? TaxCategoryId,
    AutoPartDto? AutoPart,
    PharmacyDto? Pharmacy = null);
