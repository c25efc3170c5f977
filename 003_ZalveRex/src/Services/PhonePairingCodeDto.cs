namespace ZalveRex.Services;

/// <summary>A code for pairing a new phone, and the time it expires.</summary>
public sealed record PhonePairingCodeDto(string Code, DateTimeOffset ExpiresAt);
