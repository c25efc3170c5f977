namespace ZalveRex.Api.Tills;

/// <summary>
/// One checkout computer (register) that's been paired with this business. A label you give it
/// ("Front counter"), the machine's own name for reference, and the pairing key that proves the
/// machine says it is - we keep only the key's hash.</summary>
public sealed class Till
{
    /// <summary>
    /// Longest label allowed for a till name.
    /// </summary>
    public const int NameMaxLength = 100;

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// No default, so this stays null until the machine reports its own name.
    /// </summary>
    public string MachineName { get; set; }
    /// <summary>
    /// Holds only a hash of the pairing key, never the key itself.
    /// </summary>
    public string KeyHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTimeOffset PairedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
}
