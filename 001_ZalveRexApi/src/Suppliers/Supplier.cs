/*
 * Holds a supplier's identity, contact and address details, optional credit limit and notes, an
 * active flag and a creation time, plus length-limit constants for its text fields.
 */
namespace ZalveRex.Api.Suppliers;

/// <summary>
/// A vendor the shop buys from.
/// </summary>
public sealed class Supplier
{
    public const int NameMaxLength = 200;
    public const int FieldMaxLength = 100;
    public const int PhoneMaxLength = 50;
    public const int EmailMaxLength = 200;
    public const int NotesMaxLength = 1000;

    public Guid Id { get; set; }
    /// <summary>
    /// Name is the only non-nullable text field and starts empty.
    /// </summary>
    public string Name { get; set; } = "";
    public string? ContactName { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? Township { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public decimal? CreditLimit { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// New instances start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
}
