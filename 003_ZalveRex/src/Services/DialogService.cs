/*
 * Creates the app's windows for the view models the screens pass in, parents each to the window in
 * front, and turns each modal outcome into a return value: null or false when the window was not
 * accepted. The product image window and the QR orders window are modeless and single-instance.
 * Their fields hold the open window, so a second request only activates it, and the window's
 * Closed handler clears the field so that the next request opens a new one.
 */
using System.Windows;
using Microsoft.Win32;
using ZalveRex.ViewModels;
using ZalveRex.Views;

namespace ZalveRex.Services;

/// <summary>Opens the dialogs and side windows that the screens ask for, over the window in front.</summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Non-null only while the customers' picture window opened by ShowImageWindow is open.
    /// </summary>
    private ProductImageWindow? _imageWindow;
    private QrOrdersWindow? _qrOrdersWindow;

    public bool IsImageWindowOpen => _imageWindow is not null;
    public bool IsQrOrdersOpen => _qrOrdersWindow is not null;

    /// <summary>
    /// ShowDialog returns true only when the window closed with DialogResult set to true.
    /// </summary>
    public SaleDto? ShowPayment(PaymentViewModel viewModel)
    {
        var window = Owned(new PaymentWindow(viewModel));
        return window.ShowDialog() == true ? window.Result : null;
    }

    public (ReturnDto Saved, bool Print)? ShowReturn(ReturnViewModel viewModel)
    {
        var window = Owned(new ReturnWindow(viewModel));
        // Both the accepted close and a non-null Result are needed; the second value comes from
        // the window's IsExchange.
        return window.ShowDialog() == true && window.Result is { } saved ? (saved, window.IsExchange) : null;
    }

    public GrantRequestDto? AskExtraPermissions(GrantViewModel viewModel)
    {
        var window = Owned(new GrantWindow(viewModel));
        return window.ShowDialog() == true ? window.Result : null;
    }

    public ProductDto? LookupProduct(ProductLookupViewModel viewModel)
    {
        var window = Owned(new ProductLookupWindow(viewModel));
        return window.ShowDialog() == true ? window.Product : null;
    }

    public (AccountPaymentResult Result, decimal RefundedCash)? ShowAccountPayment(AccountPaymentViewModel viewModel)
    {
        var window = Owned(new AccountPaymentWindow(viewModel));
        // The refunded cash returned alongside the result is the window's Change.
        return window.ShowDialog() == true && window.Result is { } result ? (result, window.Change) : null;
    }

    public T? PickFromList<T>(string title, IReadOnlyList<T> items, Func<T, string> text) where T : class
    {
        // Each item is wrapped with its display text, and the choice is cast back with as, so a
        // value of another type comes back as null.
        var window = Owned(new PickListWindow(title, items.Select(i => new PickListItem(i, text(i))).ToList()));
        return window.ShowDialog() == true ? window.Chosen?.Value as T : null;
    }

    /// <summary>
    /// With no window in front, the box is shown without an owner.
    /// </summary>
    public bool Confirm(string message, string title) =>
        (Front() is { } owner
            ? MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;

    public PrescriptionDto? AskPrescription(IReadOnlyList<string> medicines)
    {
        var window = Owned(new PrescriptionWindow(medicines));
        return window.ShowDialog() == true ? window.Prescription : null;
    }

    /// <summary>
    /// The save delegate is handed to the window, which runs it; the result is true only when the
    /// window closed accepted.
    /// </summary>
    public bool AskPassword(string title, string intro, bool askCurrent, Func<string, string, Task> save) =>
        Owned(new PasswordWindow(title, intro, askCurrent, save)).ShowDialog() == true;

    /// <summary>
    /// Modeless and not tracked, so each call opens another help window.
    /// </summary>
    public void ShowHelp() => Owned(new HelpWindow()).Show();

    public string? PickImageFile(string title = "Choose an image")
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
        };
        return dialog.ShowDialog(Front()) == true ? dialog.FileName : null;
    }

    public void PreviewImage(ProductImageViewModel viewModel) => Owned(new ProductImageWindow(viewModel)).ShowDialog();

    public void ShowImageWindow(ProductImageViewModel viewModel)
    {
        // A second request only brings the open window forward instead of opening a duplicate.
        if (_imageWindow is not null)
        {
            _imageWindow.Activate();
            return;
        }
        // The customers' screen: a second monitor when there is one, filled.
        var window = new ProductImageWindow(viewModel);
        // Only the first non-primary monitor is used; with a single monitor, the window opens
        // where WPF puts it by default.
        var screens = System.Windows.Forms.Screen.AllScreens;
        var other = screens.FirstOrDefault(s => !s.Primary);
        if (other is not null)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = other.WorkingArea.Left;
            window.Top = other.WorkingArea.Top;
            // Maximizing after Loaded fills the monitor the window was moved to, not the one it
            // started on.
            window.Loaded += (_, _) => window.WindowState = WindowState.Maximized;
        }
        // Not passed through Owned, so this window does not minimize with the till window or stay
        // above it.
        window.Closed += (_, _) => _imageWindow = null;
        _imageWindow = window;
        window.Show();
    }

    /// <summary>
    /// maxPercent appears only in the prompt text, e.g. 12.5 shows as "0 to 12.5" and 10 as "0 to
    /// 10".
    /// </summary>
    public decimal? AskDiscountPercent(string productName, decimal maxPercent, decimal currentPercent) =>
        AskNumber("Discount", $"Discount on {productName}, in percent (0 to {maxPercent:0.##}):", currentPercent, true);

    public decimal? AskNumber(string title, string prompt, decimal? initialValue, bool allowDecimals)
    {
        var window = Owned(new NumberPadWindow(title, prompt, initialValue, allowDecimals));
        return window.ShowDialog() == true ? window.Value : null;
    }

    public QuoteDetails? AskQuoteDetails(string defaultName)
    {
        var window = Owned(new QuoteDetailsWindow(defaultName));
        return window.ShowDialog() == true ? window.Details : null;
    }

    public string? GenerateBarcode(string? existingBarcode, string productName, decimal price, Func<string, Task<bool>> isTaken)
    {
        // The service passes itself so the generator window can open further dialogs the same way.
        var window = Owned(new BarcodeGeneratorWindow(existingBarcode, productName, price, isTaken, this));
        return window.ShowDialog() == true ? window.Barcode : null;
    }

    public string? AskText(string title, string prompt, string? initial = null, bool required = false, string okText = "OK")
    {
        var window = Owned(new TextPromptWindow(title, prompt, initial, required, okText));
        return window.ShowDialog() == true ? window.Text : null;
    }

    public TabsChoice ShowTabs(TabsViewModel viewModel)
    {
        // The choice is read from the view model whatever the dialog returned.
        Owned(new TabsWindow(viewModel)).ShowDialog();
        // Null when the list was closed without a choice; the callers check for it.
        return viewModel.Choice!;
    }

    public void ShowRooms(RoomsViewModel viewModel) => Owned(new RoomsWindow(viewModel)).ShowDialog();

    public IReadOnlyList<Guid>? AskChoices(string dish, IReadOnlyList<ChoiceGroupDto> groups)
    {
        var window = Owned(new ChoicesWindow(dish, groups));
        return window.ShowDialog() == true ? window.Picked : null;
    }

    /// <summary>
    /// Modeless and not tracked, so repeated calls open more kitchen windows.
    /// </summary>
    public void ShowKitchen(KitchenViewModel viewModel) => Owned(new KitchenWindow(viewModel)).Show();

    public void ShowQr(string title, string intro, string qrText, string footnote) =>
        Owned(new QrWindow(title, intro, qrText, footnote)).ShowDialog();

    public void ShowQrOrders(QrOrdersViewModel viewModel)
    {
        if (_qrOrdersWindow is not null)
        {
            _qrOrdersWindow.Activate();
            return;
        }
        // Unlike the picture window, this one is owned, so it stays above the till window.
        var window = Owned(new QrOrdersWindow(viewModel));
        window.Closed += (_, _) => _qrOrdersWindow = null;
        _qrOrdersWindow = window;
        window.Show();
    }

    /// <summary>
    /// Without a suggested name, the title is used, e.g. "Quote" becomes "Quote.pdf".
    /// </summary>
    public void PreviewDocument(QuestPDF.Infrastructure.IDocument document, string title, string? suggestedFileName) =>
        Owned(new DocumentPreviewWindow(document, title, suggestedFileName ?? title + ".pdf")).ShowDialog();

    /// <summary>The window in front: the active one, else the main window.</summary>
    private static Window? Front() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
        ?? Application.Current?.MainWindow;

    /// <summary>
    /// The owner is set only when it is visible and is not the window itself, because WPF throws
    /// when the owner is a window not yet shown or the window being owned; otherwise the window
    /// keeps its own startup location.
    /// </summary>
    private static T Owned<T>(T window) where T : Window
    {
        if (Front() is { IsVisible: true } owner && !ReferenceEquals(owner, window))
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        return window;
    }
}
