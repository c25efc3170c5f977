namespace ZalveRex.Api.Bar;

/// <summary>The print station a product category's orders go to.</summary>
public sealed class BarCategoryStation
{
    public Guid CategoryId { get; set; }

    /// <summary>
    /// Stored as the enum name, so renaming a PrintStation member breaks existing rows.
    /// </summary>
    public PrintStation Station { get; set; }
}
