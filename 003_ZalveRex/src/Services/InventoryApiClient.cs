/*
 * Defines the records that inventory replies are read into, plus a client that sends every request
 * through the ApiJson helpers on an injected HttpClient. The three reads are GET calls that return
 * lists. RecordMovementAsync posts one stock change and gets back the product id and its resulting
 * on-hand quantity.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Services;

public sealed record InventoryItemDto(
    Guid ProductId, string Sku, string Name, string? CategoryName, string? PartNumber, bool IsActive,
    decimal OnHand, decimal? ReorderLevel)
{
    /// <summary>True when stock has fallen to/below the reorder level (or to zero when none is set).</summary>
    public bool IsLow => OnHand <= (ReorderLevel ?? 0m);
}

public sealed record StockMovementDto(
    Guid Id, string Type, string ReasonName, decimal Quantity, string? Reason, Guid? SaleId, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// "g" gives the current culture's short date and short time, after shifting the timestamp to
    /// the machine's local offset.
    /// </summary>
    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("g");
}

public sealed record StockChangeResultDto(Guid ProductId, decimal OnHand);

public sealed record StockReasonDto(string Code, string Name, int Direction)
{
    /// <summary>
    /// Only the sign of Direction matters: any positive value gives "(stock in)", any negative
    /// value gives "(stock out)", and 0 means the reason can go either way.
    /// </summary>
    public string Display => Direction > 0 ? $"{Name}  (stock in)" : Direction < 0 ? $"{Name}  (stock out)" : $"{Name}  (+ or -)";
}

/// <summary>HTTP client for the inventory + stock-reason endpoints.</summary>
public sealed class InventoryApiClient
{
    private readonly HttpClient _http;
    public InventoryApiClient(HttpClient http) { _http = http; }

    public Task<List<InventoryItemDto>> GetInventoryAsync(string? search, CancellationToken ct = default)
        => ApiJson.GetAsync<List<InventoryItemDto>>(_http, ApiJson.Url("inventory", ("search", search)), ct);

    public Task<List<StockMovementDto>> GetMovementsAsync(Guid productId, CancellationToken ct = default)
        => ApiJson.GetAsync<List<StockMovementDto>>(_http, $"inventory/{productId}/movements", ct);

    public Task<List<StockReasonDto>> GetReasonsAsync(CancellationToken ct = default)
        => ApiJson.GetAsync<List<StockReasonDto>>(_http, "inventory/reasons", ct);

    /// <summary>
    /// The anonymous object's property names, as written, become the request body's field names.
    /// </summary>
    public Task<StockChangeResultDto> RecordMovementAsync(Guid productId, string reasonCode, decimal quantity, string? note, CancellationToken ct = default)
        => ApiJson.PostAsync<StockChangeResultDto>(_http, "inventory/movements", new { productId, reasonCode, quantity, note }, ct);
}
