namespace ZalveRex.Api.Business;

/// <summary>The kind of business this install runs. Everything downstream is selected by it.</summary>
/// <remarks>
/// Autoshop is 0 so that every existing row - which are all autoshops - needs no backfill.
/// Do not move values.
/// </remarks>
public enum BusinessType
{
    /// <summary>
    /// Validation and the rules that follow branch on this value, as AutoPartRules.Validate does
    /// for AutoShop.
    /// </summary>
    AutoShop = 0,
    Supermarket = 1,
    BarRestaurant = 2,   // the middle option: produce sales like a shop, prepares food and drink like a venue
    Pharmacy = 3,
}

/// <summary>Whether the business charges VAT - recorded rather than implied.</summary>
public enum TaxStatus
{
    /// <summary>
    /// 0 is the default, so a business that never chose stays NotSet and not Vat.
    /// </summary>
    NotSet = 0,
    NotRegistered = 1,
    TurnoverTax = 2,
    Vat = 3,
}

/// <summary>Where the bar's centre of gravity sits.</summary>
public enum BarFocus
{
    /// <summary>
    /// Values are stored numbers; keep them as they are.
    /// </summary>
    Drinks = 0,
    Food = 1,
    Both = 2,
}
