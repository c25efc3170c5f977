namespace ZalveRex.Api.Fiscal;

/// <summary>
/// A tax category with its rate and tax code.
/// </summary>
public sealed record TaxCodeResponse(Guid TaxCategoryId, string Name, decimal RatePercent, string? ZraTaxCode);

/// <summary>
/// Item classification codes for one product; ItemClassCode stays null until it is set, and the unit
/// codes and ZraItemCode may be null.
/// </summary>
public sealed record ItemCodeResponse(
    Guid ProductId,
    long ProductNumber,
    string Name,
    string? Category,
    string? ItemClassCode,
    string? PackagingUnitCode,
    string? QuantityUnitCode,
    string? ZraItemCode);
