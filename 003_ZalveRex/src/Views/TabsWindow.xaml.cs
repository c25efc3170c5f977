using System.Windows;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>The open tabs; the caller reads the view model's Choice once the window closes.</summary>
public partial class TabsWindow : Window
{
    public TabsWindow(TabsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
