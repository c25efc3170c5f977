/*
 * Defines the incoming sale request, whose Lines and Payments lists are annotated as required with
 * at least one entry each, while customer, note and all other fields may be null.
 */
using System.ComponentModel.DataAnnotations;
using ZalveRex.Api.Pharmacy;

namespace ZalveRex.Api.Sales;

/// <summary>
/// Parameters after Payments default to null, so callers may omit them entirely.
/// </summary>
public sealed record CreateSaleRequest(
    Guid? CustomerId,
    string? Note,
    [Required, MinLength(1)] IReadOnlyList<SaleLineRequest> Lines,
    [Required, MinLength(1)] IReadOnlyList<PaymentRequest> Payments,
    DateTimeOffset? SaleDate = null,
    Guid? TabId = null,
    Guid? JobCardId = null,
    Guid? ClientSaleId = null,
    string? PhoneReceipt = null,
    double? Latitude = null,
    double? Longitude = null,
    PrescriptionRequest? Prescription = null,
    TakeawayRequest? Takeaway = null);
