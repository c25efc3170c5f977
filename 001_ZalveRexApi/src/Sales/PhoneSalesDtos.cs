using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Sales;

/// <summary>
/// The phone-sales settings, as the web app sees them. <c>From</c> / <c>To</c> are
/// strings (<c>HH:mm</c>, or empty for "all day") — that is what an <c>&lt;input
/// type="time"&gt;</c> carries.
/// </summary>
public sealed record PhoneSalesSettingsDto(
    bool Enabled,
    string From,
    string To,
    int RadiusMetres,
    int PriceHours);

/// <summary>One enrolled sales phone, Admin's list. Paired by device id, so no user.</summary>
public sealed record SalesPhoneResponse(
    Guid Id,
    int Number,
    string Name,
    bool IsActive,
    DateTimeOffset PairedAt,
    DateTimeOffset? LastSeenAt,
    string ShopName);

/// <summary>The till's last point of life, for the web app.</summary>
public sealed record PhoneSalesTillResponse(string? Name, DateTimeOffset? LastSeenAt);

/// <summary>A sale the till wants Admin to know about.</summary>
public sealed record PhoneSaleToCheckResponse(
    Guid Id,
    long Number,
    string PhoneReceipt,
    string PhoneName,
    string ServedBy,
    DateTimeOffset CreatedAt,
    decimal Total,
    string Flags);

/// <summary>Everything the Kuza Simu page shows, in one call.</summary>
public sealed record PhoneSalesResponse(
    PhoneSalesSettingsDto Settings,
    IReadOnlyList<SalesPhoneResponse> Phones,
    IReadOnlyList<PhoneSalesTillResponse> Tills,
    int SalesToday,
    decimal TotalToday,
    IReadOnlyList<PhoneSaleToCheckResponse> ToCheck);
