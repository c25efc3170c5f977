/*
 * Ties the view model's Start and Stop to the window's lifetime: it is started once loaded and
 * stopped once closed.
 */
using System.Windows;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class KitchenWindow : Window
{
    public KitchenWindow(KitchenViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Start();
        Closed += (_, _) => viewModel.Stop();
    }
}
