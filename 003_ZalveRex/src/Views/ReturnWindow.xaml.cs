using System.Windows;
using System.Windows.Controls;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class ReturnWindow : Window
{
    /// <summary>The confirmed return, available once the window closes with true.</summary>
    public ReturnDto? Result { get; private set; }

    /// <summary>True when the cashier chose Place an order.</summary>
    public bool IsExchange { get; private set; }

    public ReturnWindow(ReturnViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Only "Account" preselects the account option; any other method, including null, falls
        // back to cash.
        if (viewModel.Method == "Account")
            AccountOption.IsChecked = true;
        else
            CashOption.IsChecked = true;

        // A PasswordBox cannot be bound, so the password is copied into the view model on every
        // change.
        ManagerPasswordBox.PasswordChanged += (_, _) => viewModel.ManagerPassword = ManagerPasswordBox.Password;
        viewModel.Completed += (result, exchange) =>
        {
            Result = result;
            IsExchange = exchange;
            // Setting DialogResult closes the window, so Result and IsExchange must be assigned
            // before it.
            DialogResult = true;
        };
    }
}
