/*
 * Records exchanged with the admin UI for fiscal setup: a settings response holding device
 * identifiers and per-shop branch assignments, a save request whose fields may all be null, and a
 * receipt queue summary with pending, failed, signed and stock counts.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Fiscal;

/// <summary>Fiscal settings returned to the admin UI.</summary>
public sealed record FiscalSettingsResponse(
    string Mode,
    string? Tpin,
    string? BranchId,
    string? VsdcUrl,
    string? DeviceSerial,
    string? SdcId,
    string? MrcNo,
    DateTimeOffset? InitializedAt,
    IReadOnlyList<ShopBranchResponse> Shops,
    DateTimeOffset? CodesUpdatedAt = null);

/// <summary>
/// One entry per shop in FiscalSettingsResponse.Shops, pairing its ID and name with an optional
/// BranchId.
/// </summary>
public sealed record ShopBranchResponse(Guid ShopId, string Shop, string? BranchId);

/// <summary>Save settings.</summary>
public sealed record SaveFiscalSettingsRequest(
    string? Mode,
    string? Tpin,
    string? BranchId,
    string? VsdcUrl,
    string? DeviceSerial,
    IReadOnlyList<ShopBranchRequest>? Shops);

/// <summary>
/// Shop entry in SaveFiscalSettingsRequest.Shops, where BranchId may be null.
/// </summary>
public sealed record ShopBranchRequest(
    [Required] Guid ShopId,
    string? BranchId);

/// <summary>Fiscal receipt queue overview shown on the admin page.</summary>
public sealed record FiscalStatusResponse(
    string Mode,
    int Pending,
    int Failed,
    int SignedToday,
    DateTimeOffset? OldestPendingAt,
    string? LastError,
    int StockWaiting = 0,
    string? StockError = null);
