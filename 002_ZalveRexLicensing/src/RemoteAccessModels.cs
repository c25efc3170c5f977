using System;

namespace ZalveRex.Licensing;

/// <summary>The installation asks the Cloud to mint a phone-access token.</summary>
public sealed record RemoteAccessTokenRequest(Guid InstallationId, string InstallationSecret);

/// <summary>
/// Sent back in answer to RemoteAccessTokenRequest, pairing the token with the phone address it is
/// to be used with. Both are always present, unlike the nullable fields elsewhere in these records.
/// </summary>
public sealed record RemoteAccessTokenResponse(string PhoneAddress, string Token);


/// <summary>The installation reports "a business I referred just went live".</summary>
public sealed record BusinessReferralRequest(Guid InstallationId, string InstallationSecret, string? Code = null);


/// <summary>Daltano's snapshot of a referral code + its balance.</summary>
public sealed record ReferralStatusResponse(
    string Code, int Points, int Referred, string? ReferredBy, string? Name, string? Phone,
    int JoinPoints, int TrialPoints, int PaidPoints);
