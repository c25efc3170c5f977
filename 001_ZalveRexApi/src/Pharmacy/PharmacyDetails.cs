/*
 * Holds optional drug facts for a single product, keyed by that product's id, with each text field
 * capped at TextMaxLength.
 */
namespace ZalveRex.Api.Pharmacy;

/// <summary>
/// Drug-only metadata (1:1 with products).
/// </summary>
public sealed class PharmacyDetails
{
    public const int TextMaxLength = 100;
    public Guid ProductId { get; set; }
    public string? GenericName { get; set; }
    public string? Strength { get; set; }
    public string? Form { get; set; }
    public bool PrescriptionOnly { get; set; }
}
