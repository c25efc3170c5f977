/*
 * Asks for one line of text. The caller sets the title, prompt, starting text and OK label, then
 * reads Text after the dialog closes with true. When input is required, empty or all-space input
 * keeps the window open with an error.
 */
using System.Windows;

namespace ZalveRex.Views;

/// <summary>A one-line text prompt.</summary>
public partial class TextPromptWindow : Window
{
    private readonly bool _required;

    /// <summary>The text entered, once the window closes with true.</summary>
    public string? Text { get; private set; }

    public TextPromptWindow(string title, string prompt, string? initial, bool required, string okText)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initial ?? "";
        OkButton.Content = okText;
        _required = required;
        // Selecting everything means typing at once replaces the starting text.
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text.Trim();
        if (_required && text.Length == 0)
        {
            ErrorText.Text = "Type something first.";
            return;
        }
        Text = text;
        DialogResult = true;
    }
}
