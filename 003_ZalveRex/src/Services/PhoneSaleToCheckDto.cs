namespace ZalveRex.Services;

/// <summary>A phone sale that still needs checking.
/// PhoneReceipt is the phone's own receipt number; Number is the server's;
/// ServedBy may be null.</summary>
public sealed record PhoneSaleToCheckDto(
    Guid Id, long Number, string PhoneReceipt, string PhoneName, string? ServedBy,
    DateTimeOffset CreatedAt, decimal Total, string Flags);
