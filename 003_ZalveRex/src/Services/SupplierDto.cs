using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// Supplier returned by the API (<c>/suppliers</c>).
/// </summary>
public sealed record SupplierDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("contactName")] string? ContactName,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("mobile")] string? Mobile,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("addressLine1")] string? AddressLine1,
    [property: JsonPropertyName("addressLine2")] string? AddressLine2,
    [property: JsonPropertyName("township")] string? Township,
    [property: JsonPropertyName("city")] string? City,
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("creditLimit")] decimal? CreditLimit,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("balance")] decimal Balance)
{
    /// <summary>Contact number (mobile first, fall back to phone).</summary>
    public string? ContactNumber => Mobile ?? Phone;
}
