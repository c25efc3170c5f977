/*
 * On-screen number pad dialog that builds the number as a string from button presses or typed
 * digits, and accepts it only when it parses as a positive decimal. The initial value is shown but
 * is replaced by the first key pressed, unless Delete is used first, in which case it is edited
 * instead.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalveRex.Views;

// On-screen number pad, for a touch screen with no keyboard fitted.
public partial class NumberPadWindow : Window
{
    private readonly bool _allowDecimals;
    private string _entry = "";
    private bool _replaceOnFirstKey = true;

    // The number, once the user has accepted it.
    public decimal Value { get; private set; }

    public NumberPadWindow(string title, string prompt, decimal? initialValue, bool allowDecimals)
    {
        InitializeComponent();

        Title = title;
        PromptText.Text = prompt;
        _allowDecimals = allowDecimals;
        DotButton.IsEnabled = allowDecimals;

        // Formatted with the invariant culture and at most three decimals so it matches what the
        // parser accepts; for example, 2.50 becomes "2.5".
        _entry = initialValue?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
        Refresh();

        // The real keyboard still works when one is plugged in.
        PreviewTextInput += (_, e) =>
        {
            var text = e.Text;
            if (text is "." || (text is { Length: 1 } && text[0] is >= '0' and <= '9'))
            {
                Append(e.Text);
                e.Handled = true;
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Back) { Delete_Click(this, new RoutedEventArgs()); e.Handled = true; }
        };
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        // Each key button's Content must be the string it types, such as "7" or ".".
        var key = (string)((Button)sender).Content;
        Append(key);
    }

    private void Append(string key)
    {
        if (_replaceOnFirstKey) { _entry = ""; _replaceOnFirstKey = false; }

        if (key == ".")
        {
            if (!_allowDecimals || _entry.Contains('.')) return;
        }
        // The limit counts the dot too, so at most nine characters are kept.
        if (_entry.Length >= 9) return;      // 999999999 is more than any business will ever count

        _entry += key;
        Refresh();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        _replaceOnFirstKey = false;
        if (_entry.Length > 0) _entry = _entry[..^1];
        Refresh();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Zero, negative or unparsable entries, including an empty one, keep the dialog open and
        // show an error.
        if (!decimal.TryParse(_entry, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) || n <= 0)
        {
            ErrorText.Text = "Enter a number greater than zero.";
            return;
        }

        Value = n;
        DialogResult = true;
    }

    private void Refresh()
    {
        ValueText.Text = _entry.Length == 0 ? "0" : _entry;
        ErrorText.Text = "";
    }
}
