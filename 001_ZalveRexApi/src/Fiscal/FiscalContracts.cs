/*
 * Immutable records for fiscal requests and a sale response, with value equality.
 */
namespace ZalveRex.Api.Fiscal;

public sealed record SaveTaxCodeRequest(string? ZraTaxCode);

public sealed record SaveItemCodeRequest(string? ItemClassCode, string? PackagingUnitCode, string? QuantityUnitCode);

/// <summary>
/// Status, Mode and Tpin are non-nullable; the other fields are nullable.
/// </summary>
public sealed record SaleFiscalResponse(
    string Status,
    string Mode,
    string? ReceiptNumber,
    string? InternalData,
    string? Signature,
    string? SdcId,
    string? MrcNo,
    string? QrCode,
    DateTimeOffset? SignedAt,
    string Tpin);
