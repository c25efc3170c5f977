namespace ZalveRex.Services;

/// <summary>The shop's identity, together with what its licence allows.</summary>
public sealed class BusinessProfile(string name, string businessType)
{
    public string Name { get; set; } = name;

    public string? ShopName { get; set; }
    public byte[]? Logo { get; set; }

    // Read from the licence: what the shop's plan includes, and how many shops it may run.
    public IReadOnlyCollection<string> Features { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The limit starts at one shop until a licence is applied, and can only be changed through
    /// ApplyLicence.
    /// </summary>
    public int MaxShops { get; private set; } = 1;

    /// <summary>
    /// The check is a plain Contains on the feature list, so codes must match exactly as the
    /// licence gives them.
    /// </summary>
    public bool HasFeature(string code) => Features.Contains(code);

    // Fired when a licence is applied, so views built earlier can rebuild from the new feature list.
    public event EventHandler? FeaturesChanged;

    /// <summary>Takes the features and shop limit from a licence check.</summary>
    public void ApplyLicence(LicenceStatusDto status)
    {
        // A licence with no feature list leaves the shop with no features rather than a null
        // collection.
        Features = status.Features ?? Array.Empty<string>();
        MaxShops = status.MaxShops;
        // The event fires after both Features and MaxShops are set, so handlers read the new
        // values.
        FeaturesChanged?.Invoke(this, EventArgs.Empty);
    }

    public string BusinessType { get; } = businessType;
}

/// <summary>App-wide settings about the kind of business and how the till behaves.</summary>
public static class BusinessRules
{
    // The account's business type.
    public static string BusinessType { get; set; } = "";

    // Whether quotations are offered.
    public static bool QuotationsEnabled { get; set; } = true;

    // Whether the shop's plan lets it sell on customer credit; assumed until a licence check says otherwise.
    public static bool CustomerCreditAllowed { get; set; } = true;

    // The tax programme picked in Settings.
    public static string TaxStatus { get; set; } = TaxStatuses.NotSet;

    // Whether tax is shown: for VAT-registered shops, and while no programme has been picked.
    public static bool ShowsTax => TaxStatus is TaxStatuses.Vat or TaxStatuses.NotSet;

    // True when the shop's focus is food.
    public static bool FoodFirst => BarFocus is BarFocuses.Food;

    // The focus the shop picked in Settings.
    public static string BarFocus { get; set; } = BarFocuses.Drinks;
}

/// <summary>What a shop serving both food and drinks mostly sells.</summary>
public static class BarFocuses
{
    public const string Drinks = "Drinks";
    public const string Food = "Food";
    public const string Both = "Both";

    // Value and label for each choice.
    public static readonly (string Value, string Label)[] Choices =
    {
        (Drinks, "Mostly drinks: a bar that also sells food"),
        (Food, "Mostly food: a restaurant that also sells drinks"),
        (Both, "Food and drinks about the same")
    };
}

/// <summary>The till's words for a tab: a food-first shop says order, every other shop says tab.</summary>
public static class BarWords
{
    /// <summary>
    /// Each word is worked out again on every read, so a change of focus in Settings takes effect
    /// without a restart.
    /// </summary>
    public static string Tab => BusinessRules.FoodFirst ? "order" : "tab";
    public static string TabTitle => BusinessRules.FoodFirst ? "Order" : "Tab";
    public static string Tabs => BusinessRules.FoodFirst ? "Orders" : "Tabs";
    public static string OpenTabs => BusinessRules.FoodFirst ? "Open orders" : "Open tabs";
    public static string SendToTab => BusinessRules.FoodFirst ? "Send order" : "Send to tab";
    public static string NewTabDetails => BusinessRules.FoodFirst ? "New order, details, split" : "New tab, details, split";
    public static string NoOpenTabs => BusinessRules.FoodFirst
        ? "No open orders. Open one with New order, or send the items to a new order."
        : "No open tabs. Open one with New tab, or send an order to a new tab.";
    public static string TapATab => BusinessRules.FoodFirst
        ? "Tap an order. Double-click one to add to it straight away."
        : "Tap a tab. Double-click one to order for it straight away.";
    public static string ChooseATab => BusinessRules.FoodFirst ? "Choose an order" : "Choose a tab";
    public static string PayTab => BusinessRules.FoodFirst ? "Pay order" : "Pay tab";
    public static string OrderForThisTab => BusinessRules.FoodFirst ? "Add to this order" : "Order for this tab";
    public static string NoOpenTabsShort => BusinessRules.FoodFirst ? "No open orders." : "No open tabs.";
}

/// <summary>The tax programmes a shop can be on. NotSet means none has been picked yet.</summary>
public static class TaxStatuses
{
    /// <summary>
    /// These values are compared as strings in BusinessRules.ShowsTax, so renaming one changes
    /// which shops see tax.
    /// </summary>
    public const string NotSet = "NotSet";
    public const string NotRegistered = "NotRegistered";
    public const string TurnoverTax = "TurnoverTax";
    public const string Vat = "Vat";

    // Value and label for each choice.
    public static readonly (string Value, string Label)[] Choices =
    {
        (Vat, "VAT registered: VAT is charged on products (16%, zero-rated or exempt)"),
        (TurnoverTax, "Turnover tax: we pay 5% of our sales to ZRA; no tax on receipts"),
        (NotRegistered, "Not registered for tax: no tax on receipts"),
    };
}
