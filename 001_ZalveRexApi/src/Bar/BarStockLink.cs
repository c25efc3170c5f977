namespace ZalveRex.Api.Bar;

/// <summary>Links a product to the source product its stock is drawn from.</summary>
public sealed class BarStockLink
{
    public Guid ProductId { get; set; }

    /// <summary>
    /// Deleting a source product is refused while any link draws from it; deleting the linked
    /// product removes the link.
    /// </summary>
    public Guid SourceProductId { get; set; }

    /// <summary>How many units of the product one source unit yields.</summary>
    public decimal UnitsPerSource { get; set; }
}
