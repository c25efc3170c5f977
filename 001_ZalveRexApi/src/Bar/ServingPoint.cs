namespace ZalveRex.Api.Bar;

/// <summary>
/// A place where bartenders put drinks and waiters collect them. The names
/// are whatever the bar has taken to using. <c>IsActive</c> being off closes it.
/// </summary>
public sealed class ServingPoint
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The screens list the points by this value.
    /// </summary>
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Longest name a serving point may have.
    /// </summary>
    public const int NameMaxLength = 40;
}

/// <summary>Who's stood at which place, and since when.</summary>
public sealed class StaffPoint
{
    public Guid UserId { get; set; }
    public Guid ServingPointId { get; set; }
    /// <summary>
    /// When this person started at the point.
    /// </summary>
    public DateTimeOffset Since { get; set; }
}
