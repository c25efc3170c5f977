using System;
using System.Collections.Generic;

namespace ZalveRex.Services;

// Shapes the POS reads back from the back office's sales endpoints. Decimals are
// kept as decimal so money never drifts through a double.

/// <summary>One past sale as read back from the back office.</summary>
/// <param name="Id">Server-assigned sale id.</param>
/// <param name="Number">Sale number.</param>
/// <param name="CreatedAt">When the sale was recorded.</param>
/// <param name="CustomerId">Customer the sale was made on, or null for a walk-in.</param>
/// <param name="CustomerName">Display name of the customer.</param>
/// <param name="Subtotal">Pre-discount total.</param>
/// <param name="DiscountTotal">Monetary discount applied.</param>
/// <param name="Total">Amount due.</param>
/// <param name="TaxTotal">Tax component.</param>
/// <param name="Paid">Amount settled from the tendered legs.</param>
/// <param name="Balance">Remaining balance.</param>
/// <param name="PaymentStatus">Payment status as reported by the back office.</param>
/// <param name="Note">Free-text note, or null.</param>
/// <param name="Lines">Sale lines.</param>
/// <param name="Payments">Tender legs that settle this sale.</param>
/// <param name="ServedBy">Cashier who closed the sale; null when not captured.</param>
/// <param name="Fiscal">Electronic-invoicing details, or null when the sale was not fiscalised.</param>
/// <param name="Returned">Amount already credited back by prior returns against this sale.
/// Defaults to 0.</param>
/// <param name="KitchenOrderNumber">Number of the kitchen order this sale closed, or null
/// when the sale wasn't a kitchen order.</param>
public sealed record SaleDto(
    Guid Id,
    long Number,
    DateTimeOffset CreatedAt,
    Guid? CustomerId,
    string CustomerName,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal Total,
    decimal TaxTotal,
    decimal Paid,
    decimal Balance,
    string PaymentStatus,
    string? Note,
    IReadOnlyList<SaleLineResultDto> Lines,
    IReadOnlyList<SalePaymentResultDto> Payments,
    string? ServedBy = null,
    SaleFiscalDto? Fiscal = null,
    decimal Returned = 0m,
    long? KitchenOrderNumber = null);

/// <summary>
/// Electronic-invoicing artifacts for a fiscalised sale, as carried by the back office's
/// sales payload.
/// </summary>
/// <param name="Status">Fiscal status, e.g. "Signed".</param>
/// <param name="Mode">"Test" or another environment name — which environment issued this receipt.</param>
/// <param name="ReceiptNumber">Fiscal receipt number, or null.</param>
/// <param name="InternalData">Server-signed internal data, or null.</param>
/// <param name="Signature">Server signature, or null.</param>
/// <param name="SdcId">Device identifier, or null.</param>
/// <param name="MrcNo">Device serial number, or null.</param>
/// <param name="QrCode">Verification string encoded into the receipt's QR, or null.</param>
/// <param name="SignedAt">When the receipt was signed, or null.</param>
/// <param name="Tpin">Taxpayer identification carried with the receipt, or null.</param>
public sealed record SaleFiscalDto(
    string Status,
    string Mode,
    string? ReceiptNumber,
    string? InternalData,
    string? Signature,
    string? SdcId,
    string? MrcNo,
    string? QrCode,
    DateTimeOffset? SignedAt,
    string? Tpin)
{
    /// <summary>True when the receipt's status is "Signed".</summary>
    public bool IsSigned => Status == "Signed";

    /// <summary>True when this receipt was issued in the test environment.</summary>
    public bool IsTest => Mode == "Test";
}

/// <summary>A tender leg on a sale.</summary>
public sealed record SalePaymentResultDto(
    string Method,
    decimal Amount,
    string? Reference,
    DateTimeOffset ReceivedAt);
