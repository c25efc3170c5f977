using System.Windows.Controls;

namespace ZalveRex.Views;

/// <summary>The dish choices panel of bar setup; everything is in the XAML.</summary>
public partial class ChoiceSetupView : UserControl
{
    public ChoiceSetupView() => InitializeComponent();
}
