using ZalveRex.Licensing;

namespace ZalveRex.Api.Licensing;

/// <summary>What a signed licence says, once <see cref="LicenceCodec"/> has checked its signature.</summary>
public sealed record LicenceDocument(
    Guid InstallationId,
    LicenceKind Kind,
    DateTimeOffset ValidUntil,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? UpdatesUntil,
    string PlanName,
    string CustomerName,
    int MaxShops,
    int MaxTills,
    IReadOnlyList<LicenceFeature>? Features = null);

/// <summary>
/// An add-on the licence unlocks, by the code the client tests (e.g. "picture-window").
/// Until ends it; BusinessTypes, when given, limits it to those business types.
/// </summary>
public sealed record LicenceFeature(string Code, DateTimeOffset? Until = null, IReadOnlyList<string>? BusinessTypes = null);
