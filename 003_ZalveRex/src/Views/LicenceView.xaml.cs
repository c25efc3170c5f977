/*
 * Code-behind whose constructor only loads the view's XAML.
 */
using System.Windows.Controls;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class LicenceView : UserControl
{
    public LicenceView() => InitializeComponent();
}
