using System.Globalization;
using System.Net.Http;

namespace ZalveRex.Services;

/// <summary>
/// One report in the on-screen Y-report catalog. Must match the API's ReportDto.
/// </summary>
public sealed record ReportInfoDto(string Key, string Title, string Description, bool UsesPeriod,
    IReadOnlyList<string>? Filters = null, bool ClientRendered = false)
{
    /// <summary>
    /// Filters is a list of plain strings, so the match is exact and case-sensitive; a null list
    /// means the report offers no category filter.
    /// </summary>
    public bool HasCategoryFilter => Filters?.Contains("category") == true;
    public bool HasReasonFilter => Filters?.Contains("reason") == true;
}

/// <summary>A header column — must match the API's ReportTableColumnDto.</summary>
public sealed record ReportColumnDto(string Header, string Align, float Width);

/// <summary>One row — must match the API's ReportRowDto (Style: null/subtotal/total).</summary>
public sealed record ReportRowDto(IReadOnlyList<string> Cells, string? Style);

/// <summary>
/// A server-rendered report table — must match the API's ReportTableDto. The desktop draws it
/// in a native grid; the printed PDF is the very same data.
/// </summary>
public sealed record ReportTableDto(string Key, string Title, string Period,
    IReadOnlyList<ReportColumnDto> Columns, IReadOnlyList<ReportRowDto> Rows, IReadOnlyList<string> Notes);

/// <summary>
/// Desktop client for the server-rendered Y-reports (GET /api/reports): the full catalog and one
/// table rendered by the API — the same data both the on-screen view and the PDF use.
/// </summary>
public sealed class ReportsApiClient
{
    /// <summary>
    /// The HttpClient is supplied by the caller and is never disposed here, so one instance can be
    /// shared across clients.
    /// </summary>
    private readonly HttpClient _http;
    public ReportsApiClient(HttpClient http) => _http = http;

    /// <summary>The full report catalog — the Y-report button builds its menu from this.</summary>
    public Task<List<ReportInfoDto>?> GetCatalogAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<ReportInfoDto>>(_http, "reports/catalog", ct);

    /// <summary>One report as a table, rendered by the API.</summary>
    public Task<ReportTableDto?> GetTableAsync(string key, DateTimeOffset? from, DateTimeOffset? to,
        Guid? categoryId = null, Guid? productId = null, string? reason = null, string? shop = null,
        bool groupByShop = false, CancellationToken ct = default)
    {
        // The kiosk's local offset, so the server buckets days and months in the shop's own time.
        var offsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
        // Parameters passed as null are presumably left out of the query by ApiJson.Url, so unset
        // filters never reach the server as empty values. GroupByShop is sent only when true.
        var url = ApiJson.Url($"reports/table/{Uri.EscapeDataString(key)}",
            ("from", from.HasValue ? Iso(from.Value) : null),
            ("to", to.HasValue ? Iso(to.Value) : null),
            ("utcOffsetMinutes", offsetMinutes.ToString(CultureInfo.InvariantCulture)),
            ("categoryId", categoryId?.ToString()),
            ("productId", productId?.ToString()),
            ("reason", reason),
            ("shop", shop),
            ("groupByShop", groupByShop ? "true" : null));
        // The key is escaped into the path, so a key containing a slash or space still addresses
        // one report.
        return ApiJson.GetAsync<ReportTableDto>(_http, url, ct);
    }

    /// <summary>Round-trip ("o") keeps the offset so the server buckets dates in the caller's time.</summary>
    private static string Iso(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both bounds are required here, unlike the table endpoint, and keep their own offsets via
    /// Iso.
    /// </summary>
    public Task<SalesSummaryDto?> GetSalesSummaryAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default) =>
        ApiJson.GetAsync<SalesSummaryDto>(_http, ApiJson.Url(
            "reports/sales-summary", ("from", Iso(from)), ("to", Iso(to))), ct);

    /// <summary>
    /// The list is always capped at 20 products; the server decides the ordering.
    /// </summary>
    public Task<List<TopProductDto>?> GetTopProductsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default) =>
        ApiJson.GetAsync<List<TopProductDto>>(_http, ApiJson.Url(
            "reports/top-products", ("from", Iso(from)), ("to", Iso(to)), ("limit", "20")), ct);

    /// <summary>
    /// Balances take no period or offset, so the result does not depend on the kiosk's time zone.
    /// </summary>
    public Task<List<CustomerBalanceDto>?> GetCustomerBalancesAsync(CancellationToken ct = default) =>
        ApiJson.GetAsync<List<CustomerBalanceDto>>(_http, "reports/customer-balances", ct);
}
