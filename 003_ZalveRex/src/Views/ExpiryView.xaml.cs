/*
 * Code-behind that only loads this view's XAML; nothing else runs here.
 */
using System.Windows.Controls;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class ExpiryView : UserControl
{
    public ExpiryView() => InitializeComponent();
}
