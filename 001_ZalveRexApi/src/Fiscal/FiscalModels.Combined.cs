/*
 * Request and response records for the fiscal endpoints. Requests are bound from the admin
 * screens' bodies and responses are serialised back to them. Most string fields are nullable
 * because a setting or code may not be filled in yet.
 */
using ZalveRex.Api.Shops;

namespace ZalveRex.Api.Fiscal;

/// <summary>
/// SaveSettingsAsync always stores a branch id, defaulting to "000". Shops lists only active shops.
/// </summary>
public sealed record FiscalSettingsResponse(
    string Mode,
    string? Tpin,
    string BranchId,
    string? VsdcUrl,
    string? DeviceSerial,
    string? SdcId,
    string? MrcNo,
    DateTimeOffset? InitializedAt,
    IReadOnlyList<ShopBranchResponse> Shops,
    DateTimeOffset? CodesUpdatedAt);

/// <summary>
/// Mode is parsed case-insensitively against FiscalMode. Shops set to null leaves the stored shop
/// branches as they are.
/// </summary>
public sealed record SaveFiscalSettingsRequest(
    string? Mode,
    string? Tpin,
    string? BranchId,
    string? VsdcUrl,
    string? DeviceSerial,
    IReadOnlyList<ShopBranchRequest>? Shops);

/// <summary>
/// One shop's ZRA branch. "" clears the entry, so the shop falls back to the
/// business's default branch.
/// </summary>
public sealed record ShopBranchRequest(Guid ShopId, string? BranchId);

public sealed record ShopBranchResponse(Guid ShopId, string ShopName, string BranchId);

/// <summary>
/// Pending and Failed are queue counts across all time, while SignedToday counts Live documents
/// since midnight UTC.
/// </summary>
public sealed record FiscalStatusResponse(
    string Mode,
    int Pending,
    int Failed,
    int SignedToday,
    DateTimeOffset? LastSignedAt,
    string? LastError,
    int AwaitingStockUpload,
    string? StockError);

/// <summary>
/// Guid.Empty with rate 0 stands for products with no tax category. ZraTaxCode is null when
/// unmapped.
/// </summary>
public sealed record TaxCodeResponse(Guid TaxCategoryId, string Name, decimal RatePercent, string? ZraTaxCode);

public sealed record SaveTaxCodeRequest(string? ZraTaxCode);

/// <summary>
/// SaleNumber, Total and SaleCreatedAt come from the joined sale row. The other fields come from
/// the fiscal document.
/// </summary>
public sealed record FiscalDocumentResponse(
    Guid Id,
    Guid SaleId,
    long SaleNumber,
    decimal Total,
    DateTimeOffset SaleCreatedAt,
    string Status,
    string Mode,
    int Attempts,
    string? LastError,
    long ReceiptNumber,
    DateTimeOffset? SignedAt,
    string Kind);

/// <summary>
/// The four code fields are null when the product has no FiscalItem row.
/// </summary>
public sealed record ItemCodeResponse(
    Guid ProductId,
    long ProductNumber,
    string ProductName,
    string? CategoryName,
    string? ItemClassCode,
    string? PackagingUnitCode,
    string? QuantityUnitCode,
    string? ZraItemCode);

/// <summary>
/// Each code is trimmed, blanked to null and cut to 20 characters before it is stored.
/// </summary>
public sealed record SaveItemCodeRequest(
    string? ItemClassCode,
    string? PackagingUnitCode,
    string? QuantityUnitCode);

public sealed record SaleFiscalResponse(
    string Status,
    string Mode,
    long ReceiptNumber,
    string? InternalData,
    string? Signature,
    string? SdcId,
    string MrcNo,
    string? Qr,
    DateTimeOffset? SignedAt,
    string? Tpin);

/// <summary>
/// The counts are those of the downloaded lists, so a list that was not replaced reports zero.
/// </summary>
public sealed record CodesRefreshResponse(int TaxTypes, int Units, DateTimeOffset RefreshedAt);

/// <summary>
/// Shared by the code-list lookup and the item-class search.
/// </summary>
public sealed record FiscalCodeResponse(string Code, string Name);
