/*
 * Hosts a GrantViewModel as a dialog: when the view model raises Completed, its request becomes
 * Result and the dialog closes with success.
 */
using System.Windows;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class GrantWindow : Window
{
    public GrantRequestDto? Result { get; private set; }

    public GrantWindow(GrantViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.Completed += (request) =>
        {
            Result = request;
            DialogResult = true;
        };
    }
}
