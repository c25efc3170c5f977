namespace ZalveRex.Api.Pharmacy;

/// <summary>
/// Pharmacy details of a product.
/// </summary>
public sealed record PharmacyDto(string GenericName, string? Strength, string? Form, bool PrescriptionOnly)
{
    /// <summary>
    /// Null details give a null DTO, so products without pharmacy data map to null.
    /// </summary>
    public static PharmacyDto? From(PharmacyDetails? d) =>
        d is null ? null : new(d.GenericName, d.Strength, d.Form, d.PrescriptionOnly);
}
