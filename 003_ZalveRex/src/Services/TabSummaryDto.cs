namespace ZalveRex.Services;

/// <summary>A tab as the list and card show it, API shape.</summary>
public sealed record TabSummaryDto(
    Guid Id,
    long Number,
    Guid? TableId,
    string? TableName,
    string? Name,
    string? Title,
    DateTimeOffset OpenedAt,
    string? OpenedBy,
    decimal Total,
    int OpenItems,
    string Status,
    DateTimeOffset? ClosedAt = null,
    decimal Spent = 0m)
{
    /// <summary>Closed tabs show the moment they closed and what they
    /// spent instead of how long they have been open.</summary>
    public string ClosedText =>
        ClosedAt is DateTimeOffset at ? $"Closed {at.ToLocalTime():HH:mm},  K {Spent:N2} spent" : "";

    /// <summary>"40 min"/"1 h 20 min" since it opened, for the tile.</summary>
    public string OpenForText
    {
        get
        {
            // Uses the local clock, so the text is recomputed each time it is read.
            var open = DateTimeOffset.Now - OpenedAt;
            // Under an hour shows minutes only; Math.Max keeps a clock-skewed future OpenedAt at
            // "0 min". Example: 80 minutes gives "1 h 20 min".
            return open.TotalMinutes < 60
                ? $"{Math.Max(0, (int) open.TotalMinutes)} min"
                : $"{(int) open.TotalHours} h {open.Minutes} min";
        }
    }

    public string WaiterText => OpenedBy is null ? "" : "Opened by " + OpenedBy;
}
