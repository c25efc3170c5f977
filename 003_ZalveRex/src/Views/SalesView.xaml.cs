using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>
/// The sales screen. Typed text and scanner input both go through one entry box, and focus is
/// put back there after every action so the cashier never has to click it. A scanner is told
/// apart from typing by timing: it sends the digits in a burst far faster than a person types.
/// </summary>
public partial class SalesView : UserControl
{
    private readonly StringBuilder _scanBuffer = new();
    private long _lastScanKey;
    private bool _cartColumnsReady;
    private ContextMenu? _cartMenu;

    /// <summary>Longest gap between keystrokes that still counts as one scan.</summary>
    private const int ScanMaxGapMs = 50;
    /// <summary>The burst must be at least this long so fast typing is not mistaken for a scan.</summary>
    private const int ScanMinLength = 4;

    public SalesView()
    {
        InitializeComponent();
        Loaded += (_, _) => FocusEntry();

        // A clock that ticks only while the screen is on.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => UpdateClock();
        Loaded += (_, _) => { UpdateClock(); clock.Start(); };
        Unloaded += (_, _) => clock.Stop();

        // After any click elsewhere, put the cursor back in the entry box.
        PreviewMouseUp += OnPreviewMouseUp;
        PreviewTouchUp += (_, e) => RestoreFocusUnlessEditing(e.OriginalSource);

        // Scanner input arrives as keystrokes too fast to be typing.
        PreviewTextInput += OnScannerText;
        PreviewKeyDown += OnScannerKeyDown;
        PreviewKeyDown += OnShortcutKeyDown;

        // Closing the customer list or the calendar must return focus to the entry box.
        CustomerCombo.DropDownClosed += (_, _) => RestoreFocusSoon();
        SaleDatePicker.CalendarClosed += (_, _) => RestoreFocusSoon();

        // Switching to the sales screen from elsewhere puts the cursor back in the entry box.
        IsVisibleChanged += (_, _) => { if (IsVisible) RestoreFocusSoon(); };

        // Widths the cashier set last time, and a note whenever one changes, are wired up once
        // the bindings are in place.
        Loaded += (_, _) => SetUpCartColumns();
        CartGrid.PreviewMouseLeftButtonUp += (_, _) => (DataContext as SalesViewModel)?.Columns.SaveCartWidths();
    }

    private static readonly (string Header, string Key, string Label)[] CartColumnKeys =
    {
        ("Price", "Price", "Price"),
        ("Units", "Units", "Units"),
        ("Discount", "Discount", "Discount"),
        ("Tax", "Tax", "Tax"),
        ("Amount", "Amount", "Amount"),
    };

    private void SetUpCartColumns()
    {
        // Runs from Loaded and again from the columns button; the flag keeps handlers and the menu
        // from being attached twice, and nothing happens until a SalesViewModel is the
        // DataContext.
        if (_cartColumnsReady || DataContext is not SalesViewModel vm)
            return;
        _cartColumnsReady = true;
        var columns = vm.Columns;

        var widthChanged = DependencyPropertyDescriptor.FromProperty(
            DataGridColumn.WidthProperty, typeof(DataGridColumn));
        foreach (DataGridColumn column in CartGrid.Columns)
        {
            // Columns are matched by header text, so a header missing from CartColumnKeys, such as
            // Item, is left alone; FirstOrDefault on the tuple array yields a null Key when
            // nothing matches.
            var key = CartColumnKeys.FirstOrDefault(c => c.Header == column.Header as string).Key;
            if (key == null)
                continue;
            column.Visibility = columns.IsShown(key) ? Visibility.Visible : Visibility.Collapsed;
            if (columns.CartWidth(key) is { } width)
                column.Width = new DataGridLength(width);
            // A width change fires during layout too; a zero ActualWidth means the column is
            // collapsed or not measured yet and is not stored.
            widthChanged.AddValueChanged(column, (_, _) =>
            {
                if (column.ActualWidth > 0)
                    columns.RememberCartWidth(key, column.ActualWidth);
            });
        }

        _cartMenu = BuildCartMenu(vm);

        // Right-clicking a column name opens the cashier's choice of columns.
        var headerStyle = new Style(typeof(DataGridColumnHeader),
            CartGrid.TryFindResource(typeof(DataGridColumnHeader)) as Style);
        headerStyle.Setters.Add(new Setter(ContextMenuProperty, _cartMenu));
        CartGrid.ColumnHeaderStyle = headerStyle;

        // Names on one line against names wrapped onto two: the cashier decides.
        ApplyNameWrapping(columns.WrapNames);
    }

    private ContextMenu BuildCartMenu(SalesViewModel vm)
    {
        var menu = new ContextMenu();
        foreach (var (header, key, label) in CartColumnKeys)
        {
            var item = new MenuItem
            {
                Header = label,
                IsCheckable = true,
                IsChecked = vm.Columns.IsShown(key),
                StaysOpenOnClick = true,
            };
            item.Click += (_, _) =>
            {
                vm.Columns.SetShown(key, item.IsChecked);
                // Find the column by its header.
                var column = CartGrid.Columns.FirstOrDefault(c => c.Header as string == header);
                if (column != null)
                    column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        var wrap = new MenuItem
        {
            Header = "Long names on two lines",
            IsCheckable = true,
            IsChecked = vm.Columns.WrapNames,
            StaysOpenOnClick = true,
        };
        wrap.Click += (_, _) =>
        {
            vm.Columns.WrapNames = wrap.IsChecked;
            ApplyNameWrapping(wrap.IsChecked);
        };
        menu.Items.Add(wrap);

        menu.Items.Add(new Separator());
        var reset = new MenuItem { Header = "Show everything again" };
        reset.Click += (_, _) =>
        {
            vm.Columns.Reset();
            foreach (DataGridColumn column in CartGrid.Columns)
            {
                column.Visibility = Visibility.Visible;
                // Item is skipped so the name column keeps its own sizing; the others go to Auto
                // and are then given fixed defaults by ResetCartWidths.
                if (column.Header as string != "Item")
                    column.Width = DataGridLength.Auto;
            }
            ResetCartWidths();
            ApplyNameWrapping(false);
            // After a reset every column is shown and wrapping is off, so only the wrap item ends
            // unchecked.
            foreach (var checkable in menu.Items.OfType<MenuItem>().Where(i => i.IsCheckable))
                checkable.IsChecked = checkable != wrap;
            RestoreFocusSoon();
        };
        menu.Items.Add(reset);
        menu.Closed += (_, _) => RestoreFocusSoon();
        return menu;
    }

    /// <summary>Widths as built into the grid, used when nothing was stored or it is reset.</summary>
    private void ResetCartWidths()
    {
        var defaults = new Dictionary<string, double>
        {
            ["Price"] = 110, ["Units"] = 70, ["Discount"] = 100, ["Tax"] = 60, ["Amount"] = 120,
        };
        foreach (DataGridColumn column in CartGrid.Columns)
        {
            if (column.Header is string header && defaults.TryGetValue(header, out var width))
                column.Width = new DataGridLength(width);
        }
    }

    /// <summary>
    /// The item name either kept on one line and cut short, or wrapped across lines.
    /// Wrapping lets the row height grow to fit the name.
    /// </summary>
    private void ApplyNameWrapping(bool wrap)
    {
        if (CartGrid.Columns.FirstOrDefault(c => c.Header as string == "Item") is not DataGridTextColumn nameColumn)
            return;
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, wrap ? TextWrapping.Wrap : TextWrapping.NoWrap));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 3)));
        nameColumn.ElementStyle = style;
        // NaN lets rows grow to fit wrapped names; without wrapping rows are fixed at 40.
        CartGrid.RowHeight = wrap ? double.NaN : 40;
        CartGrid.MinRowHeight = 40;
    }

    private void CartColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        // Called here as well in case the screen was loaded before its DataContext was set.
        SetUpCartColumns();
        if (_cartMenu == null)
            return;
        _cartMenu.PlacementTarget = CartColumnsButton;
        _cartMenu.Placement = PlacementMode.Bottom;
        _cartMenu.IsOpen = true;
    }

    /// <summary>
    /// Stopwatch ticks converted to milliseconds; the first key after start gives a very large gap,
    /// so it never joins an earlier burst.
    /// </summary>
    private double MsSinceLastKey()
        => (Stopwatch.GetTimestamp() - _lastScanKey) * 1000.0 / Stopwatch.Frequency;

    private void OnScannerText(object sender, TextCompositionEventArgs e)
    {
        // Enter is handled in key-down, so line breaks are kept out of the buffer.
        if (string.IsNullOrEmpty(e.Text) || e.Text == "\r" || e.Text == "\n")
            return;
        // A gap over 50 ms starts a new burst; the buffer is only cleared when it already holds
        // text.
        if (_scanBuffer.Length > 0 && MsSinceLastKey() > ScanMaxGapMs)
            _scanBuffer.Clear();
        _scanBuffer.Append(e.Text);
        _lastScanKey = Stopwatch.GetTimestamp();

        // Scanner keystrokes aimed anywhere but the entry box are swallowed.
        if (_scanBuffer.Length > 1 && !ReferenceEquals(e.OriginalSource, InputBox))
            e.Handled = true;
    }

    private async void OnScannerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter may come up to 100 ms after the last character, twice the in-burst gap, and the
        // burst needs at least 4 characters.
        var isScan = _scanBuffer.Length >= ScanMinLength && MsSinceLastKey() <= ScanMaxGapMs * 2;
        var code = _scanBuffer.ToString();
        // The buffer is cleared on every Enter, scan or not, so the next burst starts empty.
        _scanBuffer.Clear();
        if (!isScan || DataContext is not SalesViewModel vm)
            return;
        // Marking it handled stops the shortcut handler and the entry box from also acting on this
        // Enter.
        e.Handled = true;
        FocusEntry();
        try
        {
            await vm.ScanAsync(code);
        }
        catch (Exception)
        {
        }
    }

    private void OnShortcutKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || DataContext is not SalesViewModel vm)
            return;
        // Never while a scan is being typed in, or from another text box.
        if (_scanBuffer.Length > 0 && MsSinceLastKey() <= ScanMaxGapMs)
            return;
        if (e.OriginalSource is TextBox tb && !ReferenceEquals(tb, InputBox))
            return;
        if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != 0)
            return;
        var withShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        ICommand? command = e.Key switch
        {
            Key.OemPlus => withShift ? vm.RepeatCommand : vm.PayCommand,
            Key.Add => vm.RepeatCommand,
            Key.Subtract or Key.OemMinus => vm.LessCommand,
            Key.Escape => vm.EscapeCommand,
            Key.F2 => vm.LookupCommand,
            Key.F4 => vm.HoldCommand,
            Key.F5 => vm.HeldCommand,
            _ => null,
        };
        if (command == null)
            return;
        // Handled even when the command cannot execute, so the key never reaches the entry box.
        e.Handled = true;
        if (command.CanExecute(null))
            command.Execute(null);
        FocusEntry();
    }

    /// <summary>Focus the entry box once the current event has finished, so a control can
    /// close itself first.</summary>
    private void RestoreFocusSoon()
        => Dispatcher.BeginInvoke(FocusEntry, System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// A character is rejected when the box text it would produce fails IsValidEntry.
    /// </summary>
    private void InputBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !SalesViewModel.IsValidEntry(ProposedText(e.Text));

    private void InputBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pasted text is trimmed before checking; a non-text paste is checked as empty.
        var text = (e.DataObject.GetData(typeof(string)) as string ?? "").Trim();
        if (!SalesViewModel.IsValidEntry(ProposedText(text)))
            e.CancelCommand();
    }

    /// <summary>What the entry box would contain if the given text were typed or pasted in.</summary>
    private string ProposedText(string input)
    {
        var box = InputBox.Text;
        var start = InputBox.SelectionStart;
        // Example: text "12345", selection start 1, length 2, input "9" gives "1945".
        return box[..start] + input + box[(start + InputBox.SelectionLength)..];
    }

    /// <summary>After any mouse action, pull the cursor back to the entry box.</summary>
    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            RestoreFocusUnlessEditing(e.OriginalSource);
    }

    /// <summary>Focus the entry box, unless the target is one the user may edit:
    /// a combo box (customer, typing a name) or the opened drop-down part of one.</summary>
    private void RestoreFocusUnlessEditing(object? source)
    {
        // Clicks inside a combo box or its open list keep their focus so a customer name can be
        // typed.
        if (source is DependencyObject d &&
            (FindParent<ComboBox>(d) != null || FindParent<ComboBoxItem>(d) != null))
            return;
        // Menus and the column button keep their own focus.
        if (source is DependencyObject hit &&
            (FindParent<MenuItem>(hit) != null || FindParent<ContextMenu>(hit) != null ||
             FindParent<Button>(hit) == CartColumnsButton))
            return;
        // Deferred to Input priority so the clicked control finishes its own focus handling first.
        Dispatcher.BeginInvoke(FocusEntry, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        // Day and month names follow the current culture.
        DateText.Text = now.ToString("ddd, d MMM yyyy", CultureInfo.CurrentCulture);
        ClockText.Text = now.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
    }

    private void FocusEntry()
    {
        if (_cartMenu is { IsOpen: true })
            return;                // the column list is open; choosing from it is not typing
        // Focus is only put back on the entry box when this window is the active one.
        var window = Window.GetWindow(this);
        // Taking focus in an inactive window would pull input away from a dialog the cashier is
        // using.
        if (window == null || !window.IsActive)
            return;
        InputBox.Focus();
        // The caret goes to the end so typing continues after existing text.
        InputBox.CaretIndex = InputBox.Text.Length;
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current != null)
        {
            if (current is T hit)
                return hit;
            // Elements outside the visual tree, such as content elements or an item in a popup,
            // are followed up the logical tree; a null visual parent also falls back to the
            // logical parent.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
