namespace ZalveRex.Api.Tills;

// Request/response shapes for the computer-side Tills pairing endpoints
// and for the till-side pairing exchange. Payloads use PascalCase property names.

/// <summary>The listener tills pair against. <c>CertificateCheck</c> is the first four characters
/// of <c>Fingerprint</c>, or empty when the fingerprint is shorter than that.</summary>
public sealed record TillListener(
  int Port,
  string Fingerprint)
{
  /// <summary>
  /// The four-character cut needs the length guard: the range slice throws on a shorter string, so
  /// a fingerprint of length 0 to 3 gives an empty check instead of an exception. A null
  /// Fingerprint still throws here.
  /// </summary>
  public string CertificateCheck =>
    Fingerprint.Length < 4 ? "" : Fingerprint[..4];
}

/// <summary>One paired till in the <c>Tills</c> list. <c>LastSeenAt</c> is null if the till
/// never connected.</summary>
public sealed record TillResponse(
  Guid Id,
  string Name,
  string MachineName,
  bool IsActive,
  DateTimeOffset PairedAt,
  DateTimeOffset? LastSeenAt,
  bool OverLimit);

/// <summary>The paired tills list. <c>Port</c>/<c>Addresses</c> describe the listener tills pair
/// against; <c>MaxTills</c> and <c>AllowedTills</c> are the till limits shown in the UI.</summary>
public sealed record TillsResponse(
  int Port,
  IReadOnlyList<string> Addresses,
  int MaxTills,
  int AllowedTills,
  IReadOnlyList<TillResponse> Tills,
  string ComputerName);

/// <summary>
/// A fresh code for pairing a till. ExpiresAt bounds when it can be used, and Port, Addresses and
/// ComputerName repeat the listener details so the till can be pointed at this server.
/// </summary>
public sealed record PairingCodeResponse(
  string Code,
  DateTimeOffset ExpiresAt,
  int Port,
  IReadOnlyList<string> Addresses,
  string ComputerName);

/// <summary>The till's pairing form: the pairing code, the entered till name and the till
/// machine's name.</summary>
public sealed record PairTillRequest(
  string Code,
  string Name,
  string? MachineName);

/// <summary>Body returned to a till after it has paired.</summary>
public sealed record PairTillResponse(
  Guid TillId,
  string TillKey,
  string Name,
  string BusinessName,
  string ServerName);
