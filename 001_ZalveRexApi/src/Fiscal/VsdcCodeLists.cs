namespace ZalveRex.Api.Fiscal;

/// <summary>The device's code and item classification lists together.</summary>
public sealed record VsdcCodeLists(IReadOnlyList<FiscalCode> Codes, IReadOnlyList<FiscalItemClass> ItemClasses);
