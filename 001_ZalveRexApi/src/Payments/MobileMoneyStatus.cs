namespace ZalveRex.Api.Payments;

/// <summary>
/// Lifecycle of one pull of money from a customer's phone.
///
/// Pending until a provider answers or someone tries the sale again - a timed-out
/// charge may already have been paid, so it is never written off.
/// </summary>
public enum MobileMoneyStatus
{
    /// <summary>
    /// 0 is the default, so a new attempt starts as Pending.
    /// </summary>
    Pending = 0,
    Successful = 1,
    Failed = 2,
    Cancelled = 3,
}
