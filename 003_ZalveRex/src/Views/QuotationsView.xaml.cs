/*
 * Code-behind for a quotations user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class QuotationsView : UserControl
{
    public QuotationsView()
    {
        InitializeComponent();
    }
}
