/*
 * Holds the data records for quotations and a small client that forwards create, list and
 * single-quotation requests to the shared ApiJson helpers over an injected HttpClient. The client
 * keeps no state beyond that HttpClient, so calls need no particular order.
 */
using System.Collections.Concurrent;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

public sealed record QuotationDto(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    DateTimeOffset ValidUntil,
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerAddress,
    string? CustomerPhone,
    string? Note,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal TaxTotal,
    IReadOnlyList<QuotationLineResultDto> Lines);

/// <summary>
/// Lighter list-row form of a quotation, carrying only the total and a line count instead of the
/// full lines.
/// </summary>
public sealed record QuotationSummaryDto(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    DateTimeOffset ValidUntil,
    string? CustomerName,
    decimal Total,
    int LineCount)
{
    /// <summary>
    /// Converts to the machine's local time zone before formatting: "g" gives short date plus short
    /// time, while ValidUntilLocal uses "d" for the date alone.
    /// </summary>
    public string CreatedAtLocal => CreatedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    public string ValidUntilLocal => ValidUntil.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
}

public sealed class QuotationsApiClient
{
    private readonly HttpClient _http;

    public QuotationsApiClient(HttpClient http) => _http = http;

    public Task<QuotationDto> CreateAsync(CreateQuotationDto quotation, CancellationToken ct = default)
        => ApiJson.PostAsync<QuotationDto>(_http, "quotations", quotation, ct);

    public Task<List<QuotationSummaryDto>> GetAsync(string? search, CancellationToken ct = default)
        => ApiJson.GetAsync<List<QuotationSummaryDto>>(_http, ApiJson.Url("quotations", ("search", search)), ct);

    /// <summary>
    /// Guid interpolation uses its default hyphenated form in the path.
    /// </summary>
    public Task<QuotationDto> GetByIdAsync(Guid id, CancellationToken ct = default)
        => ApiJson.GetAsync<QuotationDto>(_http, $"quotations/{id}", ct);
}

public sealed record BusinessContactDto(string? BusinessName, string? BusinessType, string? Phone, string? Town);
