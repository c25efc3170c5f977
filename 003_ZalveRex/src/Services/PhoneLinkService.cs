/*
 * Records that carry phone-linking data: a pairing offer with QR text and a code, plus the list of
 * linked phones.
 */
using System.Net.Http.Json;

namespace ZalveRex.Services;

public sealed record LinkedPhoneDto(
    Guid Id, string DeviceName, string UserName,
    DateTimeOffset LinkedAt, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Display line for a phone, with the link time converted to local time first.
    /// </summary>
    public string Text => $"{DeviceName}  ({UserName}, linked {LinkedAt.ToLocalTime():d MMM yyyy})";
}

public sealed record PhoneLinkStatusDto(string PhoneAddress, List<LinkedPhoneDto> Phones);

public sealed record PhoneLinkDto(
    string QrText, string Code, DateTimeOffset ExpiresAt, string PhoneAddress);
