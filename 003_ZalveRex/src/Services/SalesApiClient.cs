/*
 * Typed client for a sales HTTP API over an injected HttpClient. Each method maps one sale,
 * payment or return operation to a relative route and passes it, with a cancellation token, to the
 * shared ApiJson helpers. Reads go through ApiJson.GetAsync and return nullable results. Writes go
 * through ApiJson.PostAsync with the request body. The records carry sale summaries, returnable
 * lines and refund reasons.
 */
namespace ZalveRex.Services;

public sealed record SaleSummaryDto(
    Guid Id, long Number, DateTimeOffset CreatedAt, string? CustomerName,
    decimal Total, decimal Paid, decimal Balance, string PaymentStatus)
{
    /// <summary>
    /// Converts the stored offset time to this machine's time zone, then formats it with the
    /// current culture's short date and time pattern ("g"), so the same sale can read differently
    /// on different machines and cultures.
    /// </summary>
    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}

public sealed class SalesApiClient
{
    private readonly HttpClient http;
    public SalesApiClient(HttpClient http) { this.http = http; }

    public Task<SaleDto> CreateSaleAsync(CreateSaleDto sale, CancellationToken ct = default) =>
        ApiJson.PostAsync<SaleDto>(http, "sales", sale, ct);

    /// <summary>
    /// Both filters become query pairs: customerId as text when given, and unpaidOnly as "true"
    /// when set; either one gets a null value otherwise.
    /// </summary>
    public Task<List<SaleSummaryDto>?> GetSalesAsync(Guid? customerId = null, bool unpaidOnly = false,
        CancellationToken ct = default) =>
        ApiJson.GetAsync<List<SaleSummaryDto>>(http,
            ApiJson.Url("sales", ("customerId", customerId?.ToString()), ("unpaidOnly", unpaidOnly ? "true" : null)), ct);

    public Task<SaleDto?> GetSaleAsync(Guid id, CancellationToken ct = default) =>
        ApiJson.GetAsync<SaleDto>(http, $"sales/{id}", ct);

    /// <summary>
    /// Looks a sale up by its numeric Number rather than its Guid Id.
    /// </summary>
    public Task<SaleDto?> GetSaleByNumberAsync(long number, CancellationToken ct = default) =>
        ApiJson.GetAsync<SaleDto>(http, $"sales/by-number/{number}", ct);

    public Task<SaleDto> AddPaymentAsync(Guid saleId, PaymentDto payment, CancellationToken ct = default) =>
        ApiJson.PostAsync<SaleDto>(http, $"sales/{saleId}/payments", payment, ct);

    public Task<ReturnableSaleDto?> GetReturnableAsync(Guid saleId, CancellationToken ct = default) =>
        ApiJson.GetAsync<ReturnableSaleDto>(http, $"sales/{saleId}/returnable", ct);

    /// <summary>
    /// A return is created under its sale's route, but GetReturnAsync fetches a single return from
    /// the top-level returns route by the return's own id.
    /// </summary>
    public Task<ReturnDto> CreateReturnAsync(Guid saleId, CreateReturnDto request,
        CancellationToken ct = default) =>
        ApiJson.PostAsync<ReturnDto>(http, $"sales/{saleId}/returns", request, ct);

    public Task<List<ReturnSummaryDto>?> GetSaleReturnsAsync(Guid saleId,
        CancellationToken ct = default) =>
        ApiJson.GetAsync<List<ReturnSummaryDto>>(http, $"sales/{saleId}/returns", ct);

    public Task<ReturnDto?> GetReturnAsync(Guid id, CancellationToken ct = default) =>
        ApiJson.GetAsync<ReturnDto>(http, $"returns/{id}", ct);
}

/// <summary>One sold quantity/service line with its sold/returned/remaining counts.</summary>
public sealed record ReturnableLineDto(
    Guid SaleLineId, Guid ProductId, string? Sku, string ProductName, bool IsService,
    decimal Sold, decimal Returned, decimal Remaining,
    decimal UnitPrice, decimal Discount, decimal LineTotal, decimal ReturnedValue);

/// <summary>One selectable refund reason.</summary>
public sealed record ReturnReasonDto(string Code, string Name);
