using System;
using System.Collections.Generic;

namespace ZalveRex.ViewModels;

/// <summary>
/// A person owed tips, with the tips that make up the amount.
/// </summary>
public sealed record OwedPerson(Guid UserId, string Name, decimal Amount, int Count,
    IReadOnlyList<Guid> TipIds)
{
    /// <summary>One line for the list: who, how much and for how many tips.</summary>
    public string Text => $"{Name}: K {Amount:N2} ({Count} tip{(Count == 1 ? "" : "s")})";
}
