/*
 * Dialog that either signs a user in or, when told that no users exist, creates the first
 * administrator and then signs in with the same credentials. SetMode switches the form between
 * these two modes and can be called again while the dialog is open. Submit_Click validates the
 * input, calls the auth API, and closes the dialog with Result set only after a successful login
 * by a user who is not phone-only. Exit closes it with a false result.
 */
using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.Views;

public partial class LoginWindow : Window
{
    private readonly AuthApiClient _api;
    /// <summary>
    /// True while the form is in first-administrator mode; it decides whether Submit checks the
    /// confirmation box and creates an account before logging in.
    /// </summary>
    private bool _createFirstAdmin;

    public LoginResultDto? Result { get; private set; }

    public LoginWindow(AuthApiClient api, string businessName, bool createFirstAdmin, string? lastUsername)
    {
        InitializeComponent();
        _api = api;

        BusinessText.Text = businessName;
        UsernameBox.Text = lastUsername ?? "";

        SetMode(createFirstAdmin);

        Loaded += (_, _) =>
        {
            // With a remembered user name already filled in, the caret goes straight to the
            // password.
            if (UsernameBox.Text.Length > 0) PasswordBox.Focus();
            else UsernameBox.Focus();
        };
    }

    private void SetMode(bool createFirstAdmin)
    {
        _createFirstAdmin = createFirstAdmin;

        TitleText.Text = createFirstAdmin
            ? "Create the administrator"
            : "Sign in";
        IntroText.Text = createFirstAdmin
            ? "No users exist yet. Create the first administrator account; you can add cashiers afterwards under Users."
            : "";

        DisplayNamePanel.Visibility = createFirstAdmin ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPanel.Visibility = createFirstAdmin ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.Content = createFirstAdmin ? "Create and sign in" : "Sign in";
        ErrorText.Text = "";
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        if (username.Length == 0 || password.Length == 0)
        {
            ErrorText.Text = "Enter your user name and password.";
            return;
        }
        if (_createFirstAdmin && password != ConfirmBox.Password)
        {
            ErrorText.Text = "The two passwords are different.";
            return;
        }

        // The button stays disabled across the awaits so a second click cannot send a duplicate
        // request; finally re-enables it on every path, including the phone-only return.
        SubmitButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            if (_createFirstAdmin)
                await _api.CreateFirstAdminAsync(username, DisplayNameBox.Text.Trim(), password);

            // Login runs in both modes, so a newly created administrator is signed in with the
            // credentials just entered.
            var result = await _api.LoginAsync(username, password);

            // A phone-only position belongs on a phone.
            if (result.User.IsPhoneOnly)
            {
                ErrorText.Text = result.User.RoleText +
                    ": this position works from the Daltano phone app, not this computer. " +
                    "An administrator can change what it may do (Positions).";
                PasswordBox.Clear();
                return;
            }

            Result = result;
            DialogResult = true;
        }
        catch (ApiRequestException ex)
        {
            ErrorText.Text = ex.Message;

            // In the middle of creating the first administrator, another till may
            // have beaten this one to it. Offer the login form rather than an error
            // they can never resolve.
            if (_createFirstAdmin && ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                SetMode(createFirstAdmin: false);

            PasswordBox.Clear();
            ConfirmBox.Clear();
            PasswordBox.Focus();
        }
        catch (Exception ex)
        {
            // Any failure other than an API error is reported as a connection problem, and the
            // entered password is kept so the user can simply try again.
            ErrorText.Text = "The server could not be reached. " + ex.Message;
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
