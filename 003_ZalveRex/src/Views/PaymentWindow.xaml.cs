using System.Windows;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>The payment screen for a sale; the view model saves the sale and reports it.</summary>
public partial class PaymentWindow : Window
{
    /// <summary>The saved sale, once the window closes with true.</summary>
    public SaleDto? Result { get; private set; }

    public PaymentWindow(PaymentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Result is set before DialogResult, which closes the window.
        viewModel.Completed += sale =>
        {
            Result = sale;
            DialogResult = true;
        };
        // A mobile money wait stops when the window goes.
        Closed += (_, _) => viewModel.StopWaiting();
    }
}
