using System.Windows.Controls;

namespace ZalveRex.Views;

/// <summary>Settings, with the tills, backup, mobile money and fiscal panels as tabs.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
