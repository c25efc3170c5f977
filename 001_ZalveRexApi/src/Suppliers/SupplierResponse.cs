namespace ZalveRex.Api.Suppliers;

/// <summary>
/// A supplier as the API returns it.
/// </summary>
public sealed record SupplierResponse(
    Guid Id,
    string Name,
    string? ContactName,
    string? Phone,
    string? Mobile,
    string? Email,
    string? AddressLine1,
    string? AddressLine2,
    string? Township,
    string? City,
    string? Country,
    decimal? CreditLimit,
    string? Notes,
    bool IsActive,
    decimal Balance);
