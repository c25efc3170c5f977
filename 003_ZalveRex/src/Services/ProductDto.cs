/*
 * Defines the product record read for display and the smaller record sent to update a product; the
 * read record adds two text properties for prescription status and tax rate.
 */
using System;

namespace ZalveRex.Services;

public sealed partial record ProductDto(
    Guid Id,
    long ProductNumber,
    string Sku,
    string Name,
    string Barcode,
    decimal UnitPrice,
    decimal? MaxDiscountPercent,
    decimal? ReorderLevel,
    decimal OnHand,
    bool IsActive,
    bool IsService,
    Guid? CategoryId,
    string CategoryName,
    Guid? TaxCategoryId,
    string TaxCategoryName,
    decimal TaxRate,
    uint Version,
    AutoPartDto AutoPart,
    long? ImageVersion = null,
    PharmacyDto? Pharmacy = null)
{
    /// <summary>
    /// Gives "Rx" only when Pharmacy exists and PrescriptionOnly equals true; otherwise empty.
    /// </summary>
    public string RxText => Pharmacy?.PrescriptionOnly == true ? "Rx" : "";
    /// <summary>
    /// Format 0.## drops trailing zeros, so 12.50 shows as "12.5%". Without a tax category it shows
    /// nothing, even if TaxRate is set.
    /// </summary>
    public string TaxRateText => TaxCategoryId is null ? "" : $"{TaxRate:0.##}%";
}

/// <summary>
/// Lacks Id, ProductNumber, Sku, OnHand and display names.
/// </summary>
public sealed record UpdateProductDto(
    string Name,
    string Barcode,
    decimal UnitPrice,
    decimal? MaxDiscountPercent,
    decimal? ReorderLevel,
    bool IsActive,
    bool IsService,
    Guid? CategoryId,
    Guid? TaxCategoryId,
    uint Version,
    AutoPartDto AutoPart,
    PharmacyDto? Pharmacy = null);
