using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

// A shop's row in the branch, for the fiscal/supply shop dropdown.
public sealed record ShopBranchDto(Guid ShopId, string Shop, string BranchId);

// What the fiscal/supply settings screen reads and writes.
public sealed record FiscalSettingsDto(
    string Mode, string? Tpin, string? BranchId, string? VsdcUrl, string? DeviceSerial,
    string SdcId, string? MrcNo, DateTimeOffset? InitializedAt, List<ShopBranchDto> Shops,
    DateTimeOffset? CodesUpdatedAt = null);

/// <summary>
/// Pending, Failed and SignedToday are counts; OldestPendingAt is null when nothing is queued.
/// </summary>
public sealed record FiscalStatusDto(
    string Mode, int Pending, int Failed, int SignedToday, DateTimeOffset? OldestPendingAt,
    string? LastError, int StockWaiting = 0, string? StockError = null);

// One selectable code; Text is what the dropdown shows.
public sealed record FiscalCodeDto(string Code, string Name)
{
    /// <summary>
    /// Two spaces separate code and name, so a code "B" named "Exempt" shows as "B  Exempt".
    /// </summary>
    public string Text => $"{Code}  {Name}";
}

// Reported by a manual code pull, so the cashier sees what changed instead of guessing.
public sealed record CodesRefreshDto(int Codes, int ItemClasses, DateTimeOffset UpdatedAt);
