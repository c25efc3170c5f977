namespace ZalveRex.Api.Bar;

/// <summary>A discount rule active on chosen weekdays between a start and an end time.</summary>
public sealed class HappyHour
{
    public const int NameMaxLength = 80;

    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Weekday bit mask, one bit per <see cref="DayOfWeek"/>; all seven days by default.</summary>
    public int Days { get; set; } = 127;

    /// <summary>
    /// A start not before the end makes the window span midnight; see BarPricing.IsActive.
    /// </summary>
    public TimeOnly StartTime { get; set; }

    public TimeOnly EndTime { get; set; }

    /// <summary>
    /// A value of zero or below makes the rule inactive regardless of IsActive.
    /// </summary>
    public decimal DiscountPercent { get; set; }

    /// <summary>The categories the rule applies to. Empty means every product.</summary>
    public List<Guid> CategoryIds { get; set; } = [];

    /// <summary>
    /// Only active rules are loaded by BarPricing.ActiveRulesAsync.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The bit for one weekday in <see cref="Days"/>.</summary>
    public static int DayBit(DayOfWeek day) => 1 << (int)day;
}
