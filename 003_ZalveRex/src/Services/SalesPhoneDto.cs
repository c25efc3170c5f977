namespace ZalveRex.Services;

/// <summary>One sales phone on a shop's Sales Phone screen.
/// LastSeenAt is null when the phone has not been seen yet.</summary>
public sealed record SalesPhoneDto(
    Guid Id, int Number, string Name, bool IsActive, DateTimeOffset? LastSeenAt,
    string ShopName)
{
    /// <summary>The single visible line on the Sales Phone screen.</summary>
    public string Text =>
        $"{Name}  (P{Number})  ·  {ShopName}"
        + (IsActive ? "" : "  ·  switched off")
        + (LastSeenAt is { } seen ? $"  ·  seen {seen.ToLocalTime():d MMM HH:mm}" : "  ·  not seen yet");

    /// <summary>The toggle button reads the change it will make.</summary>
    public string ToggleText => IsActive ? "Switch off" : "Switch on";
}
