/*
 * Hosts an AccountPaymentViewModel as a dialog: it loads the model once shown, and when the model
 * raises Completed it stores the result and change and closes with a true dialog result.
 */
using System.Windows;
using System.Windows.Input;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class AccountPaymentWindow : Window
{
    public AccountPaymentWindow(AccountPaymentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Completed += (result, change) =>
        {
            Result = result;
            Change = change;
            DialogResult = true;
        };
        Loaded += async (_, _) => await viewModel.LoadAsync();

        PreviewTextInput += (_, e) =>
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
            {
                return;
            }

            // Only a single digit or "." is routed to KeyCommand, e.g. "7"; anything else typed
            // passes through.
            if (e.Text is "." or [>= '0' and <= '9'])
            {
                viewModel.KeyCommand.Execute(e.Text);
                e.Handled = true;
            }
        };
    }

    public AccountPaymentResult? Result { get; private set; }

    public decimal Change { get; private set; }
}
