namespace ZalveRex.Api.Reports;

/// <summary>One row of a top-products ranking.</summary>
public sealed record TopProductResponse(Guid ProductId, string? Sku, string Name, decimal Quantity, decimal Total);
