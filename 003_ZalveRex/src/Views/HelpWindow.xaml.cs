using System.Windows;

namespace ZalveRex.Views;

/// <summary>Help &amp; guide: how to use the desktop app.</summary>
public partial class HelpWindow : Window
{
    public HelpWindow() => InitializeComponent();
}
