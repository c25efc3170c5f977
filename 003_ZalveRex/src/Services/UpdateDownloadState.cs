namespace ZalveRex.Services;

/// <summary>
/// Where the background download of the newest version stands. A state machine rather
/// than a bool, so that nothing offers a restart while there is still something to
/// download, and a failed download is not left asserted.
/// </summary>
public enum UpdateDownloadState
{
    /// <summary>Nothing to do — no update found, or the last check failed.</summary>
    Idle,

    /// <summary>The newest version is on its way down.</summary>
    Downloading,

    /// <summary>Downloaded — waiting until no bill is open to swap in the new version.</summary>
    Waiting,

    /// <summary>Downloaded and on its way in; restarting now is the quick path.</summary>
    Ready,

    /// <summary>The last download failed; the next check tries again.</summary>
    Failed,
}
