/*
 * Asks for a quote's customer name, address and phone, with the name filled from a default, and
 * returns them in Details.
 */
using System.Windows;
using ZalveRex.Services;

namespace ZalveRex.Views;

public partial class QuoteDetailsWindow : Window
{
    public QuoteDetailsWindow(string? defaultName)
    {
        InitializeComponent();
        NameBox.Text = defaultName ?? "";
        Loaded += (_, _) => NameBox.Focus();
    }

    public QuoteDetails? Details { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // The name is required, and whitespace alone counts as empty, so the dialog stays open.
        if (name.Length == 0)
        {
            ErrorText.Text = "Enter the customer or company name.";
            NameBox.Focus();
            return;
        }
        // A blank address or phone is stored as null.
        Details = new QuoteDetails(
            name,
            string.IsNullOrWhiteSpace(AddressBox.Text) ? null : AddressBox.Text.Trim(),
            string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim());
        DialogResult = true;
    }
}
