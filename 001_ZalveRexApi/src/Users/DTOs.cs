/*
 * Plain data records for linking phones: saving a phone address, reporting linked phones, handing
 * out a link code, and signing a device in with a ticket.
 */
namespace ZalveRex.Api.Users;

public sealed record SavePhoneAddressRequest(string PhoneAddress);

/// <summary>One phone linked to the shop.</summary>
public sealed record LinkedPhoneResponse(
    Guid Id, string DeviceName, string UserName, DateTimeOffset LinkedAt, DateTimeOffset ExpiresAt);

/// <summary>
/// Carries one phone address together with every linked phone, each as a LinkedPhoneResponse.
/// </summary>
public sealed record PhoneLinkStatusResponse(string PhoneAddress, IReadOnlyList<LinkedPhoneResponse> Phones);

public sealed record PhoneLinkResponse(string QrText, string Code, DateTimeOffset ExpiresAt, string PhoneAddress);

public sealed record DeviceSignInRequest(string Ticket, string DeviceName);
