using System.ComponentModel.DataAnnotations;

namespace ZalveRex.Api.Bar;

/// <summary>API response shapes for the Choices panel.</summary>
public sealed record ChoiceOptionResponse(Guid Id, string Name, decimal ExtraPrice);

/// <summary>
/// Response shape for one option group. PickOne and Required are reported as stored, and Options
/// and ProductIds are lists, so a client can render the group without a second call. An empty
/// ProductIds list means the group applies to every product, matching the save request.
/// </summary>
public sealed record ChoiceGroupResponse(
    Guid Id,
    string Name,
    bool PickOne,
    bool Required,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<ChoiceOptionResponse> Options,
    IReadOnlyList<Guid> ProductIds);

/// <summary>
/// One option inside a save request. <see cref="Id"/> null = new option; a value = keep /
/// edit an existing option.
/// </summary>
public sealed record SaveChoiceOptionRequest(
    Guid? Id,
    [Required][StringLength(100)] string Name,
    decimal? ExtraPrice);

/// <summary>
/// Body for POST (create) and PUT (update) /api/choice-groups. Every omitted optional
/// field defaults server-side. <see cref="ProductIds"/> empty = the group applies to
/// <b>all</b> products. See <see cref="BarChoices.SaveAsync"/> for the rules.
/// </summary>
public sealed record SaveChoiceGroupRequest(
    [Required][StringLength(100)] string Name,
    bool? PickOne,
    bool? Required,
    int? SortOrder,
    bool? IsActive,
    [Required] IReadOnlyList<SaveChoiceOptionRequest> Options,
    IReadOnlyList<Guid>? ProductIds);

/// <summary>
/// The validated pick set, decoded for the order path — produced by
/// <see cref="BarChoices.ResolveAsync"/>. Sums the option extras and names
/// them for the order line.
/// </summary>
public sealed record PickedChoices(decimal ExtraPrice, string Text);
