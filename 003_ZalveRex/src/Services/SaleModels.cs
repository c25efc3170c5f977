/*
 * Records describing a sale to create and each priced line of a sale result.
 */
namespace ZalveRex.Services;

/// <summary>
/// The last four members default to null, so callers may leave them out.
/// </summary>
public sealed record CreateSaleDto(
    Guid? CustomerId,
    string? Note,
    IReadOnlyList<SaleLineDto> Lines,
    IReadOnlyList<PaymentDto> Payments,
    DateTimeOffset? SaleDate,
    Guid? TabId = null,
    Guid? JobCardId = null,
    PrescriptionDto? Prescription = null,
    TakeawayDto? Takeaway = null);

public sealed record SaleLineResultDto(
    Guid ProductId,
    string Sku,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    string? TaxName,
    decimal TaxRate,
    decimal TaxAmount,
    string? Choices = null)
{
    /// <summary>
    /// For example, "Tea" with Choices "large" gives "Tea (large)", while null Choices gives just
    /// "Tea".
    /// </summary>
    public string NameWithChoices => Choices is null ? ProductName : $"{ProductName} ({Choices})";
}
