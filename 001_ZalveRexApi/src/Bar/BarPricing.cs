using ZalveRex.Api.Catalog;
using ZalveRex.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalveRex.Api.Bar;

/// <summary>
/// Where a happy-hour price is decided. Injected rather than static because the window is read in
/// the <b>outlet's</b> local time, taken from <c>Business:TimeZone</c>, not the machine's time zone.
/// </summary>
public sealed class BarPricing
{
    /// <summary>How long after a window closes a line may still be priced under it.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Resolved once at construction; a change to Business:TimeZone needs a new instance.
    /// </summary>
    private readonly TimeZoneInfo _zone;

    public BarPricing(IConfiguration configuration)
    {
        _zone = FindZone(configuration["Business:TimeZone"]);
    }

    /// <summary>The local wall-clock instant for a UTC one — <c>DateTimeKind.Unspecified</c>.</summary>
    public DateTime LocalTime(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, _zone).DateTime;

    /// <summary>
    /// Whether a rule is switched on at a local instant, by day-of-week and time of day.
    ///
    /// A window whose start is not before its end spans midnight: the evening part belongs to the
    /// current day, the early-morning part to the previous day's bit.
    /// </summary>
    public static bool IsActive(HappyHour rule, DateTime local)
    {
        // A zero or negative discount is treated as no rule, so it can never win in HappyPrice.
        if (!rule.IsActive || rule.DiscountPercent <= 0) return false;

        var time = TimeOnly.FromDateTime(local);
        var today = HappyHour.DayBit(local.DayOfWeek);
        // Needed for overnight windows, e.g. 22:00–02:00 at Saturday 01:00 is decided by Friday's
        // bit.
        var yesterday = HappyHour.DayBit(local.AddDays(-1).DayOfWeek);

        // Same-day window: start < end. The start day is just "today".
        if (rule.StartTime < rule.EndTime)
            return (rule.Days & today) != 0 && time >= rule.StartTime && time < rule.EndTime;

        // Overnight window: the morning part belongs to the day before, so yesterday's bit decides it.
        return ((rule.Days & today) != 0 && time >= rule.StartTime)
            || ((rule.Days & yesterday) != 0 && time < rule.EndTime);
    }

    /// <summary>Whether a rule touches this product at all. An empty category list means every product.</summary>
    public static bool AppliesTo(HappyHour rule, Product product)
    {
        if (rule.CategoryIds.Count == 0) return true;
        // A product without a category only matches rules with no category list.
        return product.CategoryId is { } category && rule.CategoryIds.Contains(category);
    }

    /// <summary>
    /// The rules in force now — and, with <paramref name="includeGrace"/>, also those in force
    /// <see cref="Grace"/> ago. Short-circuits when no rule is active at all.
    /// </summary>
    public async Task<List<HappyHour>> ActiveRulesAsync(
        DaltanoDbContext db, DateTimeOffset utcNow, bool includeGrace, CancellationToken ct)
    {
        var rules = await db.HappyHours
            .AsNoTracking()
            .Where(h => h.IsActive)
            .ToListAsync(ct);
        // Nothing to filter, and no time conversion needed.
        if (rules.Count == 0) return rules;

        var now = LocalTime(utcNow);
        // With a 15-minute grace, a rule ending at 19:00 still matches at 19:10 local.
        var earlier = LocalTime(utcNow - Grace);
        return rules.Where(r => IsActive(r, now) || (includeGrace && IsActive(r, earlier))).ToList();
    }

    /// <summary>
    /// The charged price for one product, and the rule that produced it — or null.
    /// </summary>
    /// <remarks>
    /// Rules do not stack: the applicable rule with the biggest discount wins.
    /// </remarks>
    public static (decimal Price, HappyHour Rule)? HappyPrice(Product product, IEnumerable<HappyHour> rules)
    {
        // MaxBy returns the first of equal discounts, so ties resolve by load order.
        var best = rules.Where(r => AppliesTo(r, product))
            .MaxBy(r => r.DiscountPercent);
        if (best is null) return null;
        // E.g. list price 4.50 at 20% off: 4.50 × 80 / 100 = 3.60.
        return (Money.Round(product.UnitPrice * (100 - best.DiscountPercent) / 100), best);
    }

    /// <summary>
    /// The price a line is charged, and whether it is the happy-hour price.
    ///
    /// <paramref name="happyHour"/> false forces the list price; true prices against the rules
    /// including the grace window; null prices against the rules in force now.
    /// </summary>
    public static (decimal Price, bool HappyHour) PriceFor(
        Product product, bool? happyHour, IReadOnlyList<HappyHour> rulesNow, IReadOnlyList<HappyHour> rulesWithGrace) =>
        happyHour == false
            ? (product.UnitPrice, false)
            : HappyPrice(product, happyHour == true ? rulesWithGrace : rulesNow) is { Price: var p }
                ? (p, true)
                : (product.UnitPrice, false);

    /// <summary>
    /// The next local instant at which the rule's end time falls — today's if it is still ahead,
    /// otherwise tomorrow's.
    /// </summary>
    public DateTime EndsAt(HappyHour rule, DateTimeOffset utcNow)
    {
        var local = LocalTime(utcNow);
        var close = local.Date + rule.EndTime.ToTimeSpan();
        // An end equal to the current minute counts as passed, giving tomorrow's instant. The
        // rule's days are not consulted.
        return close > local ? close : close.AddDays(1);
    }

    private static TimeZoneInfo FindZone(string? id)
    {
        // With no configured zone the outlet defaults to Lusaka time; an unknown id falls back to
        // the machine's zone rather than failing startup.
        try { return TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(id) ? "Africa/Lusaka" : id); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }
}
