/*
 * Holds the business's one settings row, a read of that row, and the check of its contact fields.
 * GetAsync fetches row SingletonId without change tracking and copies a chosen set of columns into
 * a new object, so every property it does not copy keeps its initializer default in the result.
 * ValidateContact trims phone and town, records problems in the caller's dictionary keyed by
 * field, and returns the trimmed values either way.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Business;

/// <summary>
/// The answers given when the business is set up, in one row. There is no
/// "account"; the device holds one business and this row describes it.
/// </summary>
public sealed class BusinessSettings
{
    public const int SingletonId = 1;
    public const int DefaultReturnDays = 30;

    /// <summary>
    /// Starts at SingletonId, so a freshly built instance already points at the one row.
    /// </summary>
    public int Id { get; set; } = SingletonId;

    public string BusinessName { get; set; } = "";
    public const int BusinessNameMaxLength = 200;

    public int PhoneSalesFrom { get; set; } = 360;
    public int PhoneSalesTo { get; set; } = 1320;

    public int PhoneSalesRadius { get; set; } = 300;

    public int PhoneSalesPriceHours { get; set; } = 24;

    // How many waiter orders one waiter may have in flight at a time.
    public int WaiterOrderLimit { get; set; } = 3;

    // How many minutes an order may wait between ready and handed over.
    public int HandoverMinutes { get; set; } = 5;

    public string CurrencyCode { get; set; } = "ZMW";

    public static readonly IReadOnlyList<string> ServiceNames =
        ["OwnerApp", "CloudBackup", "OwnerAppAnywhere"];

    public BusinessType BusinessType { get; set; }
    public string? Phone { get; set; }
    public string? Town { get; set; }
    public const int PhoneMaxLength = 32;
    public const int TownMaxLength = 100;
    public string? PhoneAddress { get; set; }
    public const int PhoneAddressMaxLength = 300;

    public string? RequestedServices { get; set; }
    public const int RequestedServicesMaxLength = 200;

    public bool StopSalesWhenOutOfStock { get; set; }

    public bool HideQuotations { get; set; }

    public bool NoCustomerCredit { get; set; }

    public bool CashiersMayReturn { get; set; }

    /// Whole days; null = unlimited.
    public int? ReturnDays { get; set; }

    public TaxStatus TaxStatus { get; set; }

    public bool ChargesProductTax => TaxRules.ChargesProductTax(TaxStatus);

    /// <summary>
    /// Stored as the negative flag, so its default of false leaves quotations on;
    /// CustomerCreditAllowed below works the same way.
    /// </summary>
    public bool QuotationsEnabled => !HideQuotations;

    public bool CustomerCreditAllowed => !NoCustomerCredit;

    public bool PhoneSalesEnabled { get; set; }

    public bool MobileMoneyEnabled { get; set; }
    public string? MobileMoneyProvider { get; set; }
    public string? MobileMoneySecret { get; set; }
    public string? MobileMoneyEmail { get; set; }
    public bool MobileMoneyTestMode { get; set; }

    public BarFocus BarFocus { get; set; }

    public ZalveRex.Api.Staff.TipMode TipMode { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public byte[]? Logo { get; set; }
    public string? LogoContentType { get; set; }

    public byte[]? QrBanner { get; set; }
    public string? QrBannerContentType { get; set; }

    /// <summary>
    /// Returns null when row 1 does not exist. The projection copies only the listed columns, so
    /// fields such as PhoneSalesEnabled, Logo and the mobile money settings come back as false or
    /// null whatever the row holds, and WaiterOrderLimit comes back as 3.
    /// </summary>
    public static Task<BusinessSettings?> GetAsync(DaltanoDbContext db, CancellationToken cancellationToken) =>
        db.BusinessSettings.AsNoTracking().Where(s => s.Id == SingletonId)
            .Select(s => new BusinessSettings
            {
                Id = s.Id,
                BusinessName = s.BusinessName,
                BusinessType = s.BusinessType,
                Phone = s.Phone,
                Town = s.Town,
                RequestedServices = s.RequestedServices,
                TipMode = s.TipMode,
                BarFocus = s.BarFocus,
                StopSalesWhenOutOfStock = s.StopSalesWhenOutOfStock,
                HideQuotations = s.HideQuotations,
                NoCustomerCredit = s.NoCustomerCredit,
                CashiersMayReturn = s.CashiersMayReturn,
                TaxStatus = s.TaxStatus,
                ReturnDays = s.ReturnDays,
                CurrencyCode = s.CurrencyCode,
                CreatedAt = s.CreatedAt,
            })
            .FirstOrDefaultAsync(cancellationToken);

    /// The contact check: returns the trimmed values, or fills in one entry per
    /// offending field. Phone: 9–15 digits, with only spaces, parentheses, plus
    /// and minus signs besides. Town: required, max 100.
    public static (string Phone, string Town) ValidateContact(string? phone, string? town, IDictionary<string, string[]> errors)
    {
        var p = (phone ?? "").Trim();
        var t = (town ?? "").Trim();
        // char.IsDigit counts any Unicode decimal digit. For example, "+260 977 123 456" is 16
        // characters with 12 digits and only allowed separators, so it passes, while "977 123 45"
        // has 8 digits and fails.
        var digits = p.Count(char.IsDigit);

        // The empty case is tested first, so a blank phone gets the required message rather than
        // the format one. Each assignment replaces any entry already under that key.
        if (p.Length == 0)
            errors["phone"] = ["Phone number is required."];
        else if (digits < 9 || digits > 15 || p.Length > PhoneMaxLength
            || p.Any(c => !char.IsDigit(c) && !(c is ' ' or '(' or ')' or '+' or '-')))
            errors["phone"] = ["Enter a phone number such as 0977 123 456 or +260 977 123 456."];

        // Length is measured after trimming, so surrounding spaces never count toward
        // TownMaxLength.
        if (t.Length == 0)
            errors["town"] = ["Town is required."];
        else if (t.Length > TownMaxLength)
            errors["town"] = [$"Town must be at most {TownMaxLength} characters."];

        // The trimmed values come back even when entries were added, so the caller must check the
        // dictionary before using them.
        return (p, t);
    }
}

// The client sends { type, image }.
public sealed record UploadLogoRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("type")] string? ContentType,
    [property: System.Text.Json.Serialization.JsonPropertyName("image")] string? Base64Data);
public sealed record BusinessContactResponse(string BusinessName, string BusinessType, string Phone, string Town);
