/*
 * Looks up a product in a dialog. The view model's Chosen event stores the product and closes the
 * dialog with a true result, whether the event comes from the view model's own commands or from a
 * row click here. On load, the window focuses the search box before it loads the frequent
 * products.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class ProductLookupWindow : Window
{
    private readonly ProductLookupViewModel _viewModel;

    public ProductLookupWindow(ProductLookupViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.Chosen += product =>
        {
            Product = product;
            DialogResult = true;
        };

        // Never let the window run off the bottom of a small screen.
        MaxHeight = SystemParameters.WorkArea.Height;

        Loaded += async (_, _) =>
        {
            SearchBox.Focus();
            await viewModel.LoadFrequentAsync();
        };
    }

    public ProductDto? Product { get; private set; }

    private void ResultsGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // ContainerFromElement walks up from the clicked element to its row, so clicks on headers
        // or empty space find no row and are ignored.
        if (ItemsControl.ContainerFromElement(ResultsGrid, source) is DataGridRow row
            && row.Item is ProductDto product)
            _viewModel.ChooseCommand.Execute(product);
    }
}
