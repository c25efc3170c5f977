/*
 * Code-behind that only loads the fiscal screen layout from XAML.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class FiscalView : UserControl
{
    public FiscalView() => InitializeComponent();
}
