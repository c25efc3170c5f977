namespace ZalveRex.Api.Fiscal;

/// <summary>One item a taxpayer registers with the device.</summary>
/// <param name="Update">false = registerItem (a new item), true = updateItem.</param>
public sealed record FiscalItemRegistration(
    string ItemCode, string ItemClassCode, bool IsService, string Name,
    string PackagingUnitCode, string QuantityUnitCode, string ZraTaxCode, string? Barcode,
    decimal Price, bool Update);
