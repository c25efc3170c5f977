/*
 * Formats promo data for display: the record turns optional performer, giveaway and schedule
 * fields into ready-made text, and each Has flag is true just when its text is non-empty.
 * Repeating promos describe their weekday bitmask through BarDays, which names common masks and
 * otherwise lists the set days with Monday first.
 */
namespace ZalveRex.Services;

public sealed record QrPromoDto(Guid Id, string Title, string Detail,
    DateTimeOffset StartsAt, DateTimeOffset EndsAt,
    int RepeatDays = 0, string? StartTime = null, string? EndTime = null,
    DateTimeOffset? NextAt = null,
    int? GiveawayCount = null,
    IReadOnlyList<QrGiveawayItemDto>? GiveawayItems = null,
    int? GiveawayLeft = null,
    IReadOnlyList<QrPerformerDto>? Performers = null)
{
    /// <summary>
    /// A performer's role is added in brackets only when it is non-empty, so a named DJ reads as
    /// "Name (DJ)".
    /// </summary>
    public string PerformersText =>
        Performers is { Count: > 0 }
            ? "🎤 " + string.Join(", ", Performers.Select(p => p.Role is { Length: > 0 } r ? $"{p.Name} ({r})" : p.Name)) + ": customers can tip them while it's on"
            : "";
    public bool HasPerformers => PerformersText.Length > 0;
    /// <summary>
    /// The text needs both a count and at least one item; a count of 0 still yields text.
    /// </summary>
    public string GiveawayText =>
        GiveawayCount is { } n && GiveawayItems is { Count: > 0 }
            ? $"🎁 First {n} get a free {string.Join(" or ", GiveawayItems.Select(i => i.Name))}, each night"
            : "";
    public bool HasGiveaway => GiveawayText.Length > 0;

    public string WhenText
    {
        get
        {
            // Any nonzero mask takes the repeating form, and a null NextAt reads as on now.
            if (RepeatDays != 0)
                return $"Every {BarDays.Describe(RepeatDays)}, {StartTime}–{EndTime}"
                       + (NextAt is { } at ? $"  ·  next {at.ToLocalTime():ddd d MMM}" : "  ·  on now");
            var start = StartsAt.ToLocalTime();
            var end = EndsAt.ToLocalTime();
            // An end on today's date shows only its time.
            var until = end.Date == DateTime.Today ? end.ToString("HH:mm") : end.ToString("ddd d MMM HH:mm");
            return start <= DateTimeOffset.Now ? $"Showing now, until {until}" : $"From {start:ddd HH:mm} until {until}";
        }
    }
}

/// <summary>
/// The days a repeating promo carries: every bit is one weekday, Sunday first.
/// </summary>
public static class BarDays
{
    public static readonly string[] Short = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
    /// <summary>
    /// For example, 10 has bits 1 and 3 set and gives "Mon, Wed"; 62 is bits 1–5, and 65 is bits 0
    /// and 6.
    /// </summary>
    public static string Describe(int days) => days switch
    {
        62 => "Mon-Fri",
        65 => "weekends",
        127 => "every day",
        _ => string.Join(", ", Order().Where(d => (days & (1 << d)) != 0).Select(d => Short[d])),
    };
    /// <summary>
    /// Sunday, bit 0, is listed last.
    /// </summary>
    public static IEnumerable<int> Order() => [1, 2, 3, 4, 5, 6, 0];
}
