/*
 * Checks the typed passwords and hands the current and new ones to a save delegate from the
 * caller. The current box is shown and required only when askCurrent is true. The dialog closes
 * with true after the delegate succeeds; an exception's message is shown and the dialog stays
 * open.
 */
using System.Windows;

namespace ZalveRex.Views;

/// <summary>Sets a password, after the current one when asked; closes with true once saved.</summary>
public partial class PasswordWindow : Window
{
    private readonly bool _askCurrent;
    private readonly Func<string, string, Task> _save;

    public PasswordWindow(string title, string intro, bool askCurrent, Func<string, string, Task> save)
    {
        InitializeComponent();
        Title = title;
        IntroText.Text = intro;
        _askCurrent = askCurrent;
        _save = save;
        CurrentPanel.Visibility = askCurrent ? Visibility.Visible : Visibility.Collapsed;
        // Focus goes to the first box that is shown.
        Loaded += (_, _) => { if (askCurrent) CurrentBox.Focus(); else NewBox.Focus(); };
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Empty fields are checked before the mismatch. Confirm is not checked for emptiness on
        // its own, because it must equal a non-empty new password.
        if ((_askCurrent && CurrentBox.Password.Length == 0) || NewBox.Password.Length == 0)
        {
            ErrorText.Text = "Fill in the passwords.";
            return;
        }
        if (NewBox.Password != ConfirmBox.Password)
        {
            ErrorText.Text = "The two new passwords are different.";
            return;
        }
        // The button is off while saving, so a second click cannot start another save.
        SaveButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            // The current box is read even when hidden, where it stays empty.
            await _save(CurrentBox.Password, NewBox.Password);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
