namespace ZalveRex.Services;

/// <summary>
/// One line of a station ticket: quantity, name and an optional note.
/// </summary>
public sealed record TicketLine(decimal Quantity, string Name, string? Note);
