using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Business;
using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Pharmacy;

/// <summary>A loose unit of a product, sold out of its pack.</summary>
public sealed record LooseUnitResponse(
    Guid ProductId,
    long ProductNumber,
    string Name,
    string UnitName,
    decimal UnitsPerPack,
    decimal Price,
    bool IsActive);

/// <summary>
/// Pharmacy business rules: the prescription check at the till for prescription-only medicine,
/// and the pharmacy details a product can carry (generic name, strength, form, Rx-only).
/// </summary>
public static class PharmacyRules
{
    /// <summary>
    /// A pharmacy-details payload is only meaningful on a pharmacy, so it's rejected on other
    /// business types rather than silently ignored. Returns the cleaned details.
    /// </summary>
    public static PharmacyDto? Validate(
        PharmacyDto? dto,
        BusinessType businessType,
        IDictionary<string, string[]> errors)
    {
        if (dto is null) return null;
        // Only a non-null payload on a non-pharmacy is an error; leaving it out is always fine.
        if (businessType != BusinessType.Pharmacy)
        {
            errors["pharmacy"] = ["Pharmacy details are only for pharmacies."];
            return null;
        }
        return new PharmacyDto(
            Text(dto.GenericName, "genericName", errors),
            Text(dto.Strength, "strength", errors),
            Text(dto.Form, "form", errors),
            dto.PrescriptionOnly);
    }

    /// <summary>Applies validated pharmacy details to a product, creating the 1:1 record if it's new.</summary>
    public static void Apply(Product product, PharmacyDto dto)
    {
        // A product without details gets a new record keyed to its own id; an existing record is
        // updated in place.
        product.Pharmacy ??= new PharmacyDetails { ProductId = product.Id };
        product.Pharmacy.GenericName = dto.GenericName;
        product.Pharmacy.Strength = dto.Strength;
        product.Pharmacy.Form = dto.Form;
        product.Pharmacy.PrescriptionOnly = dto.PrescriptionOnly;
    }

    /// <summary>
    /// Across a cart: checks the patient/prescriber names are there whenever any line is
    /// prescription-only, and hands those names over for the sale record to keep.
    /// </summary>
    public static async Task<SalePrescription?> CheckSaleAsync(
        DaltanoDbContext db,
        IReadOnlyCollection<Guid> productIds,
        PrescriptionRequest? request,
        IDictionary<string, string[]> errors,
        CancellationToken ct)
    {
        if (productIds.Count == 0) return null;
        var rx = await db.PharmacyDetails.AsNoTracking()
            .Where(d => productIds.Contains(d.ProductId) && d.PrescriptionOnly)
            .Select(d => d.ProductId)
            .ToListAsync(ct);
        // With no prescription-only line the request is ignored entirely, even if it carries
        // names, and no prescription is kept with the sale.
        if (rx.Count == 0) return null;

        var patient = request?.PatientName?.Trim() ?? "";
        var prescriber = request?.PrescriberName?.Trim() ?? "";
        // Both names are needed; a name of only spaces counts as missing after trimming. The error
        // lists the names of every prescription-only product in the cart so the cashier sees which
        // lines triggered it.
        if (patient.Length == 0 || prescriber.Length == 0)
        {
            var names = await db.Products.AsNoTracking()
                .Where(p => rx.Contains(p.Id))
                .Select(p => p.Name)
                .ToListAsync(ct);
            errors["prescription"] = [
                $"Prescription medicine ({string.Join(", ", names)}): enter the patient's and the prescriber's names."
            ];
            return null;
        }
        return new SalePrescription
        {
            PatientName = Bounded(patient, 120)!,
            PrescriberName = Bounded(prescriber, 120)!,
            Reference = Bounded(request!.Reference, 120),
            Note = Bounded(request.Note, 500),
        };
    }

    /// <summary>Trims a free line of text: blank means none, and there's a cap.</summary>
    internal static string? Text(string? s, string field, IDictionary<string, string[]> errors)
    {
        var t = s?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // An overlong value is still returned so every field is checked in one pass; the caller
        // must look at errors before using the result.
        if (t.Length > PharmacyDetails.TextMaxLength) errors["pharmacy." + field] = [$"At most {PharmacyDetails.TextMaxLength} characters."];
        return t;
    }

    /// <summary>
    /// Empty or whitespace-only gives null, so optional fields are stored as absent, not blank.
    /// Anything longer than max is cut to its first max characters after trimming, with no error
    /// raised.
    /// </summary>
    internal static string? Bounded(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length <= max ? s.Trim() : s.Trim()[..max]);
}
