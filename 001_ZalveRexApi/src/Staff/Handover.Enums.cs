namespace ZalveRex.Api.Staff;

/// <summary>
/// Lifecycle of a handover. Confirmed is where money becomes accountable.
/// </summary>
public enum HandoverStatus
{
    /// <summary>
    /// Stored as numbers; Sent is 0, so a new handover starts there.
    /// </summary>
    Sent = 0,       // awaiting the next holder - the number is proposed, not settled
    Confirmed = 1,  // settled by that holder
    Queried = 2,    // the count is disputed; held for a manager
    Cancelled = 3,  // never left
}

/// <summary>
/// What the tip rode along as. 0 is the default, so rows from before tip handling
/// existed are true as they stand.
/// </summary>
public enum TipMode
{
    /// <summary>
    /// Changing 0 would change the meaning of every older row.
    /// </summary>
    KeptByReceiver = 0,  // kept by whoever received it
    Pooled = 1,          // riding the money as a cash amount
    NotRecorded = 2,     // the outgoing cashier said it was not in the envelope
}
