/*
 * Declares the fiscal signing data: the one-row device settings, shop-to-branch and tax-category
 * mappings, synced code lists and item classes, each product's registration, and one document per
 * sale or return fiscalization. FiscalDocument carries its own retry bookkeeping, signing outputs
 * and a separate stock-report result. FiscalLine and FiscalPayment are immutable records that
 * carry sale input to the fiscalizer; they are not stored.
 */
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Fiscal;

/// <summary>Singleton — this device's ZRA signing VSCU.</summary>
public sealed class FiscalSettings
{
    public const int SingletonId = 1;
    /// <summary>
    /// Id defaults to SingletonId (1), so a freshly built instance addresses the single settings
    /// row without setting Id.
    /// </summary>
    public int Id { get; set; } = SingletonId;
    public FiscalMode Mode { get; set; }
    public string? Tpin { get; set; }
    public string? VsdcUrl { get; set; }
    public string? DeviceSerial { get; set; }
    public string? SdcId { get; set; }
    public string? MrcNo { get; set; }
    /// <summary>
    /// New settings start with branch "000" unless assigned.
    /// </summary>
    public string BranchId { get; set; } = "000";
    public DateTimeOffset? InitializedAt { get; set; }
    public long LastStockNumber { get; set; }
    public DateTimeOffset? CodesUpdatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A shop → ZRA branch mapping — one VSCU serves several branches.</summary>
public sealed class FiscalShopBranch
{
    public Guid ShopId { get; set; }
    public string BranchId { get; set; } = "";
}

/// <summary>TaxCategory → ZRA 3-letter tax type, synced from the VSCU.</summary>
public sealed class FiscalTaxCode
{
    public Guid TaxCategoryId { get; set; }
    public string ZraTaxCode { get; set; } = "";
}

/// <summary>A product's registered ZRA identity.</summary>
[PrimaryKey(nameof(ProductId))]
public sealed class FiscalItem
{
    public const int CodeMaxLength = 20;
    public const string DefaultPackagingUnit = "NT";
    /// <summary>
    /// These defaults are only constants; the nullable unit properties below stay null unless code
    /// assigns them.
    /// </summary>
    public const string DefaultQuantityUnit = "U";

    public Guid ProductId { get; set; }
    /// <summary>
    /// The null-forgiving initializer leaves this null, so it must be assigned before the entity is
    /// saved.
    /// </summary>
    public string ItemClassCode { get; set; } = null!;
    public string? PackagingUnitCode { get; set; }
    public string? QuantityUnitCode { get; set; }
    public string? ZraItemCode { get; set; }
    public DateTimeOffset? RegisteredAt { get; set; }
}

/// <summary>A synced ZRA code-list row (unit, country, payment, branch...).</summary>
[PrimaryKey(nameof(ClassCode), nameof(Code))]
public sealed class FiscalCode
{
    /// <summary>
    /// The key is the pair (ClassCode, Code), so one Code may repeat across classes but not within
    /// a class.
    /// </summary>
    public string ClassCode { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>An item classification, as synced from the VSCU.</summary>
public sealed class FiscalItemClass
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    /// <summary>
    /// Classes count as in use unless set otherwise.
    /// </summary>
    public bool InUse { get; set; } = true;
    public string? TaxTypeCode { get; set; }
}

/// <summary>
/// One signing job for a sale. ReturnId is null unless the job belongs to a return.
/// </summary>
public sealed class FiscalDocument
{
    public const int TextMaxLength = 200;

    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid? ReturnId { get; set; }
    public FiscalDocumentKind Kind { get; set; }
    public FiscalStatus Status { get; set; }
    public FiscalMode Mode { get; set; }
    /// <summary>
    /// Attempts, LastError and NextAttemptAt form the retry state.
    /// </summary>
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? SignedAt { get; set; }
    /// <summary>
    /// These signing outputs are nullable and have no defaults, so they stay null until assigned.
    /// </summary>
    public string? ReceiptNumber { get; set; }
    public string? InternalData { get; set; }
    public string? Signature { get; set; }
    public string? SdcId { get; set; }
    public string? MrcNo { get; set; }
    public string? QrCode { get; set; }
    public string? ResponseJson { get; set; }
    /// <summary>
    /// Stock reporting keeps its own number, timestamp and error, separate from the signing Status.
    /// </summary>
    public long? StockNumber { get; set; }
    public DateTimeOffset? StockSentAt { get; set; }
    public string? StockError { get; set; }
}

/// <summary>
/// What the fiscalizer needs from a sale — a detached business input, not an entity.
/// </summary>
public sealed record FiscalLine(
    int Sequence,
    Guid ProductId,
    long ProductNumber,
    string? Sku,
    string? Barcode,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    decimal TaxRate,
    decimal TaxAmount,
    string? ZraTaxCode,
    string? ItemClassCode,
    string? PackagingUnitCode,
    string? QuantityUnitCode,
    string? ZraItemCode,
    bool ItemRegistered,
    bool IsService,
    bool Restock = false);

/// <summary>
/// One tender toward a sale: method name, amount and the time it was received.
/// </summary>
public sealed record FiscalPayment(
    string Method,
    decimal Amount,
    DateTimeOffset ReceivedAt);
