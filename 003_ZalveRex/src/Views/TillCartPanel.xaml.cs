using System.Windows.Controls;

namespace ZalveRex.Views;

/// <summary>The sale being rung up, with pay; shown beside the parts counter and the scan lane
/// (DataContext: SalesViewModel).</summary>
public partial class TillCartPanel : UserControl
{
    public TillCartPanel() => InitializeComponent();
}
