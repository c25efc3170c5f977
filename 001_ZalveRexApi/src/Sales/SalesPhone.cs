namespace ZalveRex.Api.Sales;

/// <summary>
/// A business tablet allowed to sell in the field outside a shop. One per
/// device.
///
/// The device keeps a secret; the server keeps only its hash.
/// </summary>
public sealed class SalesPhone
{
    /// <summary>
    /// Length limits on Name and DeviceId.
    /// </summary>
    public const int NameMaxLength = 60;
    public const int DeviceIdMaxLength = 64;

    public Guid Id { get; set; }

    /// <summary>The phone's number.</summary>
    public int Number { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Identifies the device installation.</summary>
    public string? DeviceId { get; set; }

    /// <summary>Hash of the device's secret. The secret itself lives on the
    /// device.</summary>
    public string KeyHash { get; set; } = "";

    /// <summary>Where the phone was paired.</summary>
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    /// <summary>The phone's own shop, if any.</summary>
    public Guid? ShopId { get; set; }

    /// <summary>
    /// New phones start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset PairedAt { get; set; }

    /// <summary>
    /// Null until the phone has been seen after pairing.
    /// </summary>
    public DateTimeOffset? LastSeenAt { get; set; }
}

/// <summary>
/// A user who has signed in to a phone. A phone may be signed in by more
/// than one user, so the fact lives on its own row instead of a column on
/// the device.
/// </summary>
public sealed class SalesPhoneUser
{
    public Guid PhoneId { get; set; }

    public Guid UserId { get; set; }

    /// <summary>
    /// One row per phone and user pair; this holds the most recent sign-in, not a history.
    /// </summary>
    public DateTimeOffset LastSignInAt { get; set; }
}
