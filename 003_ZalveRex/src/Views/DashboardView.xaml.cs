/*
 * Code-behind that only loads the dashboard layout from XAML.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
