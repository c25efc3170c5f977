/*
 * Request and response shapes for the backup screen: a status record that carries the current job
 * and the groups, plus the bodies for backing up now, checking a file and restoring.
 */
namespace ZalveRex.Api.Backup;

/// <summary>The state of a backup/restore job; State is "Running", "Done" or "Failed".</summary>
public sealed record BackupJobResponse(string Kind, string State, string? Message, string? File, BackupSummary? Summary);

/// <summary>What a backup file holds.</summary>
public sealed record BackupSummary(
    string FileName,
    string? BusinessName,
    DateTimeOffset MadeAt,
    DateTimeOffset? LastSaleAt,
    int? Products,
    int? Customers,
    int? Users,
    string? Licence);

public sealed record BackupStatusResponse(
    bool CanBackup,
    bool CanRestore,
    string? Problem,
    DateTimeOffset? LastBackupAt,
    string Folder,
    int KeptDays,
    BackupJobResponse? Job,
    IReadOnlyList<BackupGroup> Groups);

public sealed record BackupNowRequest(string? SaveTo);

public sealed record BackupCheckRequest(string? File);

/// <summary>
/// Every field is nullable, so a restore body that leaves out the credentials or the group list
/// still binds.
/// </summary>
public sealed record BackupRestoreRequest(string? Username, string? Password, IReadOnlyList<string>? Groups);
