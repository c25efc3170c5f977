/*
 * Fills the About window from the business type and name passed in: a lead sentence and feature
 * cards chosen by type, the installed version, and the computer's name, OS and .NET version. The
 * check button asks UpdateNotices directly, then either hands a found update to the main window's
 * update card or, without one, only states it. The notes button likewise goes through that card
 * when present, else fetches the notes and shows them in a dialog. Links open through the shell.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.Views;

/// <summary>
/// What the app is for, the installed version and this computer, a check for updates
/// and the notes of this version.
/// </summary>
public partial class AboutWindow : Window
{
    private readonly UpdateBannerViewModel? _updates;
    private readonly string _businessType;

    /// <param name="updates">The main window's update card, so a check here shows it there.
    /// Null where there is none; the notes then open in their own window.</param>
    public AboutWindow(UpdateBannerViewModel? updates, string businessType, string businessName)
    {
        InitializeComponent();
        _updates = updates;
        _businessType = businessType;
        VersionText.Text = UpdateNotices.Current.ToString();
        ComputerText.Text = $"This computer: {Environment.MachineName}  ·  {RuntimeInformation.OSDescription}  ·  .NET {Environment.Version}";
        // Blank or whitespace names fall back to the bare product name.
        Footer.Text = string.IsNullOrWhiteSpace(businessName)
            ? "ZalveRex"
            : "ZalveRex at " + businessName;
        // Types not listed here, including an empty string, get the general description.
        Lead.Text = businessType switch
        {
            "BarRestaurant" => "The till for your bar or restaurant: tabs, the kitchen, table orders from customers' phones, staff and stock.",
            "Pharmacy" => "The till for your pharmacy: prescriptions, expiry dates, stock and every sale on record.",
            "AutoShop" => "The till for your spares shop: parts, job cards, quotations and stock.",
            "Supermarket" => "The till for your supermarket: fast scanning, stock, purchases and the shop floor on the phone.",
            _ => "Point of sale and stock control: the till on the shop computer, and the owner's app on the phone.",
        };
        Points.ItemsSource = PointsFor(businessType);
    }

    /// <summary>
    /// One card in the Points list; Icon holds a single-character glyph string.
    /// </summary>
    public sealed record Point(string Icon, string Title, string Text);

    private static List<Point> PointsFor(string businessType)
    {
        var points = new List<Point>
        {
            new("\uE7BF", "Sell fast", "Scan or tap, take cash, mobile money or card, and print or send the receipt."),
            new("\uE8F1", "Stock that adds up", "Every sale, purchase and count moves the stock. See what's low before it runs out."),
            new("\uE9D2", "Reports and the dashboard", "Today's sales, profit, the best sellers and every till, also on the owner's phone."),
            new("\uE716", "Staff and their access", "Positions decide what each person may do; every action is on record."),
        };
        // Only the bar and restaurant type gets the two extra cards, inserted at index 1 so they
        // follow "Sell fast"; that list ends with 7 cards, every other type with 5.
        if (businessType == "BarRestaurant")
        {
            points.InsertRange(1,
            [
                new Point("\uE8A5", "Tabs, rounds and the kitchen", "Tabs per table or customer, tickets to the bar and the kitchen, rooms for hire."),
                new Point("\uE8EA", "Orders from customers' phones", "Customers scan the table's card and order; waiters take it, the kitchen follows."),
            ]);
        }
        points.Add(new Point("\uE895", "Updates by themselves", "ZalveRex checks for updates every hour and installs them in the app."));
        return points;
    }

    /// <summary>States what the check found, in green when all is well, else in blue.</summary>
    private void Status(string text, bool good)
    {
        StatusText.Text = text;
        // New brushes on each call: green text on a light green box when good, dark blue on light
        // blue otherwise.
        StatusText.Foreground = new SolidColorBrush(good ? Color.FromRgb(21, 128, 61) : Color.FromRgb(30, 58, 138));
        StatusBox.Background = new SolidColorBrush(good ? Color.FromRgb(220, 252, 231) : Color.FromRgb(219, 234, 254));
        StatusBox.Visibility = Visibility.Visible;
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole check so repeated clicks don't start parallel checks; the finally
        // block restores it on every path, including the early returns.
        CheckButton.IsEnabled = false;
        CheckButton.Content = "Checking…";
        try
        {
            // checkedOk false is reported as not reaching the update site; true with a null offer
            // as being up to date.
            var (offer, checkedOk) = await UpdateNotices.CheckNowAsync(_businessType);
            if (!checkedOk)
            {
                Status("Couldn't reach daltano.example. Check the internet and try again.", false);
                return;
            }
            if (offer is null)
            {
                Status($"You have the latest version: ZalveRex {UpdateNotices.Current}.", true);
                return;
            }
            // With a main-window card, the card runs its own check so the update shows there;
            // without one, this computer is only told to ask the owner.
            if (_updates is not null)
            {
                Status("ZalveRex " + offer.Version + " is ready to download.", false);
                await _updates.CheckFromAboutAsync();
            }
            else
            {
                Status("ZalveRex " + offer.Version + " is out. Ask the owner to update this computer (they sign in and press Download).", false);
            }
        }
        finally
        {
            CheckButton.IsEnabled = true;
            CheckButton.Content = "Check for updates";
        }
    }

    private async void OnWhatsNew(object sender, RoutedEventArgs e)
    {
        if (_updates is not null)
        {
            // The main window's own card shows this version's notes.
            await _updates.ShowThisVersionFromAboutAsync();
            return;
        }
        var notes = await UpdateNotices.InThisVersionAsync(_businessType, null, 3);
        new WhatsNewWindow(notes, false) { Owner = this }.ShowDialog();
    }

    private void OnPhoneApp(object sender, RoutedEventArgs e) => Open("https://daltano.example/downloads/pos-mobile");

    private void OnLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink doesn't also try to navigate inside the window.
        e.Handled = true;
    }

    private static void Open(string url)
    {
        // Shell execute opens the URL with the system's default handler; a failure to start it is
        // swallowed so the window stays open.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser set up */ }
    }
}
