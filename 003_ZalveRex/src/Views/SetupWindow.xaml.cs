using System.Windows;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>First-time setup; closes with true once the server has taken the details.</summary>
public partial class SetupWindow : Window
{
    public SetupViewModel ViewModel { get; }

    /// <summary>True when the user chose to bring back a backup instead of entering details.</summary>
    public bool WantsRestore { get; private set; }

    public SetupWindow(SetupViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        viewModel.Completed += () => DialogResult = true;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        WantsRestore = true;
        DialogResult = false;
    }
}
