using System.Windows;
using System.Windows.Controls;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>Staff accounts. A PasswordBox cannot be bound, so its text is copied into the view
/// model, and the box is cleared when the view model has used it.</summary>
public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        NewPasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is UsersViewModel vm) vm.NewPassword = NewPasswordBox.Password;
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is UsersViewModel old) old.PasswordConsumed -= ClearPassword;
        if (e.NewValue is UsersViewModel vm) vm.PasswordConsumed += ClearPassword;
    }

    private void ClearPassword() => NewPasswordBox.Clear();
}
