/*
 * Code-behind that only loads the backup settings layout from XAML.
 */
using System.Windows.Controls;

namespace ZalveRex.Views;

public partial class BackupSettingsView : UserControl
{
    public BackupSettingsView() => InitializeComponent();
}
