/*
 * Immutable request and response records for recording tips, paying them out and reading or saving
 * a staff tip mode, with MaxLength attributes bounding the string inputs.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Staff;

/// <summary>
/// Every parameter has a default, so a caller may omit any of them; Method then falls back to
/// "cash" and the others to null.
/// </summary>
public sealed record RecordTipRequest(
    decimal?             Amount    = null,
    [MaxLength(32)] string Method  = "cash",
    Guid?                SaleId    = null,
    [MaxLength(256)] string? Note  = null);

public sealed record TipResponse(
    Guid           Id,
    Guid           UserId,
    string         Name,
    decimal        Amount,
    string         Method,
    DateTimeOffset ReceivedAt,
    string?        Note,
    DateTimeOffset? PaidOutAt);

public sealed record PayOutTipsRequest(
    IReadOnlyList<Guid> TipIds);

public sealed record StaffSettingsResponse(string TipMode);

public sealed record SaveStaffSettingsRequest(
    [MaxLength(16)] string TipMode);

public sealed record MethodTotal(string Method, decimal Amount);
