namespace ZalveRex.Api.Sales;

/// <summary>One line of a <see cref="Sale"/>, with the product's name, SKU and tax copied at the time of sale.</summary>
public sealed class SaleLine
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public bool IsService { get; set; }

    /// <summary>The options picked, as text.</summary>
    public string? Choices { get; set; }

    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    public string? TaxName { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
}
