/*
 * Code-behind that only loads the control's XAML layout, adding no logic.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class TaxesView : UserControl
{
    public TaxesView() => InitializeComponent();
}
