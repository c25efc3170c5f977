namespace ZalveRex.Licensing;

/// <summary>One QR-ordering token — its cloud URL and register area.</summary>
public sealed record QrPlaceOut(Guid PosTableId, string Label, string? Area, string Token, string? Url, bool IsActive);

/// <summary>The menu to publish to the cloud's customer ordering page.</summary>
public sealed record QrPublishRequest(
    string? BusinessName, string MenuHash, QrMenu Menu, IReadOnlyList<QrPlaceIn> Places,
    string? Logo = null, string? Banner = null);

/// <summary>One location for the cloud's QR-ordering page.</summary>
public sealed record QrPlaceIn(Guid PosTableId, string Label, string? Area);

/// <summary>The latest customer page state from cloud.</summary>
/// <param name="MenuHash">Hash of the menu currently shown to customers.</param>
/// <param name="Places">Every location with its token and whether it is active.</param>
/// <param name="Images">Menu image keys mapped to hosted URLs.</param>
/// <param name="DjTips">Whether customers get the optional DJ dedication/tip.</param>
/// <param name="PerformerTips">Performer tip mode — <c>Off</c> by default.</param>
public sealed record QrShopState(
    bool OrderingOpen, bool HasLocation, double? Latitude, double? Longitude, int RadiusMeters,
    bool BlockWithoutLocation, string? MenuHash, IReadOnlyList<QrPlaceOut> Places,
    IReadOnlyDictionary<string, string>? Images = null, bool DjTips = true, string? PerformerTips = "Off");
