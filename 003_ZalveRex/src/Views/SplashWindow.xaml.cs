using System.Windows;

namespace ZalveRex.Views;

/// <summary>Shown while the program connects and opens; App hides and shows it around dialogs.</summary>
public partial class SplashWindow : Window
{
    /// <summary>The splash stays up at least this long, so it never just flickers.</summary>
    private static readonly TimeSpan Least = TimeSpan.FromSeconds(1.5);
    private readonly DateTime _shownAt = DateTime.UtcNow;

    public SplashWindow() => InitializeComponent();

    public void SetStatus(string text) => StatusText.Text = text;

    /// <summary>Closes once it has been up long enough.</summary>
    public async Task CloseWhenReadyAsync()
    {
        var left = Least - (DateTime.UtcNow - _shownAt);
        if (left > TimeSpan.Zero) await Task.Delay(left);
        if (IsLoaded) Close();
    }
}
