/*
 * Records one received lot of a product, with its expiry date, the amount received and the amount
 * still left.
 */
namespace ZalveRex.Api.Pharmacy;

public sealed class ProductBatch
{
    public const int NumberMaxLength = 50;
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ShopId { get; set; }
    public string? BatchNumber { get; set; }
    public DateOnly ExpiryDate { get; set; }
    public decimal ReceivedQuantity { get; set; }
    /// <summary>
    /// Quantity is what remains and is kept at zero or above by a database check. ReceivedQuantity
    /// has no such check.
    /// </summary>
    public decimal Quantity { get; set; }
    public Guid? PurchaseId { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
}
