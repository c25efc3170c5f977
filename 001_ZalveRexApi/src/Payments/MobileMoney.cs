namespace ZalveRex.Api.Payments;

/// <summary>What a shop sees. The secret key itself is never returned,
/// only a hint of it.</summary>
public sealed record MobileMoneySettingsDto(
    bool Enabled,
    string Provider,
    string Email,
    bool HasKey,
    string? KeyHint,
    bool IsTestMode,
    bool TestMode = false,
    bool IsPractice = false);

/// <summary>Save body. SecretKey is optional on save.</summary>
public sealed record SaveMobileMoneySettingsRequest(
    bool Enabled,
    string Provider,
    string Email,
    string? SecretKey,
    bool? TestMode = null);

/// <summary>Collect-money body: the customer's wallet number, the
/// network, and an optional amount.</summary>
public sealed record StartMobileMoneyRequest(
    string Phone,
    string Network,
    decimal? Amount);

/// <summary>Stored mobile-money payment request.</summary>
public sealed class MobileMoneyRequest
{
    /// <summary>
    /// One row per collection attempt; Status moves as the provider is checked.
    /// </summary>
    public Guid Id { get; set; }
    public string Reference { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Network { get; set; } = "";
    /// <summary>
    /// Set even though StartMobileMoneyRequest.Amount may be null.
    /// </summary>
    public decimal Amount { get; set; }
    public MobileMoneyStatus Status { get; set; }
    /// <summary>
    /// The provider's own id, null until the provider gives one.
    /// </summary>
    public string? ProviderReference { get; set; }
    public string? Message { get; set; }
    public Guid? ShopId { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Null until the payment is linked to a sale.
    /// </summary>
    public Guid? SaleId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Last status check; CompletedAt is set only once the attempt ends.
    /// </summary>
    public DateTimeOffset? CheckedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
