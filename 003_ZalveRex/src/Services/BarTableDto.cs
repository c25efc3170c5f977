namespace ZalveRex.Services;

/// <summary>A table or area in the bar, API shape.</summary>
public sealed record BarTableDto(
    Guid Id,
    string Name,
    string? Area,
    int SortOrder,
    bool IsActive)
{
    /// <summary>Name with its area, for labels and prompts.</summary>
    public string DisplayText => Area is null ? Name : $"{Name} ({Area})";
}

/// <summary>Create/edit body for a table.</summary>
public sealed record SaveBarTableDto(
    string Name,
    string? Area,
    int SortOrder,
    bool IsActive);
