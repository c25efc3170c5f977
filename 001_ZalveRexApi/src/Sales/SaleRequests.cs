namespace ZalveRex.Api.Sales;

/// <summary>One payment as the client's PaymentDto sends it.</summary>
public sealed record PaymentRequest(
    string? Method,
    decimal? Amount,
    string? Reference,
    bool? BookingDeposit = null,
    Guid? MobileMoneyRequestId = null);

/// <summary>One line as the client's SaleLineDto sends it; UnitPrice only from a sales phone.</summary>
public sealed record SaleLineRequest(
    Guid? ProductId,
    decimal? Quantity,
    decimal? Discount,
    Guid? TabLineId = null,
    bool? HappyHour = null,
    bool? RoomCharge = null,
    decimal? RoomChargeAmount = null,
    Guid? JobCardLineId = null,
    IReadOnlyList<Guid>? Choices = null,
    string? Note = null,
    decimal? UnitPrice = null);

public sealed record TakeawayRequest(string? Name, string? Phone);

/// <summary>The client reads <c>error</c>.</summary>
public sealed record ApiErrorDto(string Error);
