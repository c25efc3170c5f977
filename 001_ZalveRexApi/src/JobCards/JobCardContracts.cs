using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.JobCards;

/// <summary>One line on a job card — a part sourced from stock (ProductId set) or a
/// labour/sub-contract row (ProductId null). Kind: Product | Labour.</summary>
public sealed record JobLineInput(
    [MinLength(5), MaxLength(20)] string Kind,
    Guid? ProductId,
    [Required, MaxLength(300)] string Description,
    [Range(0.001, 1_000_000)] decimal Quantity,
    [Range(0, 100_000_000)] decimal UnitPrice);

/// <summary>Create/replace a job card. Lines are replaced wholesale on update (a job
/// card is single-writer while open, so this is safe and far simpler than diffing).</summary>
public sealed record JobCardInput(
    Guid? CustomerId,
    [Required, MaxLength(200)] string CustomerName,
    [MaxLength(40)] string? CustomerPhone,
    [MaxLength(40)] string Plate,
    [MaxLength(80)] string Make,
    [MaxLength(80)] string Model,
    [Range(1950, 2100)] int? Year,
    [Range(0, 10_000_000)] int? Mileage,
    [MaxLength(2000)] string? Note,
    [Range(0, 10_000_000)] decimal Deposit,
    string DepositMethod = "Cash",
    [MaxLength(80)] string? DepositReference = null,
    IReadOnlyList<JobLineInput>? Lines = null,
    // Branch this job belongs to; null = the device's station branch.
    Guid? BranchId = null,
    byte[]? RowVersion = null);

/// <summary>
/// Output shape of one line. It adds the line's own Id and a LineTotal to the input fields, and
/// ProductId stays null for labour rows, as on input.
/// </summary>
public sealed record JobLineResponse(
    Guid Id, string Kind, Guid? ProductId, string Description, decimal Quantity, decimal UnitPrice, decimal LineTotal);

/// <summary>
/// Full job card as returned to clients. Unlike the input, it carries Number, Status and
/// timestamps, which the input gives no way to set. Parts, labour and overall Total are reported
/// side by side. SaleId, SaleNumber and DepositReceivedAt are nullable, so clients must handle a
/// card with no linked sale or no deposit receipt time.
/// </summary>
public sealed record JobCardResponse(
    Guid Id, long Number, string Status,
    Guid? CustomerId, string CustomerName, string? CustomerPhone,
    string Plate, string Make, string Model, int? Year, int? Mileage, string? Note,
    decimal PartsTotal, decimal LabourTotal, decimal Total,
    decimal Deposit, string DepositMethod, string? DepositReference, DateTimeOffset? DepositReceivedAt,
    Guid? SaleId, long? SaleNumber,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    IReadOnlyList<JobLineResponse> Lines);

/// <summary>List-screen projection: the header without its lines, to keep the list light.</summary>
public sealed record JobCardSummaryResponse(
    Guid Id, long Number, string Status, string CustomerName, string Plate,
    string Vehicle, decimal Total, decimal Deposit, DateTimeOffset UpdatedAt);
