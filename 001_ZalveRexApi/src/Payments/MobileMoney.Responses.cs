using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZalveRex.Api.Data;

namespace ZalveRex.Api.Payments;

/// <summary>
/// Wire contract for a mobile money request.
/// </summary>
public sealed record MobileMoneyRequestResponse(
    Guid Id,
    string Phone,
    string Network,
    decimal Amount,
    string Status,
    string? ProviderReference,
    string? Message,
    bool IsTestMode,
    bool IsPractice = false);

/// <summary>
/// Availability of the "mobile money" flow for the tenant's plan.
/// </summary>
public sealed record MobileMoneyAvailability(bool Enabled, bool IsTestMode, bool IsPractice = false);

/// <summary>
/// Result of a <see cref="IMobileMoneyProvider"/> call.
/// </summary>
public sealed record ProviderAnswer(
    MobileMoneyStatus Status,
    string? ProviderReference = null,
    string? Message = null,
    decimal? Amount = null,
    string? Currency = null);
