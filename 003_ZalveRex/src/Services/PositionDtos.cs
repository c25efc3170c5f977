using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRex.Services;

/// <summary>One permission: its key, group, name and description.</summary>
public sealed record PermissionInfoDto(string Key, string Group, string Name, string Description);

/// <summary>
/// The permission keys on the till, with a short display name for each.
/// </summary>
public static class Perms
{
    /// <summary>
    /// These strings are sent to and compared with the server, so changing a value breaks matching
    /// with stored positions.
    /// </summary>
    public const string Sell = "Sell";
    public const string Discount = "Discount";
    public const string ReturnsWithoutApproval = "ReturnsWithoutApproval";
    public const string ApproveReturns = "ApproveReturns";
    public const string StaffAppOrders = "StaffAppOrders";
    public const string StaffAppPayments = "StaffAppPayments";
    public const string VoidTabItems = "VoidTabItems";
    public const string FloorTasks = "FloorTasks";
    public const string ApproveFloorReports = "ApproveFloorReports";
    public const string Products = "Products";
    public const string Stock = "Stock";
    public const string Purchases = "Purchases";
    public const string Customers = "Customers";
    public const string Reports = "Reports";

    /// <summary>
    /// The permissions that open back-office screens; ApproveFloorReports is listed here although
    /// it sits with the floor permissions above.
    /// </summary>
    public static readonly IReadOnlyList<string> BackOffice =
    [
        Products, Stock, Purchases, Customers, Reports, ApproveFloorReports
    ];

    /// <summary>
    /// Every key above has a name here; a key added above but not here falls back to showing the
    /// raw key.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        [Sell] = "sell",
        [Discount] = "discounts",
        [ReturnsWithoutApproval] = "returns",
        [ApproveReturns] = "approve returns",
        [StaffAppOrders] = "take orders",
        [StaffAppPayments] = "take payment",
        [VoidTabItems] = "void tab items",
        [FloorTasks] = "shop-floor work",
        [ApproveFloorReports] = "approve floor reports",
        [Products] = "products",
        [Stock] = "stock",
        [Purchases] = "purchases",
        [Customers] = "customers",
        [Reports] = "reports"
    };

    /// <summary>
    /// Unknown keys come back unchanged, so a permission the server knows but this list does not
    /// still shows as its key text.
    /// </summary>
    public static string Display(string key) =>
        Names.GetValueOrDefault(key, key);
}

/// <summary>A position and the permissions it gives. UsersText folds the count into one phrase for a list item.</summary>
public sealed record PositionDto(Guid Id, string Name,
    IReadOnlyList<string> Permissions, int SortOrder, int Users)
{
    /// <summary>
    /// Only exactly 1 takes the singular; 0 reads "nobody", and any other count, negative included,
    /// uses "people".
    /// </summary>
    public string UsersText => Users switch
    {
        0 => "nobody",
        1 => "1 person",
        _ => $"{Users} people"
    };
}

/// <summary>A position's name and permissions, as saved (the service's SavePositionRequest).</summary>
public sealed record SavePositionDto(string Name, IReadOnlyList<string> Permissions);

/// <summary>Extra permissions for one person for a while: Hours wins over Until; neither means until removed.</summary>
public sealed record GrantRequestDto(IReadOnlyList<string> Permissions, string? Label, string? Reason,
    int? Hours, DateTimeOffset? Until);

/// <summary>Extra permissions given to one person (the service's GrantResponse).</summary>
public sealed record GrantDto(Guid Id, IReadOnlyList<string> Permissions, string? Label, string? Reason,
    DateTimeOffset? ExpiresAt, DateTimeOffset CreatedAt, string GrantedBy, DateTimeOffset? RemovedAt)
{
    /// <summary>Not removed and not yet ended.</summary>
    public bool IsRunning => RemovedAt is null && (ExpiresAt is null || ExpiresAt > DateTimeOffset.Now);

    public string UntilText => ExpiresAt is { } end ? $"until {end.ToLocalTime():g}" : "until removed";

    /// <summary>The label, or the permissions by name, and until when.</summary>
    public string SummaryText =>
        $"{(string.IsNullOrWhiteSpace(Label) ? string.Join(", ", Permissions.Select(Perms.Display)) : Label)} {UntilText}";
}
