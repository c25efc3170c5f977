/*
 * Records for reading and saving selling settings.
 */
namespace ZalveRex.Api.Business;

/// <summary>
/// Unset fields default to no cashier returns, 30 return days, a NotSet tax status and a Drinks
/// focus.
/// </summary>
public sealed record SellingSettingsResponse(
    bool StopSalesWhenOutOfStock,
    bool QuotationsEnabled,
    bool CustomerCreditAllowed,
    bool CashiersMayReturn = false,
    int ReturnDays = 30,
    string TaxStatus = "NotSet",
    string? Message = null,
    string BarFocus = "Drinks");

/// <summary>
/// Every field is nullable, so a request can carry any subset of the settings.
/// </summary>
public sealed record SaveSellingSettingsRequest(
    bool? StopSalesWhenOutOfStock,
    bool? QuotationsEnabled = null,
    bool? CustomerCreditAllowed = null,
    bool? CashiersMayReturn = null,
    int? ReturnDays = null,
    string? TaxStatus = null,
    string? BarFocus = null);
