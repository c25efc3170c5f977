namespace ZalveRex.Services;

/// <summary>A shop's phone sales settings: whether they are enabled, the From/To values,
/// the radius in metres a phone may be from the shop, and the price age in hours.</summary>
public sealed record PhoneSalesSettingsDto(bool Enabled, string From, string To, int RadiusMetres, int PriceHours);
