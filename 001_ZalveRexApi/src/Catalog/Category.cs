namespace ZalveRex.Api.Catalog;

/// <summary>A product category.</summary>
public sealed class Category
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Holds Normalize(Name); unique.</summary>
    public string NormalizedName { get; set; } = "";

    public bool IsActive { get; set; } = true;

    /// <summary>True for rows added by the sample data.</summary>
    public bool IsSample { get; set; }

    /// <summary>Trims and collapses runs of spaces.</summary>
    public static string Clean(string? name) =>
        string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The unique key of a category or tax category name: cleaned and upper-cased.</summary>
    public static string Normalize(string name) => Clean(name).ToUpperInvariant();
}
