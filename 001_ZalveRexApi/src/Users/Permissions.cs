using ZalveRex.Api.Business;

namespace ZalveRex.Api.Users;

/// <summary>The named switches a staff login can be allowed, listed in one place.</summary>
public static class Permissions
{
    /// <summary>
    /// These values are the stored keys, so renaming one drops it from saved lists the next time
    /// they go through Clean. Each new key also needs an entry in All, or IsKnown and Clean ignore
    /// it.
    /// </summary>
    public const string Sell = "Sell";
    public const string Discount = "Discount";
    public const string ReturnsWithoutApproval = "ReturnsWithoutApproval";
    public const string ApproveReturns = "ApproveReturns";
    public const string StaffAppOrders = "StaffAppOrders";
    public const string StaffAppPayments = "StaffAppPayments";
    public const string VoidTabItems = "VoidTabItems";
    public const string ManageFloor = "ManageFloor";
    /// <summary>
    /// Bar-only switches are hidden by For unless the type is BarRestaurant, and a null type hides
    /// them too.
    /// </summary>
    public const string DjBooth = "DjBooth";
    public const string Performer = "Performer";
    public const string FloorTasks = "FloorTasks";
    public const string ApproveFloorReports = "ApproveFloorReports";
    public const string Products = "Products";
    public const string Stock = "Stock";
    public const string Purchases = "Purchases";
    public const string Customers = "Customers";
    public const string Reports = "Reports";

    /// <summary>One switch a login can be allowed to work with.</summary>
    /// <param name="Key">What it's called in every submission.</param>
    /// <param name="Group">Roughly where in the app it sits, so the list isn't one long pile.</param>
    /// <param name="BarOnly">Only means something on a bar.</param>
    public sealed record Info(string Key, string Group, string Name, string Description, bool BarOnly = false);

    /// <summary>
    /// This is an exact, case-sensitive match: "sell" is not known here, even though Clean would
    /// keep it as "Sell".
    /// </summary>
    public static bool IsKnown(string key) => Keys.Contains(key);

    /// <summary>The switches a business of this kind has any use for — bar-only ones are
    /// offered only to a bar.</summary>
    public static IReadOnlyList<Info> For(BusinessType? type) =>
        All.Where(p => !p.BarOnly || type == BusinessType.BarRestaurant).ToList();

    /// <summary>Keep only the keys the app knows about, in the order of <see cref="All"/>.</summary>
    public static List<string> Clean(IEnumerable<string> keys)
    {
        // A null list counts as empty and gives back an empty list. The match ignores case, so
        // "sell" is kept as "Sell", and duplicates come out only once.
        var wanted = (keys ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The output follows the order of All, not the order given, so ["Reports","Sell"] comes
        // back as ["Sell","Reports"].
        return All.Where(p => wanted.Contains(p.Key)).Select(p => p.Key).ToList();
    }

    /// <summary>Everything there is, in the order it is listed — Till work first.</summary>
    public static readonly IReadOnlyList<Info> All =
    [
        new(Sell, Group: "Till", Name: "Sell", Description: "Sales, quotations and customer payments on the till."),
        new(Discount, Group: "Till", Name: "Give discounts", Description: "Take money off a line on a sale or quotation."),
        new(
            ReturnsWithoutApproval, Group: "Till", Name: "Do returns without approval",
            Description: "Take goods back within the return time limit without a manager signing in."),
        new(
            ApproveReturns, Group: "Till", Name: "Approve returns",
            Description: "Sign in to approve someone else's return, and do any return."),
        new(StaffAppOrders, Group: "Bar", Name: "Take orders on the staff app",
            Description: "Their own tables and tabs, from the phone.", BarOnly: true),
        new(StaffAppPayments, Group: "Bar", Name: "Take payment on the staff app",
            Description: "Take the money at the table and hand it to the bar.", BarOnly: true),
        new(VoidTabItems, Group: "Bar", Name: "Void items on tabs",
            Description: "Remove an item from a tab (the stock goes back).", BarOnly: true),
        new(ManageFloor, Group: "Bar", Name: "Manage the floor",
            Description: "See every table order, who has it and its money, and give orders to any waiter.", BarOnly: true),
        new(DjBooth, Group: "Bar", Name: "DJ booth",
            Description: "Song requests and karaoke sign-ups from customers' phones, and the DJ's tips.", BarOnly: true),
        new(Performer, Group: "Bar", Name: "Performer",
            Description: "A singer or host booked for events: customers tip them on their phones; they see their tips.", BarOnly: true),
        new(FloorTasks, Group: "Shop floor", Name: "Shop-floor work on the phone",
            Description: "Price checks, stock reports, shelf counts."),
        new(
            ApproveFloorReports, Group: "Shop floor", Name: "Approve floor reports",
            Description: "Accept or reject what workers report; see losses."),
        new(Products, Group: "Back office", Name: "Products, categories and prices",
            Description: "Add and change products, categories, prices and happy hours."),
        new(Stock, Group: "Back office", Name: "Stock", Description: "See stock and record stock movements."),
        new(
            Purchases, Group: "Back office", Name: "Purchases and suppliers",
            Description: "Record purchases, suppliers and supplier payments."),
        new(Customers, Group: "Back office", Name: "Customers", Description: "Add and change customers."),
        new(Reports, Group: "Back office", Name: "Reports and dashboard",
            Description: "All reports and the dashboard, and everyone's handovers."),
    ];

    /// <summary>The back-office switches.</summary>
    public static readonly IReadOnlyList<string> BackOffice =
        [Products, Stock, Purchases, Customers, Reports, ApproveFloorReports];

    /// <summary>
    /// Built from All, so it has to be declared after All: static fields initialise in textual
    /// order, and placing this line above All would make the Select run on null. The lookup is
    /// case-sensitive, unlike Clean.
    /// </summary>
    private static readonly HashSet<string> Keys = All.Select(p => p.Key).ToHashSet();
}
