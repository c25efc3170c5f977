namespace ZalveRex.Api.Bar;

/// <summary>Lifecycle of a table or room booking.</summary>
public enum BookingStatus
{
    /// <summary>
    /// Values are stored numbers; keep them as they are.
    /// </summary>
    Booked = 0,
    CheckedIn = 1,
    Completed = 2,
    Cancelled = 3,
    NoShow = 4,
}
