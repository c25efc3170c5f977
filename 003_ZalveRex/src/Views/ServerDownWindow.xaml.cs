using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.Views;

/// <summary>On the main computer, when the server doesn't answer: start it, or try again.
/// True from ShowDialog means try again.</summary>
public partial class ServerDownWindow : Window
{
    public ServerDownWindow(string baseUrl, string? detail)
    {
        InitializeComponent();
        IntroText.Text = $"ZalveRex's server at {baseUrl} did not answer. It runs on this computer as a Windows service.";
        DetailText.Text = detail ?? "";
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        StartButton.IsEnabled = false;
        StatusText.Text = "Starting the server...";
        var problem = await ServerControl.StartAsync();
        if (problem is null)
        {
            DialogResult = true;
            return;
        }
        // Without the right to start services, Windows asks for an administrator instead.
        StatusText.Text = ServerControl.RestartAsAdministrator()
            ? problem + " Started as administrator instead; try again in a moment."
            : problem;
        StartButton.IsEnabled = true;
    }
}
