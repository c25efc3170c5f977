/*
 * Wraps the suppliers HTTP endpoints: listing with an optional search term, creating and updating
 * suppliers, and posting a payment to one supplier. Each method passes the injected HttpClient, a
 * relative path and any body to an ApiJson helper and returns that task directly; the records here
 * are the request and result shapes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>
/// Request body for both create and update, so an update sends every field again.
/// </summary>
public sealed record SaveSupplierDto(
    string Name,
    string? ContactName,
    string? Phone,
    string? Mobile,
    string? Email,
    string? AddressLine1,
    string? AddressLine2,
    string? Township,
    string? City,
    string? Country,
    decimal? CreditLimit,
    string? Notes,
    bool IsActive);

public sealed record SupplierPaymentAllocationDto(
    Guid PurchaseId,
    long PurchaseNumber,
    decimal Amount,
    decimal BalanceAfter);

public sealed record SupplierPaymentResultDto(
    Guid SupplierId,
    string SupplierName,
    string Method,
    decimal Amount,
    string? Reference,
    DateTimeOffset PaidAt,
    decimal BalanceBefore,
    decimal BalanceAfter,
    IReadOnlyList<SupplierPaymentAllocationDto> Allocations);

public sealed class SuppliersApiClient
{
    private HttpClient _http;

    public SuppliersApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// The search value is given to ApiJson.Url as the query parameter named search.
    /// </summary>
    public Task<List<SupplierDto>> GetSuppliersAsync(string? search = null, CancellationToken ct = default) =>
        ApiJson.GetAsync<List<SupplierDto>>(_http, ApiJson.Url("suppliers", ("search", search)), ct);

    public Task<SupplierDto> CreateSupplierAsync(SaveSupplierDto supplier, CancellationToken ct = default) =>
        ApiJson.PostAsync<SupplierDto>(_http, "suppliers", supplier, ct);

    /// <summary>
    /// The Guid becomes part of the path, selecting which supplier is replaced.
    /// </summary>
    public Task<SupplierDto> UpdateSupplierAsync(Guid id, SaveSupplierDto supplier, CancellationToken ct = default) =>
        ApiJson.PutAsync<SupplierDto>(_http, $"suppliers/{id}", supplier, ct);

    /// <summary>
    /// Posts to the supplier's payments sub-path and returns the balance before and after with its
    /// allocations.
    /// </summary>
    public Task<SupplierPaymentResultDto> PayAsync(Guid supplierId, PaymentDto payment, CancellationToken ct = default) =>
        ApiJson.PostAsync<SupplierPaymentResultDto>(_http, $"suppliers/{supplierId}/payments", payment, ct);
}
