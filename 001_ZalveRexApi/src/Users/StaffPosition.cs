namespace ZalveRex.Api.Users;

/// <summary>
/// A named position ("Cashier", "Accountant", "DJ", …) the owner saves once and
/// applies to a staff account, so each one doesn't reinvent the same tick-boxes.
/// </summary>
public sealed class StaffPosition
{
    public const int NameMaxLength = 60;

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The Permissions keys this position grants.</summary>
    public List<string> Permissions { get; set; } = [];
    /// <summary>
    /// Sets the order positions are listed in.
    /// </summary>
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
