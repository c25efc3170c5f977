/*
 * Starts the view model once the window has loaded and stops it when the window closes.
 */
using System.Windows;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class QrOrdersWindow : Window
{
    public QrOrdersWindow(QrOrdersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Start();
        Closed += (_, _) => viewModel.Stop();
    }
}
