/*
 * Immutable record types carry QR ordering data: settings, performers, performer tip state, owed
 * tips and order lines with display helpers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// Every member has a default, so callers can set just the fields they need.
/// </summary>
public sealed record QrSettingsDto(bool? OrderingOpen = null, double? Latitude = null, double? Longitude = null, int? RadiusMeters = null, bool? BlockWithoutLocation = null, bool ClearLocation = false, bool? DjTips = null, string? PerformerTips = null);
public sealed record QrPerformerDto(Guid UserId, string Name, string Role);
public sealed record QrPerformerStateDto(Guid UserId, string Name, bool AcceptsTips, string MobileMoney);
public sealed record OwedTipDto(Guid Id, Guid UserId, string Name, decimal Amount, string Method, DateTimeOffset ReceivedAt, string Note, DateTimeOffset? PaidOutAt);
public sealed record QrOrderLineDto(Guid ProductId, string Name, decimal Quantity, decimal UnitPrice, string Note, bool Food = false)
{
    /// <summary>
    /// The 0.### format drops trailing zeros, so Quantity 2.50 and Name Beer give "2.5 × Beer".
    /// </summary>
    public string Text => $"{Quantity:0.###} × {Name}";
    public string Mark => Food ? "🍽" : "🍺";
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}
