/*
 * Records describing a sale, a credit note tied to an earlier receipt, and the signature a gateway
 * returns, plus an exception that tells callers whether retrying can help.
 */
namespace ZalveRex.Api.Fiscal;

/// <summary>One sale as handed to a fiscal gateway for signing.</summary>
public sealed record FiscalSale(Guid SaleId, long Number, DateTimeOffset SoldAt, DateTimeOffset RecordedAt,
    Guid? ShopId, string BranchId, string? CustomerName, string? CustomerTpin, string? CustomerPhone,
    string? UserId, string? UserName, decimal Total, decimal TaxTotal,
    IReadOnlyList<FiscalPayment> Payments, IReadOnlyList<FiscalLine> Lines);
/// <summary>
/// Wraps the returned sale with the receipt number and SdcId of the original signature.
/// </summary>
public sealed record FiscalCreditNote(FiscalSale Sale, long ReturnNumber, string OriginalReceiptNumber,
    string OriginalSdcId, string? ReasonCode);
public sealed record FiscalSignature(string ReceiptNumber, string InternalData, string Signature, string SdcId, string MrcNo,
    string QrCode, string? ResponseJson);
/// <summary>Fiscal signing failure. Permanent = won't resolve on retry.</summary>
public sealed class FiscalException(string message, bool permanent = false) : Exception(message)
{
    /// <summary>
    /// Defaults to false, so a failure counts as retryable unless it is thrown with permanent:
    /// true.
    /// </summary>
    public bool Permanent { get; } = permanent;
}
