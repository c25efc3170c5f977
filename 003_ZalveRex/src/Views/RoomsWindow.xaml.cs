/*
 * Shows a window bound to the given view model, which loads its data once the window appears.
 */
using System.Windows;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class RoomsWindow : Window
{
    public RoomsWindow(RoomsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Loading starts on Loaded, so the window is already on screen while the data arrives.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
