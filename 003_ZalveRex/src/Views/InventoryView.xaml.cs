/*
 * Code-behind that just loads the XAML for this view.
 */
using System.Windows.Controls;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class InventoryView : UserControl
{
    public InventoryView() => InitializeComponent();
}
