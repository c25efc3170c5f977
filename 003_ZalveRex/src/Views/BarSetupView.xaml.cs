/*
 * A user control whose code only runs InitializeComponent to build its layout.
 */
using System.Windows;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class BarSetupView : System.Windows.Controls.UserControl
{
    public BarSetupView()
    {
        InitializeComponent();
    }
}
