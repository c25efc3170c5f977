/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class PositionsView : UserControl
{
    public PositionsView()
    {
        InitializeComponent();
    }
}
