namespace ZalveRex.Api.Bar;

/// <summary>
/// A named table in the seating layout. Plain reference data that tabs and room bookings point at.
/// </summary>
public sealed class BarTable
{
    /// <summary>
    /// Both lengths are applied as column limits in BarModel, so changing one here changes the
    /// schema.
    /// </summary>
    public const int NameMaxLength = 50;
    public const int AreaMaxLength = 50;

    public Guid Id { get; set; }

    /// <summary>The label the floor reads — "2", "Patio 4", "Pool 1".</summary>
    public string Name { get; set; } = "";

    /// <summary>The room or zone the table sits in; nullable, used for grouping.</summary>
    public string? Area { get; set; }

    /// <summary>A deactivated table stops appearing without losing history.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Display position of the table.</summary>
    public int SortOrder { get; set; }
}
