/*
 * Shows when this computer last made a backup, lets staff write a backup to a folder they pick,
 * and starts a restore, all through BackupApiClient. LoadAsync reads the server's status into the
 * display properties and runs again after each backup, and after a restore that only added data,
 * to refresh them. IsWorking is set for the length of each operation, and both commands skip their
 * work while it is on. A restore that replaces the data ends by restarting the program.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ZalveRex.Commands;
using ZalveRex.Services;
using ZalveRex.Views;

namespace ZalveRex.ViewModels;

/// <summary>
/// A shop's copy of its own data, and putting one back. This computer makes a copy every night on
/// its own; these buttons make one whenever you want, and bring a copy back. This is offered only
/// on the main computer, not on a till.
/// </summary>
public sealed class BackupSettingsViewModel : ViewModelBase
{
    private readonly BackupApiClient _api;
    /// <summary>
    /// Passed on to the restore window.
    /// </summary>
    private readonly string _username;

    public BackupSettingsViewModel(BackupApiClient api, string username)
    {
        _api = api;
        _username = username;
        // The IsWorking check stops a second backup or restore from starting while one is running.
        MakeBackupCommand = new RelayCommand(async _ => { if (!IsWorking) await MakeBackupAsync(); });
        RestoreCommand = new RelayCommand(async _ => { if (!IsWorking) await RestoreAsync(); });
    }

    public ICommand MakeBackupCommand { get; }
    public ICommand RestoreCommand { get; }

    /// <summary>
    /// On a till nothing is loaded, because LoadAsync returns at once.
    /// </summary>
    public bool IsMain => !ComputerRole.IsTill;

    private string _lastBackupText = "";
    public string LastBackupText { get => _lastBackupText; private set => SetField(ref _lastBackupText, value); }

    private bool _lastBackupRecent;
    public bool LastBackupRecent { get => _lastBackupRecent; private set => SetField(ref _lastBackupRecent, value); }

    private string _backupStatus = "";
    public string BackupStatus { get => _backupStatus; private set => SetField(ref _backupStatus, value); }

    private bool _isWorking;
    public bool IsWorking { get => _isWorking; private set => SetField(ref _isWorking, value); }

    /// <summary>Switched off when the server says restoring isn't possible from here.</summary>
    private bool _canRestore = true;
    public bool CanRestore { get => _canRestore; private set => SetField(ref _canRestore, value); }

    public async Task LoadAsync()
    {
        if (!IsMain) return;
        try
        {
            var status = await _api.GetStatusAsync();
            CanRestore = status.CanRestore;
            // Problem is shown only when backup or restore is unavailable; otherwise BackupStatus
            // keeps what it held, such as the message of a backup that just finished.
            if (!status.CanBackup || !status.CanRestore)
                BackupStatus = status.Problem ?? "";

            if (status.LastBackupAt is { } last)
            {
                // A backup less than two days old counts as recent: one made 30 hours ago is, one
                // made 50 hours ago isn't.
                LastBackupRecent = DateTimeOffset.Now - last < TimeSpan.FromDays(2);
                LastBackupText = $"Last backup {When(last)}. Made every night at 22:00 and kept {status.KeptDays} days on this computer.";
            }
            else
            {
                LastBackupRecent = false;
                LastBackupText = "No backup on this computer yet. One is made every night at 22:00.";
            }
        }
        catch (Exception ex) { BackupStatus = Describe(ex); }
    }

    private async Task MakeBackupAsync()
    {
        var pick = new OpenFolderDialog
        {
            Title = "Where should the backup go? A USB stick, for example",
        };
        // Cancelling the folder dialog does nothing and leaves IsWorking off.
        if (pick.ShowDialog() != true) return;

        IsWorking = true;
        BackupStatus = "Making the backup…";
        try
        {
            var started = await _api.StartBackupAsync(pick.FolderName);
            // Progress messages are shown as they arrive; if the wait gives back no final state,
            // the reply from starting the backup is used instead.
            var done = await _api.WaitAsync(m => BackupStatus = m) ?? started;
            BackupStatus = done.Message;
            // Reloads so the last-backup line reflects the new copy.
            await LoadAsync();
        }
        catch (Exception ex) { BackupStatus = Describe(ex); }
        finally { IsWorking = false; }
    }

    private async Task RestoreAsync()
    {
        // CanRestore comes from the last LoadAsync; when it is off, staff are pointed to the
        // script and the window is not opened.
        if (!CanRestore)
        {
            BackupStatus = "Restoring isn't possible from here on this computer. Use restore.ps1 (ZalveRex's Scripts folder).";
            return;
        }

        IsWorking = true;
        RestoreOutcome? outcome;
        // Run returns only once the restore window has finished; IsWorking is cleared whether it
        // returns or throws.
        try { outcome = RestoreBackupWindow.Run(_api, Application.Current.MainWindow, mayReplace: true, username: _username, true); }
        finally { IsWorking = false; }

        // A null outcome leaves the screen as it is.
        if (outcome is null) return;
        // When data was added rather than replaced, the program carries on and the status is
        // refreshed.
        if (!outcome.Replaced)
        {
            BackupStatus = outcome.Message;
            MessageBox.Show(Application.Current.MainWindow, outcome.Message, "Added from the backup", MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadAsync();
            return;
        }

        MessageBox.Show(Application.Current.MainWindow,
            "The backup is restored. ZalveRex opens again so you can sign in.", "Backup restored",
            MessageBoxButton.OK, MessageBoxImage.Information);
        await Task.Yield();
        // After a replacement the program is restarted so staff sign in again to the restored
        // data.
        Restart();
    }

    /// <summary>
    /// Starts the program again and closes this one, so staff sign in again to the restored data.
    /// </summary>
    public static void Restart()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // If the process path is unknown or starting it fails, the program still shuts down
            // and staff must open it themselves.
            if (exe is not null)
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch { /* Couldn't reopen it; close anyway. */ }
        Application.Current.Shutdown();
    }

    private static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        var today = DateTime.Today;
        // For example, a backup made yesterday at 22:00 reads "yesterday at 22:00", while older
        // ones show the day and short month in the current culture.
        var day = local.Date == today ? "today"
            : local.Date == today.AddDays(-1) ? "yesterday"
            : local.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);
        return $"{day} at {local:HH:mm}";
    }
}
