/*
 * Builds display text for auto parts, writing each fitment as make and model with an optional
 * bracketed note.
 */
namespace ZalveRex.Services;

public sealed record FitmentDto(string Make, string Model, string? Note)
{
    public string DisplayText => string.Join(" ", new[] { Make, Model }.Where(s => !string.IsNullOrEmpty(s)))
                                 + (string.IsNullOrEmpty(Note) ? "" : " (" + Note + ")");
}

public sealed record AutoPartDto(
    string PartNumber,
    string? OemNumber,
    string? Brand,
    IReadOnlyList<FitmentDto> Fitments)
{
    /// <summary>
    /// Null or empty Fitments give "Universal"; otherwise, for example, "Ford Focus (2012+), Opel
    /// Astra".
    /// </summary>
    public string FitsSummary => Fitments is { Count: > 0 }
        ? string.Join(", ", Fitments.Select(f => f.DisplayText))
        : "Universal";
}
