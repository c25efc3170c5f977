/*
 * Record holding a backup group's key, name, description and Requires strings.
 */
namespace ZalveRex.Api.Backup;

public sealed record BackupGroup(string Key, string Name, string Description, IReadOnlyList<string> Requires);
