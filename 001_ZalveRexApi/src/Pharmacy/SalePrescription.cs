/*
 * Holds the prescription for a single sale. PatientName, PrescriberName and Reference are capped
 * at TextMaxLength, and Note at 500.
 */
namespace ZalveRex.Api.Pharmacy;

/// <summary>
/// Prescription attached to a sale.
/// </summary>

public sealed class SalePrescription
{
    public const int TextMaxLength = 120;

    public Guid SaleId { get; set; }
    public string PatientName { get; set; } = "";
    public string PrescriberName { get; set; } = "";
    public string? Reference { get; set; }
    public string? Note { get; set; }
}
