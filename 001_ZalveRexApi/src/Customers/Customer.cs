using System;

namespace ZalveRex.Api.Customers;

/// <summary>
/// A person or organisation that buys on credit. The customer's outstanding balance is NOT a
/// stored column; it is computed when the customer is returned.
/// </summary>
public sealed class Customer
{
    /// <summary>
    /// Length limits for the text fields, kept as constants so validation and column sizes can
    /// share one value.
    /// </summary>
    public const int NameMaxLength = 200;
    public const int PhoneMaxLength = 50;
    public const int EmailMaxLength = 200;
    public const int NotesMaxLength = 1000;

    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// New customers start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; }
}
