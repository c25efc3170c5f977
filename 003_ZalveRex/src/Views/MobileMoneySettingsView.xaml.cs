/*
 * Code-behind that only loads the mobile money settings from XAML.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class MobileMoneySettingsView : UserControl
{
    public MobileMoneySettingsView() => InitializeComponent();
}
