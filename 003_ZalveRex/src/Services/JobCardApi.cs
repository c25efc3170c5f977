/*
 * Immutable records carry a full job card (customer, vehicle, totals, deposit, linked sale and
 * lines) and a lighter summary row, with two derived properties computed from the stored fields.
 */
using System.Net.Http.Json;
namespace ZalveRex.Services;

public sealed record JobCardDto(
    Guid Id, long Number, string Status,
    Guid? CustomerId, string? CustomerName, string? CustomerPhone,
    string? Plate, string? Make, string? Model, int? Year, int? Mileage, string? Note,
    decimal PartsTotal, decimal LabourTotal, decimal Total,
    decimal Deposit, string? DepositMethod, string? DepositReference, DateTimeOffset? DepositReceivedAt,
    Guid? SaleId, long? SaleNumber,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    IReadOnlyList<JobLineDto> Lines)
{
    /// <summary>
    /// Blank parts are dropped, so Make "Ford", Model null and Year 2015 give "Ford 2015".
    /// </summary>
    public string CarText => string.Join(" ", new[] { Make, Model, Year?.ToString() }.Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// True only while a positive deposit exists and no sale is linked yet.
    /// </summary>
    public bool DepositOpen => Deposit > 0 && SaleId == null;
}
public sealed record JobCardSummaryDto(Guid Id, long Number, string Status, string? CustomerName,
    string? Plate, string? Vehicle, decimal Total, decimal Deposit, DateTimeOffset UpdatedAt);
