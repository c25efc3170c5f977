namespace ZalveRex.Api.Sales;

/// <summary>Money taken for a sale; a refund is negative and points at its return.</summary>
public sealed class SalePayment
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Sale? Sale { get; set; }
    public Guid? ShopId { get; set; }
    public Guid? UserId { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
    public Guid? ReturnId { get; set; }
}
