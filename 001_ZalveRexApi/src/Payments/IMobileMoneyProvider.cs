namespace ZalveRex.Api.Payments;

/// <summary>
/// How the app talks to a mobile money company. Nothing outside this package knows which
/// company it is talking to, which is what lets another provider be added without a
/// change anywhere else.
/// </summary>
public interface IMobileMoneyProvider
{
    /// <summary>The provider's name.</summary>
    string Name { get; }

    /// <summary>Starts a charge. The customer still has to approve it on their phone.</summary>
    Task<ProviderAnswer> ChargeAsync(string secretKey, MobileMoneyRequest request, string email, CancellationToken ct);

    /// <summary>What did the charge end up as?</summary>
    Task<ProviderAnswer> CheckAsync(string secretKey, MobileMoneyRequest request, CancellationToken ct);
}
