/*
 * Drives a two-step restore dialog against the backup API. Run opens it modally and hands back
 * Outcome only when the dialog ends with true, and only Restore_Click sets that. Check_Click sends
 * the typed file path to the server, shows the job's progress in the status line, shows the
 * summary, and only then enables the restore controls. Restore_Click then starts either a whole
 * restore or a restore of the ticked groups and waits for it to finish. Busy greys out the buttons
 * during each server call and keeps Restore disabled until a check has succeeded.
 */
using System.Windows;
using Microsoft.Win32;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>
/// Restores a backup through the server: the file is checked first, then either the whole
/// database is replaced, or (where offered) chosen groups are added to what is there.
/// </summary>
public partial class RestoreBackupWindow : Window
{
    private readonly BackupApiClient _api;
    private readonly bool _mayReplace;
    private readonly bool _offerGroups;

    public RestoreOutcome? Outcome { get; private set; }

    private RestoreBackupWindow(BackupApiClient api, bool mayReplace, string? username, bool offerGroups)
    {
        InitializeComponent();
        _api = api;
        _mayReplace = mayReplace;
        _offerGroups = offerGroups;
        UsernameBox.Text = username ?? "";
    }

    /// <summary>
    /// Shows the window; null when the user backed out.
    /// <paramref name="mayReplace"/>: there is data here that a whole restore replaces, so it asks first.
    /// <paramref name="offerGroups"/>: chosen groups may be added instead of replacing everything.
    /// </summary>
    public static RestoreOutcome? Run(BackupApiClient api, Window? owner = null, bool mayReplace = false,
        string? username = null, bool offerGroups = false)
    {
        var window = new RestoreBackupWindow(api, mayReplace, username, offerGroups);
        // WPF refuses an owner window that has never been shown, so a hidden or missing owner
        // means the dialog is centred on the screen instead.
        if (owner is { IsVisible: true }) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Any ending other than Restore_Click setting DialogResult to true gives the caller null.
        return window.ShowDialog() == true ? window.Outcome : null;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose the backup file", Filter = "Backups (*.backup;*.dump)|*.backup;*.dump|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == true) FileBox.Text = dialog.FileName;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        var file = FileBox.Text.Trim();
        if (file.Length == 0) { StatusText.Text = "Choose the backup file first."; return; }
        Busy(true);
        try
        {
            await _api.StartCheckAsync(file);
            var job = await _api.WaitAsync(message => StatusText.Text = message);
            // The job must have finished and carried a summary. Otherwise its message is shown, or
            // a fallback when there is no job, and the restore controls are not enabled here.
            if (job is not { IsDone: true, Summary: { } s })
            {
                StatusText.Text = job?.Message ?? "The file could not be checked.";
                return;
            }
            // Missing parts are dropped. With no last sale, customers or users but 120 products,
            // the text reads "<name>, made <date time>, 120 products.", and the file name stands
            // in when there is no business name.
            SummaryText.Text = $"{s.BusinessName ?? s.FileName}, made {s.MadeAt.ToLocalTime():d MMM yyyy HH:mm}"
                + (s.LastSaleAt is { } last ? $", last sale {last.ToLocalTime():d MMM yyyy}" : "")
                + (s.Products is { } p ? $", {p} products" : "")
                + (s.Customers is { } c ? $", {c} customers" : "")
                + (s.Users is { } u ? $", {u} users" : "") + ".";
            StatusText.Text = "";
            // Groups are fetched only when the caller offered them. A null or empty list leaves
            // the panel hidden, so Restore_Click does a whole restore.
            if (_offerGroups && (await _api.GetStatusAsync())?.Groups is { Count: > 0 } groups)
            {
                GroupsList.ItemsSource = groups.Select(g => new CheckOption(g.Key, g.Name)).ToList();
                GroupsPanel.Visibility = Visibility.Visible;
            }
            RestorePanel.IsEnabled = true;
            RestoreButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            Busy(false);
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (UsernameBox.Text.Trim().Length == 0 || PasswordBox.Password.Length == 0)
        {
            StatusText.Text = "Type the user name and password.";
            return;
        }
        List<string>? groups = null;
        // With the panel hidden or the option unticked, groups stays null and the restore replaces
        // everything.
        if (GroupsPanel.Visibility == Visibility.Visible && GroupsOption.IsChecked == true)
        {
            groups = GroupsList.Items.Cast<CheckOption>().Where(g => g.IsChecked).Select(g => (string)g.Value).ToList();
            if (groups.Count == 0) { StatusText.Text = "Tick what to add."; return; }
        }
        else if (_mayReplace && MessageBox.Show(this,
                     "Everything on this computer is replaced by the backup. Go ahead?", Title,
                     MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        Busy(true);
        try
        {
            await _api.StartRestoreAsync(UsernameBox.Text.Trim(), PasswordBox.Password, groups);
            var job = await _api.WaitAsync(message => StatusText.Text = message);
            if (job is not { IsDone: true })
            {
                StatusText.Text = job?.Message ?? "The restore did not finish.";
                return;
            }
            if (groups is null)
            {
                // A whole restore restarts the server; it is waited for before going on.
                StatusText.Text = "Waiting for the server to start again...";
                await _api.WaitUntilHealthyAsync(TimeSpan.FromMinutes(3));
            }
            // The flag is true for a whole restore. Setting DialogResult next closes the window
            // and lets Run return this outcome.
            Outcome = new RestoreOutcome(groups is null, job.Message ?? "The backup is restored.");
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            Busy(false);
        }
    }

    private void Busy(bool busy)
    {
        CheckButton.IsEnabled = !busy;
        // Restore is re-enabled only once a successful check has enabled RestorePanel.
        RestoreButton.IsEnabled = !busy && RestorePanel.IsEnabled;
        CancelButton.IsEnabled = !busy;
    }
}
