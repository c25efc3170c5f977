namespace ZalveRex.Api.Licensing;

/// <summary>
/// The status of the licence on this device.
/// </summary>
public sealed record LicenceStatusResponse(
    string State,
    string Kind,
    string PlanName,
    string CustomerName,
    int MaxShops,
    int MaxTills,
    DateTimeOffset? ValidUntil,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? UpdatesUntil,
    int? DaysLeft,
    bool IsReadOnly,
    string Message,
    Guid InstallationId,
    bool HasKey,
    string KeyHint,
    DateTimeOffset? LastCheckAt,
    string? LastCheckError,
    IReadOnlyList<string>? Features = null);
