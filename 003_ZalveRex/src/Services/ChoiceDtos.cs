using System;
using System.Collections.Generic;

namespace ZalveRex.Services;

/// <summary>
/// Zero or negative surcharges show the bare name, so only a positive ExtraPrice adds "+K" with two
/// decimals, e.g. 2 gives "Name  +K 2.00".
/// </summary>
public sealed record ChoiceOptionDto(Guid Id, string Name, decimal ExtraPrice)
{
    /// Label with the surcharge, for lists and the receipt — "Breast  +K 2.00".
    public string Text => ExtraPrice > 0 ? $"{Name}  +K {ExtraPrice:N2}" : Name;
}

/// <summary>
/// PickOne and Required are independent flags; ProductIds lists the products this group attaches
/// to.
/// </summary>
public sealed record ChoiceGroupDto(
    Guid Id,
    string Name,
    bool PickOne,
    bool Required,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<ChoiceOptionDto> Options,
    IReadOnlyList<Guid> ProductIds);

/// One option as sent by the editor. Id is set when editing an existing one.
public sealed record SaveChoiceOptionDto(Guid? Id, string Name, decimal ExtraPrice);

/// Full save — the group, all its options, and which products it is attached to.
public sealed record SaveChoiceGroupDto(
    string Name,
    bool PickOne,
    bool Required,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<SaveChoiceOptionDto> Options,
    IReadOnlyList<Guid> ProductIds);
