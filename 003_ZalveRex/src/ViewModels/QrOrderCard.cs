using System.Windows.Media;
using ZalveRex.Documents;
using ZalveRex.Services;
using SWMedia = System.Windows.Media;

namespace ZalveRex.ViewModels;

/// <summary>
/// One order placed from a QR code, as its card on the screen shows it.
/// </summary>
public sealed class QrOrderCard
{
    /// <summary>
    /// Both extras are optional, so a card can be built from the order alone; the payment and
    /// warning lines then stay empty.
    /// </summary>
    public QrOrderCard(QrOrderDto order,
        DateTimeOffset? leftUnpaidBefore = null,
        QrOrderStaffDto? staff = null)
    {
        Order = order;
        LeftUnpaidBefore = leftUnpaidBefore;
        Staff = staff;
    }

    public QrOrderDto Order { get; }

    /// <summary>Who ordered, and how their bill stands.
    ///     Null when that is not known.</summary>
    public QrOrderStaffDto? Staff { get; }

    public string WhoText => Staff?.Text ?? "";

    /// <summary>How the bill stands, or empty when
    ///     that is not known.</summary>
    public string PaymentText => Staff?.Payment switch
    {
        "Paid" => "Paid",
        "Free" => "Free",
        "PartPaid" => $"K {Staff!.Paid:N2} paid, K {Staff.Due:N2} to pay",
        "NotPaid" => "Not paid",
        "LeftUnpaid" => "Left without paying",
        _ => "",
    };

    public bool HasPayment => PaymentText.Length > 0;

    /// <summary>
    /// Any payment state not listed, and a missing Staff, falls to "Warn", so only Paid, Free and
    /// LeftUnpaid get a firm tone.
    /// </summary>
    public string PaymentTone => Staff?.Payment switch
    {
        "Paid" or "Free" => "Good",
        "LeftUnpaid" => "Bad",
        _ => "Warn",
    };

    public bool HasWho => !string.IsNullOrEmpty(WhoText);

    /// <summary>When this phone last left a bill unpaid,
    ///     or null. The order still appears; this only
    ///     adds a warning.</summary>
    public DateTimeOffset? LeftUnpaidBefore { get; }

    /// <summary>
    /// Shown as day and short month in local time, e.g. "4 Mar".
    /// </summary>
    public string WarningText => LeftUnpaidBefore is { } at
        ? $"This phone left without paying before ({at.ToLocalTime():d MMM}). Ask for payment first?"
        : "";

    public string Heading => $"#{Order.Number}  {Order.Place}";

    /// <summary>Says when the order is a free giveaway.</summary>
    public string GiveawayText => Order.Giveaway switch
    {
        null => "",
        var name => "🎁 Free: " + name + " giveaway",
    };

    public bool IsGiveaway => Order.Giveaway is not null;

    /// <summary>True when the order carries anything for the
    /// DJ, so the card can say so before anything is collected.</summary>
    public bool HasDjMoney => Order.DjTotal > 0;

    /// <summary>How much it is, and that collecting it is what
    /// carries it to the DJ.</summary>
    public string DjMoneyText =>
        $"🎧 + K {Order.DjTotal:N2} for the DJ: collect it with the bill";

    /// <summary>Where it is from and how long it has waited.</summary>
    public string SubText => string.Join(
        "  ·  ",
        new[]
        {
            Order.CustomerName,
            Minutes(Order.CreatedAt),
            Order.TabNumber is { } t
                ? $"{BarWords.TabTitle} {t}"
                : null,
        }
        .Where(s => !string.IsNullOrEmpty(s)));

    public string TotalText => $"K {Order.Total:N2}";

    /// <summary>True when the customer sent a note with the order.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Order.Note);

    /// <summary>
    /// The distance is added only when one was sent; "Unclear" goes to km at 1000 m and above,
    /// "AtBar" always shows metres.
    /// </summary>
    public string LocationText => Order.Location switch
    {
        "AtBar" when Order.DistanceMeters is { } m => $"At the bar ({m} m)",
        "AtBar" => "At the bar",
        "Unclear" when Order.DistanceMeters is { } m =>
            "Location unclear (about " + Distance(m) + ")",
        "Unclear" => "Location unclear",
        "NotShared" => "No location shared",
        _ => "Location not checked",
    };

    /// <summary>
    /// Each get builds a new frozen brush; freezing lets it be shared and keeps WPF from tracking
    /// it for changes.
    /// </summary>
    public SWMedia.Brush LocationBrush => Order.Location switch
    {
        "AtBar" => Freeze(SWMedia.Color.FromRgb(0x16, 0xA3, 0x4A)),
        "Unclear" => Freeze(SWMedia.Color.FromRgb(0xD9, 0x77, 0x06)),
        _ => Freeze(SWMedia.Color.FromRgb(0x6B, 0x72, 0x80)),
    };

    public bool IsPending => Order.Status == "Pending";

    /// <summary>
    /// A mixed order runs drinks through Status and food through FoodStatus as two separate tracks.
    /// </summary>
    public bool IsMixed => Order is { HasFood: true, HasDrinks: true };

    /// <summary>
    /// A mixed order stays live after its drinks are served while the food is still not served.
    /// </summary>
    public bool IsLive => Order.Status is "Accepted" or "Making" or "OnTheWay"
                          || IsMixed && Order.Status == "Served" && Order.FoodStatus is not (null or "Served");

    /// <summary>
    /// Drink orders skip "Making" and go from Accepted straight to OnTheWay, as NextStatus does;
    /// this text has to match that move.
    /// </summary>
    public string NextText => Order.Status switch
    {
        "Accepted" when Order.HasDrinks && IsMixed => "Drinks: on their way",
        "Accepted" when Order.HasDrinks && !IsMixed => "On its way",
        "Accepted" => "Being made",
        "Making" when IsMixed => "Drinks: on their way",
        "Making" => "On its way",
        "OnTheWay" when IsMixed => "Drinks: served",
        "OnTheWay" => "Served",
        _ => "",
    };

    /// <summary>The kitchen's next move for a mixed order.</summary>
    public string? FoodNextStatus => IsMixed && Order.Status is not ("Pending" or "Declined" or "Expired")
        ? Order.FoodStatus switch { "Cooking" => "Ready", "Ready" => "Served", _ => null }
        : null;

    public string FoodNextText => FoodNextStatus switch
    {
        "Ready" => "Food: ready",
        "Served" => "Food: served",
        _ => "",
    };

    /// <summary>
    /// Null means there is no further drinks step, e.g. Pending, Served, Declined or Expired.
    /// </summary>
    public string? NextStatus => Order.Status switch
    {
        "Accepted" when Order.HasDrinks => "OnTheWay",
        "Accepted" => "Making",
        "Making" => "OnTheWay",
        "OnTheWay" => "Served",
        _ => null,
    };

    /// <summary>
    /// Pending, declined and expired orders have no separate food and drink progress to show.
    /// </summary>
    public bool ShowParts => IsMixed && !IsPending
                             && Order.Status is not ("Declined" or "Expired");

    public string DrinksStateText => "🍺 Drinks: " + Order.Status switch
    {
        "Served" => Order.DrinksServedAt is { } at ? $"served {at.ToLocalTime():HH:mm}" : "served",
        "OnTheWay" => "on their way",
        _ => "accepted",
    };

    public bool DrinksDone => Order.Status == "Served";

    public string FoodStateText
    {
        get
        {
            // Minutes cooking is counted from acceptance and held at 0 or more, so clock skew
            // never shows a negative number.
            var tag = Order.FoodStatus switch
            {
                "Served" => "served",
                "Ready" when Order.FoodReadyAt is { } r =>
                    $"ready since {r.ToLocalTime():HH:mm}",
                "Ready" => "ready",
                _ => "cooking" + (Order.AcceptedAt is { } a
                    ? $" {Math.Max(0, (int)(DateTimeOffset.Now - a).TotalMinutes)} min"
                    : ""),
            };
            // Say the kitchen's own number too, until the food is served:
            // if the kitchen printer missed the ticket or its code did not
            // scan, staff can still read it off the screen against the plate.
            var num = Order.KitchenNumber is { } n && Order.FoodStatus != "Served"
                ? $"  ·  kitchen #{n}" : "";
            return "🍽 Food: " + tag + num;
        }
    }

    public bool FoodReady => Order.FoodStatus == "Ready";

    public bool FoodDone => Order.FoodStatus == "Served";

    public bool WaitingForFood => IsMixed && DrinksDone && !FoodDone;

    public string StatusText
    {
        get
        {
            // For a mixed order whose parts are not shown on their own,
            // say what is known of the food too rather than collapsing
            // it into the drinks' status.
            var food = !ShowParts
                       && Order is { HasFood: true, HasDrinks: true } o
                       && o.FoodStatus is { } fs && Order.Status != "Pending"
                ? $"  ·  food {fs.ToLowerInvariant()}"
                  + (Order.KitchenNumber is { } kn ? $" (kitchen #{kn})" : "")
                : "";
            return MainStatus + food;
        }
    }

    /// <summary>
    /// Accepted by "till" or "phone" reads "on the ...", any other answerer reads "by ..."; unknown
    /// statuses are shown as they come.
    /// </summary>
    private string MainStatus => Order.Status switch
    {
        "Pending" => "Waiting",
        "Accepted" => "Accepted" + (Order.AnsweredBy is { } by
            ? by.Contains("till") || by.Contains("phone") ? " on the " + by : " by " + by
            : ""),
        "Making" => "Being made",
        "OnTheWay" => "On its way",
        "Served" => "Served",
        "Declined" => "Declined" + (Order.DeclineReason is { } r ? ": " + r : ""),
        "Expired" => "Expired: nobody answered in time",
        _ => Order.Status,
    };

    /// <summary>Nobody has answered a pending order for three minutes.</summary>
    public bool IsLate => IsPending && DateTimeOffset.Now - Order.CreatedAt
        > TimeSpan.FromMinutes(3);

    /// <summary>
    /// Under one minute, or a time in the future, reads "just now".
    /// </summary>
    private static string Minutes(DateTimeOffset since)
    {
        var m = (int)Math.Max(0, (DateTimeOffset.Now - since).TotalMinutes);
        return m < 1 ? "just now" : $"{m} min ago";
    }

    /// <summary>
    /// 1500 gives "1.5 km" and 1000 gives "1 km"; the invariant culture keeps the decimal point
    /// whatever the machine's locale.
    /// </summary>
    private static string Distance(int metres)
        => metres >= 1000
            ? (metres / 1000.0).ToString("0.#",
                System.Globalization.CultureInfo.InvariantCulture) + " km"
            : $"{metres} m";

    private static SolidColorBrush Freeze(SWMedia.Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
