using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>Customer (debtor/creditor) data as returned by the API.</summary>
public sealed record CustomerDto(
    Guid Id, string Name, string? Phone, string? Email, string? Notes,
    bool IsActive, decimal Balance);

/// <summary>Fields the client sends when creating or editing a customer.</summary>
public sealed record SaveCustomerDto(
    string Name, string? Phone, string? Email, string? Notes, bool IsActive);

/// <summary>
/// The debt / customer-management API surface: listing, creating and editing customers, and
/// receiving payments against them.
/// </summary>
public sealed class CustomersApiClient
{
    /// <summary>
    /// Requests use relative paths such as "customers", so this client needs a BaseAddress, or
    /// HttpClient throws when a request is sent.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The HttpClient is passed in and this class never disposes it, so whoever created it controls
    /// its lifetime and shared settings.
    /// </summary>
    public CustomersApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// Customers from the API. Passing <paramref name="search"/> sends it as the <c>search</c>
    /// query parameter.
    /// </summary>
    public Task<List<CustomerDto>> GetCustomersAsync(string? search = null, CancellationToken ct = default)
        => ApiJson.GetAsync<List<CustomerDto>>(_http, ApiJson.Url("customers", ("search", search)), ct);

    /// <summary>Create a customer.</summary>
    public Task<CustomerDto> CreateCustomerAsync(SaveCustomerDto customer, CancellationToken ct = default)
        => ApiJson.PostAsync<CustomerDto>(_http, "customers", customer, ct)!;

    /// <summary>Edit an existing customer's details.</summary>
    public Task<CustomerDto> UpdateCustomerAsync(Guid id, SaveCustomerDto customer, CancellationToken ct = default)
        => ApiJson.PutAsync<CustomerDto>(_http, $"customers/{id}", customer, ct)!;

    /// <summary>Receive money against a customer.</summary>
    public Task<CustomerPaymentResultDto> ReceivePaymentAsync(Guid customerId, PaymentDto payment, CancellationToken ct = default)
        => ApiJson.PostAsync<CustomerPaymentResultDto>(_http, $"customers/{customerId}/payments", payment, ct)!;
}

/// <summary>One sale's share of a lump payment — maps to the API's <c>PaymentAllocation</c>.</summary>
public sealed record PaymentAllocationDto(
    Guid SaleId, long SaleNumber, decimal Amount, decimal BalanceAfter);

/// <summary>
/// The result of receiving a payment against the debt book — maps to the API's <c>PaymentResult</c>.
/// </summary>
public sealed record CustomerPaymentResultDto(
    Guid CustomerId, string CustomerName, string Method, decimal Amount, string? Reference,
    DateTimeOffset ReceivedAt, decimal BalanceBefore, decimal BalanceAfter,
    IReadOnlyList<PaymentAllocationDto> Allocations);

/// <summary>
/// Values for <c>PaymentDto.Method</c> — kept as plain strings so the UI can hand the API back
/// whatever it received.
/// </summary>
public static class PaymentMethods
{
    /// <summary>
    /// These strings go to the API as they are, so changing the text changes what is sent.
    /// DisplayName also uses Cash and Card as their own labels, so renaming either one changes what
    /// the UI shows.
    /// </summary>
    public const string Cash = "Cash";
    /// <summary>
    /// On screen this reads "Mobile money", while the API gets the value without a space.
    /// </summary>
    public const string MobileMoney = "MobileMoney";
    public const string Card = "Card";
    /// <summary>
    /// On screen this reads "On account". DisplayName returns any value not listed here unchanged,
    /// so a new method from the API still shows its raw value.
    /// </summary>
    public const string Account = "Account";

    /// <summary>Short human label for a method.</summary>
    public static string DisplayName(string method) => method switch
    {
        Cash => Cash,
        MobileMoney => "Mobile money",
        Card => Card,
        Account => "On account",
        _ => method,
    };
}
