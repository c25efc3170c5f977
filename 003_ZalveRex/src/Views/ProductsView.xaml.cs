/*
 * Shows the auto-shop columns only for a ProductsViewModel with IsAutoShop set, and shows the tax
 * column only when BusinessRules.ShowsTax is true.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Runs on every data context change, so a new view model re-applies the visibility, and any
    /// other context collapses the four auto-shop columns.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // WPF does not bind a column's Visibility by default.
        var visibility = e.NewValue is ProductsViewModel { IsAutoShop: true }
            ? Visibility.Visible
            : Visibility.Collapsed;
        PartNumberColumn.Visibility = visibility;
        OemNumberColumn.Visibility = visibility;
        BrandColumn.Visibility = visibility;
        FitsColumn.Visibility = visibility;
        TaxColumn.Visibility = BusinessRules.ShowsTax
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
