/*
 * Builds the grid's columns from the view model's Table. They are rebuilt when the data context
 * changes and when Table or IsOverview changes. The change handler moves from the old view model
 * to the new one, so a replaced view model no longer drives this view.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>
/// The reports screen. A server-rendered table has its own columns, so the grid's columns are
/// built again whenever the view model shows another table.
/// </summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ReportsViewModel old) old.PropertyChanged -= OnViewModelChanged;
        if (e.NewValue is ReportsViewModel vm) vm.PropertyChanged += OnViewModelChanged;
        BuildColumns();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ReportsViewModel.Table) or nameof(ReportsViewModel.IsOverview)) BuildColumns();
    }

    private void BuildColumns()
    {
        TableGrid.Columns.Clear();
        var vm = DataContext as ReportsViewModel;
        // The table panel shows only outside the overview and only when a table exists.
        TablePanel.Visibility = vm is { IsOverview: false, Table: not null } ? Visibility.Visible : Visibility.Collapsed;
        if (vm?.Table is not { } table) return;
        for (var i = 0; i < table.Columns.Count; i++)
        {
            var column = table.Columns[i];
            var style = new Style(typeof(TextBlock));
            // Only the exact text "right" right-aligns a column; any other value aligns left.
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,
                column.Align == "right" ? TextAlignment.Right : TextAlignment.Left));
            // Each column binds to its row's cell by index. Widths are star shares, and a width of
            // zero or less counts as 1: widths 2 and 0 give 2* and 1*, so the first column is
            // twice as wide.
            TableGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new Binding($"Cells[{i}]"),
                Width = new DataGridLength(column.Width > 0 ? column.Width : 1, DataGridLengthUnitType.Star),
                ElementStyle = style,
            });
        }
    }
}
