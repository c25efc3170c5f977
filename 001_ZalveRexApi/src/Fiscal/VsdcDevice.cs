namespace ZalveRex.Api.Fiscal;

/// <summary>The fiscal device as reported by its initialisation info.</summary>
public sealed record VsdcDevice(string SdcId, string MrcNo, string TaxpayerName, string BranchName, bool AlreadyInitialized);
