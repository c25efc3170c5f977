/*
 * Shows a list of items in a dialog, lets the user narrow it by typing, and returns the item they
 * pick. Each change to the filter box rebuilds the list and selects the first match. Up and Down
 * in the filter box move the list selection while typing continues. OK or a double-click stores
 * the selected item in Chosen and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Input;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class PickListWindow : Window
{
    private readonly IReadOnlyList<PickListItem> _items;

    public PickListWindow(string title, IReadOnlyList<PickListItem> items)
    {
        InitializeComponent();
        Title = title;
        _items = items;
        ApplyFilter();
    }

    public PickListItem? Chosen { get; private set; }

    private void ApplyFilter()
    {
        // Blank or space-only text gives no words, and All over no words is true, so every item is
        // shown.
        var words = FilterBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An item matches only if its text contains every word, in any order and ignoring case;
        // for example, "red pen" matches "Pen, red ballpoint".
        var matches = _items
            .Where(i => words.All(w => i.Text.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        ItemsList.ItemsSource = matches;
        // Selecting the first match lets OK work at once; -1 clears the selection when nothing
        // matches.
        ItemsList.SelectedIndex = matches.Count > 0 ? 0 : -1;
        CountText.Text = $"{matches.Count} of {_items.Count}";
    }

    private void FilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ApplyFilter();

    private void FilterBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var count = ItemsList.Items.Count;
        if (count == 0) return;
        if (e.Key == Key.Down)
        {
            ItemsList.SelectedIndex = Math.Min(count - 1, ItemsList.SelectedIndex + 1);
            ItemsList.ScrollIntoView(ItemsList.SelectedItem);
            // Marking the key handled stops the caret moving in the text box.
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            ItemsList.SelectedIndex = Math.Max(0, ItemsList.SelectedIndex - 1);
            ItemsList.ScrollIntoView(ItemsList.SelectedItem);
            e.Handled = true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Choose();

    private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose();

    private void Choose()
    {
        // With no selection, nothing happens and the dialog stays open.
        if (ItemsList.SelectedItem is not PickListItem item) return;
        Chosen = item;
        DialogResult = true;
    }
}
