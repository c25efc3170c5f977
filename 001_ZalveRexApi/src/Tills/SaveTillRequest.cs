namespace ZalveRex.Api.Tills;

/// <summary>
/// A change to one paired till, from Settings &gt; Tills. A null field is left as it is.
/// </summary>
/// <param name="Name">The new name of the till.</param>
/// <param name="IsActive">True to switch the till on, false to switch it off.</param>
public sealed record SaveTillRequest(string? Name, bool? IsActive);
