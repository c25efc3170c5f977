/*
 * Immutable records carrying request data, compared by value.
 */
namespace ZalveRex.Api.Bar;

public sealed record QrDjCollectRequest(string Method);

/// <summary>
/// On and Name are required; the other three default to null.
/// </summary>
public sealed record QrDjOnRequest(
    bool On,
    string Name,
    string? MobileMoney = null,
    int? BackInMinutes = null,
    int? PresenceMinutes = null);
