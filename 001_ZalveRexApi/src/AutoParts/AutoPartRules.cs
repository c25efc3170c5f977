using ZalveRex.Api.Business;
using ZalveRex.Api.Data;
using ZalveRex.Api.Vehicles;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.AutoParts;

using Validation = Dictionary<string, string[]>;

/// <summary>One vehicle a part fits - the names are free text.</summary>
public sealed record FitmentDto(string Make, string? Model, string? Note);

public sealed record AutoPartDto(
    string? PartNumber,
    string? OemNumber,
    string? Brand,
    IReadOnlyList<FitmentDto> Fitments);

public static class AutoPartRules
{
    public const int MaxFitments = 100;

    /// <summary>
    /// Returns null for any business that is not an auto shop, adding no errors, so auto part input
    /// is ignored elsewhere. Otherwise returns the cleaned input even when errors were recorded;
    /// the caller must check errors before using it.
    /// </summary>
    public static AutoPartDto? Validate(AutoPartDto? input, BusinessType businessType, Validation errors)
    {
        if (businessType != BusinessType.AutoShop) return null;

        var partNumber = Clean(input?.PartNumber);
        var oemNumber = Clean(input?.OemNumber);
        var brand = Clean(input?.Brand);

        CheckLength(partNumber, AutoPartDetails.FieldMaxLength, "autoPart.partNumber", "Part number", errors);
        CheckLength(oemNumber, AutoPartDetails.FieldMaxLength, "autoPart.oemNumber", "OEM number", errors);
        CheckLength(brand, AutoPartDetails.BrandMaxLength, "autoPart.brand", "Brand", errors);

        var fitments = new List<FitmentDto>();
        var seen = new HashSet<string>();
        // A null input or null fitment list gives an empty list.
        foreach (var f in input?.Fitments ?? [])
        {
            var make = Clean(f.Make);
            var model = Clean(f.Model);
            var note = Clean(f.Note);

            if (make is null)
            {
                // One message covers every make-less fitment, and a later fitment's error can
                // overwrite it under the same key.
                errors["autoPart.fitments"] = ["Each vehicle needs a make."];
                continue;
            }
            CheckLength(make, VehicleMake.NameMaxLength, "autoPart.fitments", "Make", errors);
            CheckLength(model, VehicleModel.NameMaxLength, "autoPart.fitments", "Model", errors);
            CheckLength(note, AutoPartFitment.NoteMaxLength, "autoPart.fitments", "Note", errors);

            // The same vehicle twice on one part is one fitment, not two.
            var key = $"{VehicleMake.Normalize(make)}|{VehicleMake.Normalize(model ?? "")}|{note?.ToUpperInvariant()}";
            if (seen.Add(key)) fitments.Add(new FitmentDto(make, model, note));
        }
        // Counted after duplicates are dropped, so 120 entries that reduce to 90 distinct ones
        // pass.
        if (fitments.Count > MaxFitments)
            errors["autoPart.fitments"] = [$"A part can list at most {MaxFitments} vehicles."];

        return new AutoPartDto(partNumber, oemNumber, brand, fitments);
    }

    /// <summary>
    /// Replaces the fitments with what was asked, reusing vehicle names already on file
    /// rather than storing each writing of one, so a retyped name lands on the existing
    /// row. A name not met before is added - the catalogue grows from the parts a shop records.
    /// </summary>
    public static async Task ReplaceFitmentsAsync(
        AutoPartDetails details, IReadOnlyList<FitmentDto> fitments,
        DaltanoDbContext db, CancellationToken cancellationToken)
    {
        // Remove the tracked rows AND clear the loaded collection, so nothing that still
        // references the old rows survives into the save.
        db.AutoPartFitments.RemoveRange(details.Fitments);
        // Everything is rebuilt from the request, so an empty list leaves the part with no
        // fitments.
        details.Fitments.Clear();

        // Caches makes within this call, so two fitments naming one new make share one added row
        // rather than adding it twice.
        var makesByName = new Dictionary<string, VehicleMake>();
        foreach (var f in fitments)
        {
            var make = await FindOrAddMakeAsync(f.Make, makesByName, db, cancellationToken);
            VehicleModel? model = null;
            if (f.Model is not null)
                model = await FindOrAddModelAsync(make, f.Model, db, cancellationToken);

            var fitment = new AutoPartFitment
            {
                Id = Guid.CreateVersion7(),
                ProductId = details.ProductId,
                Make = make, MakeId = make.Id,
                Model = model, ModelId = model?.Id,
                Note = f.Note,
            };
            details.Fitments.Add(fitment);        // before Add, so fix-up doesn't list it twice
            db.AutoPartFitments.Add(fitment);
        }
    }

    /// <summary>
    /// Reuses the existing row - even an inactive one, so a make that stopped appearing in
    /// the picker comes back rather than being stored twice - else adds a new one.
    /// </summary>
    private static async Task<VehicleMake> FindOrAddMakeAsync(
        string name, Dictionary<string, VehicleMake> makesByName,
        DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var normalized = VehicleMake.Normalize(name);
        if (makesByName.TryGetValue(normalized, out var seen)) return seen;

        // Models are loaded with the make, since FindOrAddModelAsync searches only that in-memory
        // list.
        var existing = await db.VehicleMakes.Include(m => m.Models)
            .FirstOrDefaultAsync(m => m.NormalizedName == normalized, cancellationToken);
        if (existing is null)
        {
            existing = new VehicleMake { Id = Guid.CreateVersion7(), Name = name, NormalizedName = normalized };
            db.VehicleMakes.Add(existing);   // a fresh make; an existing one is tracked already
        }

        makesByName[normalized] = existing;
        return existing;
    }

    private static Task<VehicleModel> FindOrAddModelAsync(
        VehicleMake make, string name, DaltanoDbContext db, CancellationToken cancellationToken)
    {
        var normalized = VehicleMake.Normalize(name);
        // New models added earlier in this call are on make.Models already, so a repeated model
        // name reuses them.
        var existing = make.Models.FirstOrDefault(m => m.NormalizedName == normalized);
        if (existing is null)
        {
            existing = new VehicleModel { Id = Guid.CreateVersion7(), MakeId = make.Id, Make = make, Name = name, NormalizedName = normalized };
            make.Models.Add(existing);            // the graph save orders the FK
            db.VehicleModels.Add(existing);
        }
        // Nothing is awaited here; the Task shape only matches the make lookup.
        return Task.FromResult(existing);
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static void CheckLength(string? value, int maxLength, string key, string label, Validation errors)
    {
        if (value is not null && value.Length > maxLength)
            errors[key] = [$"{label} must be at most {maxLength} characters."];
    }
}
