/*
 * Records linking a product to a source product with a units-per-source ratio; both save fields
 * are nullable.
 */
using System;

namespace ZalveRex.Api.Bar;

public sealed record StockLinkResponse(
    Guid ProductId, string ProductName,
    Guid SourceProductId, string SourceProductName, decimal UnitsPerSource);

public sealed record SaveStockLinkRequest(Guid? SourceProductId, decimal? UnitsPerSource);
