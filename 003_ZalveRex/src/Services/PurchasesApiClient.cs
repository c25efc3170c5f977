/*
 * Typed client for the purchase endpoints of an HTTP API, plus the records it sends and receives.
 * PurchasesApiClient turns each call into a relative URL, with query pairs built by ApiJson.Url,
 * and hands it to the ApiJson GET, POST or PUT helper along with the shared HttpClient and
 * cancellation token.
 */
namespace ZalveRex.Services;

/// <summary>
/// Request body shared by CreatePurchaseAsync and UpdatePurchaseAsync; Version may be null.
/// </summary>
public sealed record SavePurchaseDto(
    Guid SupplierId,
    DateTimeOffset PurchaseDate,
    string Reference,
    string Note,
    IReadOnlyList<PurchaseLineRequestDto> Lines,
    uint? Version);

public sealed record LastCostDto(
    decimal? SupplierUnitCost,
    DateTimeOffset? SupplierDate,
    decimal? AnyUnitCost,
    string AnySupplierName,
    DateTimeOffset? AnyDate);

public sealed record BuyingPriceDto(
    Guid SupplierId,
    string SupplierName,
    decimal LastUnitCost,
    DateTimeOffset LastPurchaseDate,
    long LastPurchaseNumber,
    decimal LowestUnitCost,
    int TimesBought)
{
    /// <summary>LastPurchaseDate formatted as yyyy-MM-dd in local time, for direct display.</summary>
    public string LastDateText => LastPurchaseDate.ToLocalTime().ToString("yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The primary-constructor HttpClient is the only state, captured and reused by every call.
/// </summary>
public sealed class PurchasesApiClient(HttpClient http)
{
    /// <summary>
    /// For the flag, false passes null rather than "false", so only true is given as a value; a
    /// supplierId Guid is formatted with the default ToString form.
    /// </summary>
    public Task<List<PurchaseSummaryDto>> GetPurchasesAsync(
        string? search = null,
        Guid? supplierId = null,
        bool unpaidOnly = false,
        CancellationToken ct = default) =>
        ApiJson.GetAsync<List<PurchaseSummaryDto>>(http,
            ApiJson.Url("purchases",
                ("search", search),
                ("supplierId", supplierId?.ToString()),
                ("unpaidOnly", unpaidOnly ? "true" : null)),
            ct)!;

    /// <summary>
    /// The trailing ! only silences nullable warnings and has no runtime effect, so a null from
    /// GetAsync reaches the caller unchanged; the same holds for every method here.
    /// </summary>
    public Task<PurchaseDto> GetPurchaseAsync(Guid id, CancellationToken ct = default) =>
        ApiJson.GetAsync<PurchaseDto>(http, $"purchases/{id}", ct)!;

    public Task<PurchaseDto> CreatePurchaseAsync(SavePurchaseDto purchase, CancellationToken ct = default) =>
        ApiJson.PostAsync<PurchaseDto>(http, "purchases", purchase, ct)!;

    public Task<PurchaseDto> UpdatePurchaseAsync(Guid id, SavePurchaseDto purchase, CancellationToken ct = default) =>
        ApiJson.PutAsync<PurchaseDto>(http, $"purchases/{id}", purchase, ct)!;

    public Task<List<OftenBoughtDto>> GetOftenBoughtAsync(Guid supplierId, CancellationToken ct = default) =>
        ApiJson.GetAsync<List<OftenBoughtDto>>(http,
            ApiJson.Url("purchases/often-bought", ("supplierId", supplierId.ToString())),
            ct)!;

    public Task<List<RunningLowDto>> GetRunningLowAsync(Guid supplierId, CancellationToken ct = default) =>
        ApiJson.GetAsync<List<RunningLowDto>>(http,
            ApiJson.Url("purchases/running-low", ("supplierId", supplierId.ToString())),
            ct)!;

    /// <summary>
    /// The supplier is optional: a null supplierId passes a null value for that pair, while
    /// productId is always given.
    /// </summary>
    public Task<LastCostDto> GetLastCostAsync(Guid productId, Guid? supplierId, CancellationToken ct = default) =>
        ApiJson.GetAsync<LastCostDto>(http,
            ApiJson.Url("purchases/last-cost",
                ("productId", productId.ToString()),
                ("supplierId", supplierId?.ToString())),
            ct)!;

    /// <summary>All suppliers that have sold this product.</summary>
    public Task<List<BuyingPriceDto>> GetBuyingPricesAsync(Guid productId, CancellationToken ct = default) =>
        ApiJson.GetAsync<List<BuyingPriceDto>>(http, $"products/{productId}/buying-prices", ct)!;
}

public sealed record AccountParty(Guid Id, string Name, string? Phone, bool IsActive, decimal Balance);
