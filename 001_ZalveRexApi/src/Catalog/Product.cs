using ZalveRex.Api.AutoParts;
using ZalveRex.Api.Fiscal;
using ZalveRex.Api.Pharmacy;
using ZalveRex.Api.Taxes;

namespace ZalveRex.Api.Catalog;

/// <summary>One item or service in the catalogue.</summary>
public sealed class Product
{
    public Guid Id { get; set; }

    /// <summary>Short number shown on screens and receipts; an always-identity column.</summary>
    public long ProductNumber { get; set; }

    public string Sku { get; set; } = "";

    public string Name { get; set; } = "";

    public string? Barcode { get; set; }

    public decimal UnitPrice { get; set; }

    /// <summary>The largest discount allowed, as a 0–100 percentage; null means no cap.</summary>
    public decimal? MaxDiscountPercent { get; set; }

    /// <summary>Low-stock threshold.</summary>
    public decimal? ReorderLevel { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsService { get; set; }

    /// <summary>True for rows added by the sample data, so they can be removed again.</summary>
    public bool IsSample { get; set; }

    public Guid? CategoryId { get; set; }

    public Category? Category { get; set; }

    public Guid? TaxCategoryId { get; set; }

    public TaxCategory? TaxCategory { get; set; }

    public AutoPartDetails? AutoPart { get; set; }

    public PharmacyDetails? Pharmacy { get; set; }

    public FiscalItem? FiscalItem { get; set; }

    /// <summary>Row version (PostgreSQL xmin).</summary>
    public uint Version { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
