/*
 * Carries the fields a client sends to save a supplier; Name is the only non-nullable one, and all
 * others may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Suppliers;

public sealed record SaveSupplierRequest(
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
    bool? IsActive);
