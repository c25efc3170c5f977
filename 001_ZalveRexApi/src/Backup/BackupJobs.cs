namespace ZalveRex.Api.Backup;

/// <summary>Remembers what the last backup or restore did, where the user can read it.
/// At most one happens at a time, because a restore must not race a backup's dump.</summary>
public sealed class BackupJobs
{
    private readonly object _gate = new();
    public BackupJobResponse? Current { get; private set; }

    public bool TryStart(string kind, string message)
    {
        lock (_gate)
        {
            // A job that finished or failed doesn't block the next one; only a running one does.
            if (Current?.State == "Running") return false;
            Current = new BackupJobResponse(kind, "Running", message, null, null);
            return true;
        }
    }

    public void Done(string message, string? file = null, BackupSummary? summary = null)
    {
        // Assumes TryStart ran first; with no job yet, Current is null and this throws.
        lock (_gate) Current = Current! with { State = "Done", Message = message, File = file, Summary = summary };
    }

    public void Progress(string message)
    {
        lock (_gate) Current = Current! with { Message = message };
    }

    public void Failed(string message)
    {
        // Summary is cleared so a failed run never shows the counts of an earlier success.
        lock (_gate) Current = Current! with { State = "Failed", Message = message, Summary = null };
    }
}
