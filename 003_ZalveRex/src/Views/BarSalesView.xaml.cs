using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

public partial class BarSalesView : UserControl
{
    // Scanner detection. A barcode wand types each character well within
    // 50 ms of the last, so keys that arrive this close together are a scan.
    // Shortcuts are held back while a scan is under way.
    private const int ScanMaxGapMs = 50;
    /// <summary>
    /// Stopwatch ticks of the last text key. It starts at zero, so the first key after loading
    /// always begins a new burst.
    /// </summary>
    private long _lastKey;
    /// <summary>
    /// Count of text keys in the current run, each within ScanMaxGapMs of the one before. Enter in
    /// the search box resets it to zero.
    /// </summary>
    private int _burst;

    public BarSalesView()
    {
        InitializeComponent();

        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => UpdateClock();

        Loaded += async (_, _) =>
        {
            UpdateClock();
            clock.Start();
            FocusSearch();
            var menu = Till?.BarMenu;
            if (menu is not null && menu.Categories.Count == 0) await menu.LoadAsync();
        };
        Unloaded += (_, _) => clock.Stop();

        // Tunnels down from the window, so this sees every key first.
        PreviewTextInput += (_, _) =>
        {
            // A key more than 50 ms after the last one starts a new run at 1. Someone typing by
            // hand stays at 1, so their shortcuts still work.
            _burst = MsSinceLastKey() <= ScanMaxGapMs ? _burst + 1 : 1;
            _lastKey = Stopwatch.GetTimestamp();
        };

        PreviewKeyDown += OnShortcutKeyDown;
        PreviewMouseUp += (_, e) => RestoreFocusUnlessEditing(e.OriginalSource);

        CustomerCombo.DropDownClosed += (_, _) => FocusSoon();

        // Returning to this tab from another should land the cursor in the
        // search box rather than wherever was last left.
        IsVisibleChanged += (_, _) => { if (IsVisible) FocusSoon(); };
    }

    private SalesViewModel? Till => DataContext as SalesViewModel;

    /// <summary>
    /// Converts ticks to milliseconds, e.g. 500,000 ticks at a Frequency of 10,000,000 per second
    /// is 50 ms.
    /// </summary>
    private double MsSinceLastKey() =>
        (Stopwatch.GetTimestamp() - _lastKey) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Two quick keys mark a scan. The 100 ms limit lets the burst lapse once the wand goes quiet,
    /// so shortcuts come back without any further key.
    /// </summary>
    private bool InBurst => _burst >= 2 && MsSinceLastKey() <= 100;

    /// <summary>
    /// Pay, repeat, less and hold are single keys, the way a bar runs them:
    /// "=" pays, "+" repeats, "-" takes one off, F4 holds the sale and F5
    /// brings back a held one.
    /// </summary>
    private void OnShortcutKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (Till is not { BarMenu: { } menu }) return;

        // Ctrl and Alt chords are left alone, and other text boxes keep
        // their keys.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return;
        // Only the search box shares its keys with the shortcuts. Any other text box keeps "+",
        // "-" and Escape as typed text.
        if (e.OriginalSource is TextBox box && box != SearchBox) return;

        // Mid-stream, the keys belong to the barcode. The one exception is
        // Enter, which ends it.
        if (InBurst && e.Key != Key.Enter) return;

        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Shift with "=" gives "+" on the main keyboard, so that chord repeats rather than pays.
        ICommand? command = e.Key switch
        {
            Key.OemPlus => shift ? Till.RepeatCommand : Till.PayCommand,
            Key.Add => Till.RepeatCommand,
            Key.Subtract or Key.OemMinus => Till.LessCommand,
            Key.F4 => Till.HoldCommand,
            Key.F5 => Till.HeldCommand,

            // Start keying a search.
            Key.F2 => Search(),

            Key.Escape => GoBack(),
            _ => null,
        };

        if (command is null) return;

        // The key is marked handled even when the command cannot run, so it never reaches the
        // search box as text.
        e.Handled = true;
        if (command.CanExecute(null)) command.Execute(null);
        FocusSearch();

        // Returns null so the caller skips its execute and refocus steps; this does its own.
        ICommand? Search()
        {
            e.Handled = true;
            if (menu.ShowTabs) menu.ShowTabs = false;
            FocusSearch();
            SearchBox.SelectAll();
            return null;
        }

        // Escape clears the search first, then closes the tabs, and only
        // then calls off the sale.
        ICommand? GoBack()
        {
            e.Handled = true;
            if (menu.Search.Length > 0) menu.Search = "";
            else if (menu.ShowTabs) menu.ShowTabs = false;
            else Till.CancelSaleCommand.Execute(null);
            FocusSearch();
            return null;
        }
    }

    /// <summary>
    /// Enter adds the item if the search shows exactly one. Otherwise, when
    /// no more than one item is shown, the text is taken as a barcode.
    /// </summary>
    private async void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (Till is not { BarMenu: { } menu }) return;

        e.Handled = true;
        var entered = SearchBox.Text.Trim();
        // Enter ends any scan burst, so the keys after it count as fresh.
        _burst = 0;
        if (entered.Length == 0) return;

        if (menu.AddOnlyMatch()) return;

        // More than one item shown and nothing exact: ordering an arbitrary
        // item would be worse than waiting.
        if (menu.Tiles.Count > 1) return;

        // Cleared before the lookup is awaited, so the box is already empty for the next entry
        // while the scan runs.
        menu.Search = "";
        try
        {
            await Till.ScanAsync(entered);
        }
        catch (Exception)
        {
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Tile_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MenuTile tile }) return;
        if (Till?.BarMenu is not { } menu) return;

        e.Handled = true;
        menu.AskQuantityCommand.Execute(tile);
        FocusSoon();
    }

    private void TabCard_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TabCard card }) return;
        if (Till?.BarMenu is not { } menu) return;

        menu.SelectedTab = card;
        menu.OrderForTabCommand.Execute(null);
    }

    private void RestoreFocusUnlessEditing(object source)
    {
        var element = source as DependencyObject;
        if (element is not null)
        {
            // Clicks inside a combo box or its drop-down keep their focus. Taking it away would
            // close the list mid-pick.
            if (FindParent<ComboBox>(element) is not null) return;
            if (FindParent<ComboBoxItem>(element) is not null) return;
        }

        FocusSoon();
    }

    /// <summary>
    /// Queued at Input priority so it runs after the click or drop-down has finished moving focus
    /// itself.
    /// </summary>
    private void FocusSoon() =>
        Dispatcher.BeginInvoke(new Action(FocusSearch), DispatcherPriority.Input);

    private void FocusSearch()
    {
        var window = Window.GetWindow(this);
        // Focus is taken only while this window is active, so another window in front keeps its
        // focus.
        if (window is null || !window.IsActive) return;
        SearchBox.Focus();
        // Putting the caret at the end means further typing adds to the text rather than landing
        // mid-word.
        SearchBox.CaretIndex = SearchBox.Text.Length;
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm", CultureInfo.CurrentCulture);
        DateText.Text = now.ToString("ddd d MMM", CultureInfo.CurrentCulture);
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        var current = child;
        while (current is not null)
        {
            if (current is T match) return match;
            // Content elements such as a Run are not Visuals and have no visual parent, so they
            // climb the logical tree. Visuals fall back to the logical parent when the visual one
            // is null.
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
