using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class PurchasesView : UserControl
{
    public PurchasesView()
    {
        InitializeComponent();
        Loaded += (_, _) => InputBox.Focus();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Commit the value being typed before F9 acts on the bill.
        if (e.Key == Key.F9)
        {
            // Pushes the focused text box's text to its source, because the binding may only
            // update on lost focus and F9 does not take focus away.
            if (Keyboard.FocusedElement is TextBox inProgress)
                inProgress.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // Enter in a cell editor commits it and moves on to the next field.
        if (e.Key == Key.Enter
            && e.OriginalSource is TextBox { Tag: "cell" } cell)
        {
            cell.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            cell.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
            return;
        }

        // Delete outside a text box removes the selected line.
        if (e.Key == Key.Delete
            && e.OriginalSource is not TextBox
            && DataContext is PurchasesViewModel { RemoveLineCommand: var remove }
            && remove.CanExecute(null))
        {
            remove.Execute(null);
            e.Handled = true;
        }
    }
}
