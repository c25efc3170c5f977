/*
 * Reports whether backup and restore are possible, plus current job state.
 */
namespace ZalveRex.Services;

public sealed record BackupStatusDto(bool CanBackup, bool CanRestore, string? Problem, DateTimeOffset? LastBackupAt, string Folder, int KeptDays, BackupJobDto Job, IReadOnlyList<BackupGroupDto>? Groups = null);
