using ZalveRex.Api.Vehicles;

namespace ZalveRex.Api.AutoParts;

/// <summary>
/// An auto shop part's catalogue detail - the part numbers and the vehicles it fits.
///
/// It shares the product's id, so the detail and its fitments go with the product.
/// </summary>
public sealed class AutoPartDetails
{
    /// <summary>
    /// Caps for the part number and OEM number; AutoPartRules checks these lengths after collapsing
    /// runs of spaces.
    /// </summary>
    public const int FieldMaxLength = 255;
    public const int BrandMaxLength = 100;

    /// <summary>
    /// One detail row per product at most, since the product id is the whole key.
    /// </summary>
    public Guid ProductId { get; set; }   // primary key; also a FK to Products.Id

    public string? PartNumber { get; set; }
    public string? OemNumber { get; set; }
    public string? Brand { get; set; }

    public List<AutoPartFitment> Fitments { get; set; } = [];
}

/// <summary>
/// One vehicle a part fits: the make, then the model when there is one to name - a
/// fitment can stop at the make when the part covers a range. Both names stay free text,
/// so a shop can add a model the catalogue has not met before.
/// </summary>
public sealed class AutoPartFitment
{
    /// <summary>
    /// Checked by AutoPartRules after spaces are collapsed.
    /// </summary>
    public const int NoteMaxLength = 255;

    public Guid Id { get; set; }
    public Guid ProductId { get; set; }

    public Guid MakeId { get; set; }
    public VehicleMake? Make { get; set; }

    /// <summary>
    /// Null when the fitment stops at the make.
    /// </summary>
    public Guid? ModelId { get; set; }
    public VehicleModel? Model { get; set; }

    /// e.g. "2008 - 2015", "from 2012", "SR5 only".
    public string? Note { get; set; }
}
