using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalveRex.ViewModels;

namespace ZalveRex.Services;

/// <summary>Opens modal screens over the main window. Lets ViewModels stay UI-framework-agnostic.</summary>
public interface IDialogService
{
    /// <summary>Open the payment screen. Returns the saved sale, or null if cancelled.</summary>
    SaleDto? ShowPayment(PaymentViewModel viewModel);

    /// <summary>
    /// Open the return screen. Returns the saved return plus whether to print it, or null
    /// if cancelled.
    /// </summary>
    (ReturnDto Saved, bool Print)? ShowReturn(ReturnViewModel viewModel);

    /// <summary>
    /// A manager grants a cashier a few temporary permissions ("Give access…").
    /// Returns the grant request, or null if cancelled.
    /// </summary>
    GrantRequestDto? AskExtraPermissions(GrantViewModel viewModel);

    /// <summary>Search for a product; returns the one to add, or null if cancelled.</summary>
    ProductDto? LookupProduct(ProductLookupViewModel viewModel);

    /// <summary>
    /// Record a payment against a credit account. Returns what was recorded plus the cash
    /// refunded, or null if cancelled.
    /// </summary>
    (AccountPaymentResult Result, decimal RefundedCash)? ShowAccountPayment(AccountPaymentViewModel viewModel);

    /// <summary>Simple "pick one from a searchable list" dialog. Returns null if cancelled.</summary>
    /// <param name="items">The items to pick from.</param>
    /// <param name="text">Given an item, the text shown for it in the list (and searched on).</param>
    T? PickFromList<T>(string title, IReadOnlyList<T> items, Func<T, string> text) where T : class;

    /// <summary>A yes/no confirmation (destructive actions). True when the user confirms.</summary>
    bool Confirm(string message, string title);

    /// <summary>
    /// The prescription for this sale: the patient's details and which medicines it covers
    /// (<paramref name="medicines"/> is the bill's product names). Null if cancelled.
    /// </summary>
    PrescriptionDto? AskPrescription(IReadOnlyList<string> medicines);

    /// <summary>
    /// The setup password page: first-time setup, or — signed in — a change after
    /// entering the current one. <paramref name="save"/> runs with a valid
    /// (current, new) pair when "Save password" is pressed. Returns true when
    /// a new password was saved; false when cancelled or nothing was entered.
    /// </summary>
    bool AskPassword(string title, string intro, bool askCurrent,
        Func<string, string, System.Threading.Tasks.Task> save);

    /// <summary>Help &amp; guide: how to use the desktop app.</summary>
    void ShowHelp();

    /// <summary>
    /// Picker for an image from disk (file dialog filtered to images); null if cancelled.
    /// </summary>
    string? PickImageFile(string title = "Choose an image");

    /// <summary>
    /// Previews the current product's image + info on this screen, as it looks on the
    /// client display.
    /// </summary>
    void PreviewImage(ProductImageViewModel viewModel);

    /// <summary>
    /// Open the product-picture window on the secondary monitor — the
    /// <see cref="FeatureCodes.PictureWindow"/> add-on.
    /// </summary>
    void ShowImageWindow(ProductImageViewModel viewModel);

    /// <summary>Whether the picture window is currently open.</summary>
    bool IsImageWindowOpen { get; }

    /// <summary>
    /// Small dialog asking for a discount percentage on a product (0–<paramref name="maxPercent"/>).
    /// Pre-filled with <paramref name="currentPercent"/>. Returns null if cancelled.
    /// </summary>
    decimal? AskDiscountPercent(string productName, decimal maxPercent, decimal currentPercent);

    /// <summary>Small dialog asking for a number (weight in kg, etc.). Null if cancelled.</summary>
    decimal? AskNumber(string title, string prompt, decimal? initialValue, bool allowDecimals);

    /// <summary>
    /// Dialog for saving the current bill as a named quote — returns the entered
    /// details, or null if cancelled.
    /// </summary>
    QuoteDetails? AskQuoteDetails(string defaultName);

    /// <summary>
    /// Choose a product's barcode — reuse the existing one, or make one up.
    /// Null if cancelled; the caller writes whatever was kept into the barcode box.
    /// </summary>
    string? GenerateBarcode(string? existingBarcode, string productName, decimal price,
        Func<string, Task<bool>> isTaken);

    /// <summary>One-line text prompt. Null if cancelled.</summary>
    /// <param name="okText">The button caption — OK by default.</param>
    string? AskText(string title, string prompt, string?
        initial = null, bool required = false, string okText = "OK");

    /// <summary>
    /// Picking up an open tab — a list of tabs; the ViewModel decides what the
    /// chosen tab means.
    /// </summary>
    TabsChoice ShowTabs(TabsViewModel viewModel);

    /// <summary>Shows the rooms.</summary>
    void ShowRooms(RoomsViewModel viewModel);

    /// <summary>
    /// Ask which choices a dish takes: one picker per group, in
    /// <paramref name="groups"/> order. Null if cancelled.
    /// </summary>
    IReadOnlyList<Guid>? AskChoices(string dish, IReadOnlyList<ChoiceGroupDto> groups);

    /// <summary>The kitchen screen: the food orders in and not yet ready.</summary>
    void ShowKitchen(KitchenViewModel viewModel);

    /// <summary>Shows a QR code with a title, an intro and a footnote.</summary>
    void ShowQr(string title, string intro, string qrText, string footnote);

    /// <summary>The order-by-QR queue: orders coming in from phones.</summary>
    void ShowQrOrders(QrOrdersViewModel viewModel);

    /// <summary>Whether the mobile-orders window is currently open.</summary>
    bool IsQrOrdersOpen { get; }

    /// <summary>
    /// Preview a generated PDF in an in-app viewer. The caller builds the document;
    /// <paramref name="suggestedFileName"/> is the download's default name.
    /// </summary>
    void PreviewDocument(QuestPDF.Infrastructure.IDocument document, string title, string? suggestedFileName);
}
