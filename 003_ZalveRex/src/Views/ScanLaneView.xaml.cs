using System.Windows.Controls;

namespace ZalveRex.Views;

/// <summary>The supermarket scan lane: a big entry box, suggestions and an on-screen pad.</summary>
public partial class ScanLaneView : UserControl
{
    public ScanLaneView() => InitializeComponent();
}
