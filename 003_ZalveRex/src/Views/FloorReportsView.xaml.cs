/*
 * Code-behind whose only job is loading the view's XAML.
 */
using System.Windows.Controls;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class FloorReportsView : UserControl
{
    public FloorReportsView() => InitializeComponent();
}
