namespace ZalveRex.Api.Bar;

/// <summary>
/// What the bar has done with one of a venue's QR-ordering orders in the cloud — numbered for the screens, credited to a tab,
/// marked for who's to bring what, and as drinks and food get to its guest. The
/// orders themselves stay in the cloud: this is the venue's own part of one.
/// </summary>
public sealed class QrOrderStaff
{
    /// <summary>Longest message a waiter may leave for the guest.</summary>
    public const int MoreDrinksMaxLength = 120;

    /// <summary>The key, taken from the cloud's. No foreign key — the order's lifetime belongs to the cloud.</summary>
    public Guid OrderId { get; set; }

    /// <summary>The number the screens show for the order, e.g. <c>5</c>.</summary>
    public int Number { get; set; }

    /// <summary>The tab it's credited to. Null until it's taken.</summary>
    public Guid? TabId { get; set; }

    /// <summary>Which round on the tab.</summary>
    public int? Round { get; set; }

    /// <summary>Where the drinks are to come to. Null means wherever there's a bartender.</summary>
    public Guid? ServingPointId { get; set; }

    /// <summary>Who's to give the drinks out — null is any bartender.</summary>
    public Guid? BartenderUserId { get; set; }

    /// <summary>Who's bringing them to the guest — null until one's claimed it.</summary>
    public Guid? WaiterUserId { get; set; }

    /// <summary>Who gave the drinks out.</summary>
    public Guid? GivenByUserId { get; set; }

    /// <summary>Taken from the cloud's.</summary>
    public DateTimeOffset TakenAt { get; set; }

    /// <summary>Who's put the drinks out.</summary>
    public Guid? DrinksByUserId { get; set; }

    /// <summary>The serving point the drinks were put out from, for the screens.</summary>
    public Guid? DrinksPointId { get; set; }

    /// <summary>Drinks marked done.</summary>
    public DateTimeOffset? DrinksAt { get; set; }

    /// <summary>A short word from a waiter for the guest, shown on the guest's card.</summary>
    public string? MoreDrinksFrom { get; set; }

    /// <summary>Who marked the food done.</summary>
    public Guid? FoodByUserId { get; set; }

    /// <summary>Food marked done.</summary>
    public DateTimeOffset? FoodAt { get; set; }

    /// <summary>Marked given to the guest.</summary>
    public DateTimeOffset? DoneAt { get; set; }
}
