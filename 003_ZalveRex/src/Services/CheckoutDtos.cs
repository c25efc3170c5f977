/*
 * Immutable records hold checkout data: sale lines, takeaway contact details, payments, and mobile
 * money availability and request state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>
/// Every member after Discount defaults to null, so callers give only the fields that apply to a
/// line.
/// </summary>
public sealed record SaleLineDto(
    Guid ProductId,
    decimal Quantity,
    decimal Discount,
    Guid? TabLineId = null,
    bool? HappyHour = null,
    bool? RoomCharge = null,
    decimal? RoomChargeAmount = null,
    Guid? JobCardLineId = null,
    IReadOnlyList<Guid>? Choices = null,
    string? Note = null);

public sealed record TakeawayDto(string? Name, string? Phone);

public sealed record PaymentDto(
    string Method,
    decimal Amount,
    string? Reference,
    bool? BookingDeposit = null,
    Guid? MobileMoneyRequestId = null);

public sealed record MobileMoneyAvailabilityDto(
    bool Enabled,
    bool IsTestMode,
    bool IsPractice = false);

public sealed record MobileMoneyRequestDto(
    Guid Id,
    string Phone,
    string Network,
    decimal Amount,
    string Status,
    string? ProviderReference,
    string? Message,
    bool IsTestMode,
    bool IsPractice = false)
{
    /// <summary>
    /// Both flags compare Status by exact, case-sensitive match, so "pending" is neither; any other
    /// status leaves both false.
    /// </summary>
    public bool IsPending => Status == "Pending";
    public bool IsSuccessful => Status == "Successful";
}
