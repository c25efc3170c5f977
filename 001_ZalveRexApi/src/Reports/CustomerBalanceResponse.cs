namespace ZalveRex.Api.Reports;

/// <summary>A customer's account balance, with the date of its oldest unpaid sale.</summary>
public sealed record CustomerBalanceResponse(
    Guid CustomerId, string? Name, string? Phone, decimal Balance, DateTimeOffset? OldestUnpaidSale);
