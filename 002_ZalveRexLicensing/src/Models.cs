using System;

namespace ZalveRex.Licensing;

/// <summary>Request for a free whole-business trial.</summary>
public sealed record TrialRequest(
    Guid InstallationId,
    string BusinessName,
    string BusinessType,
    string MachineName,
    string AppVersion,
    string? Phone = null,
    string? Town = null,
    int? ActiveShops = null,
    string? InstallationSecret = null,
    int? ActiveTills = null,
    string? RequestedServices = null);

/// <summary>
/// Activation of a paid whole-business licence; the extended fields describe the business.
/// </summary>
public sealed record ActivateRequest(
    string LicenceKey,
    Guid InstallationId,
    string BusinessName,
    string BusinessType,
    string MachineName,
    string AppVersion,
    string? Phone = null,
    string? Town = null,
    int? ActiveShops = null,
    string? InstallationSecret = null,
    int? ActiveTills = null,
    string? RequestedServices = null);
/// <summary>
/// Returned by trial and activate. <see cref="Licence"/> is the licence
/// string; <see cref="Message"/> is a message for the user.
/// </summary>
public sealed record LicenceResponse(
    string? Licence,
    string? Message);

/// <summary>Request to create a phone-to-till link code.</summary>
public sealed record LinkCodeRequest(Guid InstallationId, string InstallationSecret, string PhoneAddress);

/// <summary>Response containing a phone-to-till link code and its expiry time.</summary>
public sealed record LinkCodeResponse(string Code, DateTimeOffset ExpiresAt);
