using System.Windows.Controls;

namespace ZalveRex.Views;

/// <summary>The auto-parts till: find a part by car, group or number and add it to the sale.</summary>
public partial class PartsCounterView : UserControl
{
    public PartsCounterView() => InitializeComponent();
}
