using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Contracts;

using System.Collections.Generic;

/// <summary>
/// The kinds of business a till can be set up for.
///
/// These strings are exactly the stored values, and nothing more.
/// </summary>
public static class BusinessTypes
{
    public const string AutoShop = "AutoShop";
    public const string Supermarket = "Supermarket";
    public const string BarRestaurant = "BarRestaurant";
    public const string Pharmacy = "Pharmacy";

    /// <summary>
    /// Only Supermarket and Pharmacy count as retail; AutoShop and BarRestaurant do not.
    /// </summary>
    public static bool IsRetail(string type) => type is Supermarket or Pharmacy;
}

/// <summary>
/// Whether first-run setup has been done, and what it recorded about the business.
/// </summary>
public sealed record SetupStatusDto(
    bool IsConfigured,
    string? BusinessName,
    string? BusinessType,
    string? CurrencyCode,
    string? Phone = null,
    string? Town = null,
    bool QuotationsEnabled = true,
    bool CustomerCreditAllowed = true,
    /// <summary>"NotVatRegistered", "VatRegistered" or "NotSet".</summary>
    string TaxStatus = "NotSet",
    /// <summary>What a bar or restaurant mainly serves
    /// (<c>BarFocus.Drinks</c>/<c>BarFocus.Food</c>/<c>BarFocus.Both</c>).</summary>
    string BarFocus = "Drinks");

/// <summary>
/// What the first-run wizard sends: the business, where it is, and the services it asked for.
/// Phone and Town are printed on receipts, invoices and reports.
/// </summary>
public sealed record CompleteSetupDto(
    string BusinessName,
    string BusinessType,
    string Phone,
    string Town,
    /// <summary>The services the business asked for.</summary>
    IReadOnlyList<string> RequestedServices,
    /// <summary>"NotVatRegistered", "VatRegistered", or null for no answer yet.</summary>
    string? TaxStatus = null,
    /// <summary>Whether this business takes orders from customers over the phone.
    /// Off by default.</summary>
    bool PhoneSalesEnabled = false,
    /// <summary>What a bar or restaurant mainly serves
    /// (<c>BarFocus.Drinks</c>/<c>BarFocus.Food</c>/<c>BarFocus.Both</c>); <c>null</c> for a
    /// business that is not asked.</summary>
    string? BarFocus = null);
