/*
 * Records carrying kitchen orders and happy-hour settings, with read-only properties derived from
 * their string and numeric fields; SaveHappyHourDto holds the same editable happy-hour fields as
 * HappyHourDto, without Id.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Services;

// ----------------
// Data Transfer Objects (DTOs)
// ----------------

// DTOs for the kitchen display board.
public sealed record KitchenOrderDto(
    Guid Id,
    long Number,
    string Kind,
    string Title,
    string CustomerName,
    string Phone,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadyAt,
    DateTimeOffset? ServedAt,
    int? Round,
    string CreatedBy,
    IReadOnlyList<KitchenLineDto> Lines,
    string? CollectedBy = null)
{
    /// <summary>
    /// Exact, case-sensitive string matches, so a status in any other spelling leaves all three
    /// flags false.
    /// </summary>
    public bool IsCooking => Status == "Cooking";
    public bool IsReady => Status == "Ready";
    public bool IsServed => Status == "Served";
    public bool IsTakeaway => Kind == "Takeaway";
}

// DTO for happy hour pricing.
public sealed record HappyHourDto(
    Guid Id,
    string Name,
    int Days,
    string StartTime,
    string EndTime,
    decimal DiscountPercent,
    IReadOnlyList<Guid> CategoryIds,
    bool IsActive)
{
    /// <summary>
    /// Recomputed on every read from Days; nothing is cached.
    /// </summary>
    public string DaysText => BarDays.Describe(Days);
    /// <summary>
    /// "0.##" drops trailing zeros, so 15.50 gives "15.5% off" and 20 gives "20% off".
    /// </summary>
    public string Summary => $"{DiscountPercent:0.##}% off, {DaysText} {StartTime}-{EndTime}";
}

// DTO to save/update a happy hour record.
public sealed record SaveHappyHourDto(
    string Name,
    int Days,
    string StartTime,
    string EndTime,
    decimal DiscountPercent,
    IReadOnlyList<Guid> CategoryIds,
    bool IsActive);
