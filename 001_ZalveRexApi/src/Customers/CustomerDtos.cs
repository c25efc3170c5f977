/*
 * Records carrying customer data outward with a balance, save input with an optional active flag,
 * and a payment's result with its per-sale allocations.
 */
using System;
using System.Collections.Generic;

namespace ZalveRex.Api.Customers;

/// <summary>
/// Holds Customer's fields except CreatedAt, plus a Balance value.
/// </summary>
public sealed record CustomerResponse(
    Guid Id,
    string Name,
    string? Phone,
    string? Email,
    string? Notes,
    bool IsActive,
    decimal Balance);

/// <summary>
/// IsActive is nullable, unlike Customer.IsActive, so a request can omit it.
/// </summary>
public sealed record SaveCustomerRequest(
    string Name,
    string? Phone,
    string? Email,
    string? Notes,
    bool? IsActive);

/// <summary>One sale within a payment, and how much was applied to it.</summary>
public sealed record PaymentAllocationResponse(Guid SaleId, long SaleNumber, decimal Amount, decimal BalanceAfter);

/// <summary>
/// Allocations holds the per-sale parts of Amount.
/// </summary>
public sealed record CustomerPaymentResponse(
    Guid CustomerId,
    string CustomerName,
    string Method,
    decimal Amount,
    string? Reference,
    DateTimeOffset ReceivedAt,
    decimal BalanceBefore,
    decimal BalanceAfter,
    IReadOnlyList<PaymentAllocationResponse> Allocations);
