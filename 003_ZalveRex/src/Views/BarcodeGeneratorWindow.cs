using System.Globalization;
using System.Windows;
using System.Windows.Input;
using ZalveRex.Documents;
using ZalveRex.Services;

namespace ZalveRex.Views;

/// <summary>
/// Gives a product a 13-digit barcode (675530, 6 product digits and a check digit). The
/// 6 digits are typed, or picked at random among those no other product uses. Prints
/// label sheets for the code, and returns it for the caller to save on the product when
/// the owner presses Use.
/// </summary>
public partial class BarcodeGeneratorWindow : Window
{
    /// <summary>
    /// Given a full 13-digit code, returns true when another product already uses it; it may throw,
    /// and each caller shows the error.
    /// </summary>
    private readonly Func<string, Task<bool>> _isTaken;
    private readonly string _productName;
    private readonly decimal _price;
    private readonly IDialogService _dialogs;

    public BarcodeGeneratorWindow(string? existingBarcode, string productName, decimal price,
        Func<string, Task<bool>> isTaken, IDialogService dialogs)
    {
        InitializeComponent();
        _isTaken = isTaken;
        _productName = productName;
        _price = price;
        _dialogs = dialogs;

        ExistingText.Text = string.IsNullOrWhiteSpace(existingBarcode)
            ? "This product has no barcode yet."
            : "Current barcode: " + existingBarcode + " (it will be replaced).";

        // Start with the current product digits when it already has such a code.
        if (existingBarcode is not null && existingBarcode.Length == 13
            && existingBarcode.StartsWith(Ean13.InStorePrefix, StringComparison.Ordinal)
            && Ean13.IsValid(existingBarcode))
        {
            DigitsBox.Text = existingBarcode[6..12];
        }

        Loaded += (_, _) => DigitsBox.Focus();
    }

    public string? Barcode { get; private set; }

    /// <summary>The 13-digit code for what is typed, or null while it is not yet 6 digits.</summary>
    private string? CurrentCode => DigitsBox.Text.Length == 6
        ? Ean13.FromProductDigits(DigitsBox.Text)
        : null;

    private void DigitsBox_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(char.IsAsciiDigit);

    private void DigitsBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ErrorText.Text = "";
        if (CurrentCode is { } code)
        {
            BarcodeImage.Source = BarcodeRenderer.ToImage(code, 60);
            CodeText.Text = code;
        }
        else
        {
            BarcodeImage.Source = null;
            CodeText.Text = DigitsBox.Text.Length + " of 6 digits";
        }
    }

    private async void Auto_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Up to 20 random picks until one is free.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var digits = Ean13.RandomProductDigits();
                if (!await _isTaken(Ean13.FromProductDigits(digits)))
                {
                    DigitsBox.Text = digits;
                    return;
                }
            }
            ErrorText.Text = "Could not find a free code. Try again or type 6 digits.";
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Could not check existing barcodes: " + ex.Message;
        }
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentCode is not { } code)
        {
            ErrorText.Text = "Enter exactly 6 digits or press Auto.";
            return;
        }
        try
        {
            // Checked again on Use, since typed or edited digits have not been checked and another
            // product may have taken the code since.
            if (await _isTaken(code))
            {
                ErrorText.Text = code + " is already used by another product.";
                return;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Could not check existing barcodes: " + ex.Message;
            return;
        }
        Barcode = code;
        DialogResult = true;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Print only once the code is complete.
        if (CurrentCode is not { } code)
        {
            ErrorText.Text = "Enter exactly 6 digits or press Auto first.";
            return;
        }
        // NumberStyles.None takes digits only, no sign, spaces or separators; 480 labels fill 20
        // sheets of 24.
        if (!int.TryParse(CopiesBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            || count is < 1 or > 480)
        {
            ErrorText.Text = "Labels must be between 1 and 480 (24 per sheet).";
            return;
        }
        _dialogs.PreviewDocument(
            LabelSheetDocument.Create(LabelSheetDocument.Repeat(new LabelItem(_productName, _price, code), count)),
            "Labels: " + _productName,
            "Labels-" + code + ".pdf");
    }
}
