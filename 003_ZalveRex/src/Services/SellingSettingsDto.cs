namespace ZalveRex.Services;

/// <summary>The sales behaviours shown on the shop's Selling Settings screen.
/// BarFocus names the tab of the Sell bar that is selected first ("Drinks" by default).</summary>
public sealed record SellingSettingsDto(
    bool StopSalesWhenOutOfStock,
    bool QuotationsEnabled = true,
    bool CustomerCreditAllowed = true,
    bool CashiersMayReturn = false,
    int ReturnDays = 30,
    string TaxStatus = "NotSet",
    string? Message = null,
    string BarFocus = "Drinks");
