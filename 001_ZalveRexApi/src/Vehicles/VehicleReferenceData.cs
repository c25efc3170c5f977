namespace ZalveRex.Api.Vehicles;

public sealed class VehicleMake
{
    public const int NameMaxLength = 100;

    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// Holds Normalize(Name), so two names that differ only in case or spacing share one value.
    /// </summary>
    public string NormalizedName { get; set; } = "";

    public List<VehicleModel> Models { get; set; } = [];

    // Trims and collapses spaces and upper-cases so lookups do not depend on input case or spacing.
    public static string Normalize(string name) =>
        string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}

public sealed class VehicleModel
{
    /// <summary>
    /// Caps Name at 100 characters, matching the make limit.
    /// </summary>
    public const int NameMaxLength = 100;

    public Guid Id { get; set; }

    public Guid MakeId { get; set; }

    public VehicleMake? Make { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// Set from Name the same way as VehicleMake.NormalizedName.
    /// </summary>
    public string NormalizedName { get; set; } = "";
}
