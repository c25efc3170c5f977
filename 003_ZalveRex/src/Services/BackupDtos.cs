using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>One group of tables offered for the backup.</summary>
public sealed record BackupGroupDto(string Key, string Name, string Description, IReadOnlyList<string> Requires);

/// <summary>The state of a backup/restore job.</summary>
public sealed record BackupJobDto(string Kind, string State, string? Message, string? File, BackupSummaryDto? Summary)
{
    /// <summary>
    /// State is compared exactly and case-sensitively, so any other text counts as neither running
    /// nor done.
    /// </summary>
    public bool IsRunning => State == "Running";
    public bool IsDone => State == "Done";
}

/// <summary>What a backup file holds.</summary>
public sealed record BackupSummaryDto(
    string FileName,
    string? BusinessName,
    DateTimeOffset MadeAt,
    DateTimeOffset? LastSaleAt,
    int? Products,
    int? Customers,
    int? Users,
    string? Licence);

/// <summary>How a restore ended: Replaced when the whole database was swapped (the program then
/// restarts), otherwise chosen groups were added; Message says what happened.</summary>
public sealed record RestoreOutcome(bool Replaced, string Message);
