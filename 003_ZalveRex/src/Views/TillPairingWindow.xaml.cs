using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.Views;

/// <summary>Pairs a till with the main computer, from the address and code shown there;
/// the pairing is stored before the window closes with true.</summary>
public partial class TillPairingWindow : Window
{
    public TillPairing? Pairing { get; private set; }

    public TillPairingWindow(string? notice)
    {
        InitializeComponent();
        NoticeText.Text = notice ?? "";
        NameBox.Text = Environment.MachineName;
        Loaded += (_, _) => AddressBox.Focus();
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        if (AddressBox.Text.Trim().Length == 0)
        {
            ErrorText.Text = "Type the main computer's address.";
            return;
        }
        PairButton.IsEnabled = false;
        ErrorText.Text = "Connecting...";
        try
        {
            var pairing = await TillConnector.PairAsync(AddressBox.Text.Trim(), CodeBox.Text, NameBox.Text.Trim());
            TillPairingStore.Save(pairing);
            Pairing = pairing;
            DialogResult = true;
        }
        catch (ApiRequestException ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            PairButton.IsEnabled = true;
        }
    }
}
