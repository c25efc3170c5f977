using System;
using System.Collections.Generic;

namespace ZalveRex.Services;

/// <summary>One returned line. <see cref="Restock"/> decides whether it goes back into inventory.</summary>
public sealed record ReturnLineDto(
    Guid ProductId, string Sku, string ProductName,
    decimal Quantity, decimal UnitPrice, decimal Discount, decimal LineTotal,
    string TaxName, decimal TaxRate, decimal TaxAmount, bool Restock);

/// <summary>A return of goods against an earlier sale, with its own number and its own totals.</summary>
public sealed record ReturnDto(
    Guid Id, long Number, Guid SaleId, long SaleNumber, DateTimeOffset SaleDate, DateTimeOffset CreatedAt,
    string ReasonCode, string ReasonName, string Note, string? CustomerName,
    decimal Total, decimal TaxTotal, decimal OffAccount,
    IReadOnlyList<ReturnLineDto> Lines, IReadOnlyList<RefundDto> Refunds,
    string DoneBy, string? ApprovedBy, SaleFiscalDto? Fiscal);

/// <summary>Slimmer shape for listings and lookups by original sale.</summary>
public sealed record ReturnSummaryDto(
    Guid Id, long Number, DateTimeOffset CreatedAt, decimal Total, string ReasonName);
