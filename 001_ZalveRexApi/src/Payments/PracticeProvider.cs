namespace ZalveRex.Api.Payments;

/// <summary>
/// Pretends to be a payment company so the whole journey can be walked through with
/// no account, no number and no money.
///
/// What a walkthrough needs, and why each is here:
///
///   - A request that comes back in some state, so there is something for the screen
///     to show.
///   - Time passing. A version of this that said "paid" the instant the charge arrived
///     would hide the whole waiting screen, which is most of what the cashier sees.
///   - Every way it can end, including the ugly ones.
///
///   0977777777 ... never answered, fails after a minute
///   0972222222 ... wrong PIN                 0973333333 ... invalid amount
///   0974444444 ... not valid                 0975555555 ... insufficient balance
///   0976666666 ... failed                    0978888888 ... failed
///   any other number ... paid
///
/// Nothing is logged and nothing is kept.
/// </summary>
public sealed class PracticeProvider : IMobileMoneyProvider
{
    public string Name => "Practice";

    public Task<ProviderAnswer> ChargeAsync(string secretKey, MobileMoneyRequest request, string email, CancellationToken ct)
        => Task.FromResult(new ProviderAnswer(MobileMoneyStatus.Pending, null, "Practice: no real money."));

    /// <summary>
    /// The outcome depends only on the phone number and the time since CreatedAt, so repeated polls
    /// of the same request always agree.
    /// </summary>
    public Task<ProviderAnswer> CheckAsync(string secretKey, MobileMoneyRequest request, CancellationToken ct)
    {
        // Read off the clock every time rather than stored, so a cashier who closes the
        // screen part way through still comes back to the same answer when the page polls again.
        var waited = DateTimeOffset.UtcNow - request.CreatedAt;

        // Short enough that a walkthrough sees a result, long enough that the screen and
        // its tick both have something to do in the meantime.
        var settleAfter  = TimeSpan.FromSeconds(6);

        // This needs a Reference of at least six characters, otherwise the range throws.
        var reference = $"PRACTICE-{request.Reference[^6..]}";

        // 0977777777 is the customer who never answers the prompt.
        if (request.Phone == "0977777777")
            return Task.FromResult(waited < TimeSpan.FromMinutes(1)
                ? new ProviderAnswer(MobileMoneyStatus.Pending, null)
                : new ProviderAnswer(MobileMoneyStatus.Failed, reference,
                    "The customer did not answer in time."));

        // Every number except the never-answering one waits at least six seconds before settling.
        if (waited < settleAfter)
            return Task.FromResult(new ProviderAnswer(MobileMoneyStatus.Pending, null));

        // These numbers all fail after the wait. Any other number succeeds at the full request
        // amount in ZMW.
        var failure = request.Phone switch
        {
            "0972222222"                  => "Wrong PIN.",
            "0973333333"                  => "Invalid amount.",
            "0974444444"                  => "The payment is not valid.",
            "0975555555"                  => "Not enough money in the customer's account.",
            "0976666666" or "0978888888"  => "The payment failed.",
            _                             => (string?)null,
        };

        return Task.FromResult(failure is null
            ? new ProviderAnswer(MobileMoneyStatus.Successful, reference, null, request.Amount, "ZMW")
            : new ProviderAnswer(MobileMoneyStatus.Failed, reference, failure));
    }
}
