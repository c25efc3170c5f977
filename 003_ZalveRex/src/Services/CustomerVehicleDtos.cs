/*
 * Vehicle records for reading, with owner details, and for saving, which leaves out the plate.
 */
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record CustomerVehicleDto(
    string Plate, string? Make, string? Model, int? Year,
    Guid? CustomerId, string? CustomerName, string? CustomerPhone, string? Note)
{
    /// <summary>
    /// Joins the non-blank parts with single spaces, so Ford, null and 2015 give "Ford 2015", and
    /// all-blank parts give an empty string.
    /// </summary>
    public string CarText => string.Join(" ", new[] { Make, Model, Year?.ToString() }
        .Where(s => !string.IsNullOrWhiteSpace(s)));
}

public sealed record SaveCustomerVehicleDto(
    string? Make, string? Model, int? Year, Guid? CustomerId, string? Note);
