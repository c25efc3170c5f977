/*
 * Shows a product image bound to its view model. F11 or a double-click on the image switches
 * between a bordered window and borderless full screen. Escape leaves full screen only. P toggles
 * the price when that command allows it.
 */
using System.Windows;
using System.Windows.Input;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class ProductImageWindow : Window
{
    public ProductImageWindow(ProductImageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F11)
            {
                ToggleFullScreen();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && WindowStyle == WindowStyle.None)
            {
                ToggleFullScreen();
                e.Handled = true;
            }
            else if (e.Key == Key.P && viewModel.TogglePriceCommand.CanExecute(null))
            {
                viewModel.TogglePriceCommand.Execute(null);
                e.Handled = true;
            }
        };
    }

    private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) ToggleFullScreen();
    }

    /// <summary>
    /// A WindowStyle of None serves as the full-screen flag, and no separate field tracks it.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = WindowState.Normal;
        }
        else
        {
            // The window is set to Normal before its border is removed, so it is maximised again
            // in the borderless style.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
    }
}
