namespace ZalveRex.Licensing;

/// <summary>
/// What kind of licence the bearer holds.
/// </summary>
public enum LicenceKind
{
    /// <summary>
    /// Values are explicit, so a stored or serialised number keeps its meaning if members are
    /// reordered.
    /// </summary>
    Trial = 0,
    Subscription = 1,
    Perpetual = 2,
}
