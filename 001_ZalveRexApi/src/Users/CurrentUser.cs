/*
 * Answers role questions from the signed-in principal's claims; Admin passes every Has check, and
 * the waiter and own-only tests are built from Has results.
 */
using System.Security.Claims;

namespace ZalveRex.Api.Users;

public static class CurrentUser
{
    /// <summary>
    /// Null when the name-identifier claim is missing or isn't a Guid.
    /// </summary>
    public static Guid? Id(HttpContext http) =>
        Guid.TryParse(http.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    public static bool IsAdmin(HttpContext http) => http.User.IsInRole(AuthPolicies.Admin);

    public static bool Has(HttpContext http, string permission) =>
        IsAdmin(http) || http.User.HasClaim(AuthPolicies.PermissionClaim, permission);

    public static string? Name(HttpContext http) => http.User.FindFirstValue(ClaimTypes.Name);

    public static bool SeesOnlyOwn(HttpContext http) => !IsAdmin(http) && !Has(http, "Sell");

    public static bool IsWaiter(HttpContext http) => !Has(http, "Sell") && Has(http, "StaffAppOrders");

    /// <summary>
    /// Non-waiters always pass; a waiter also needs StaffAppPayments.
    /// </summary>
    public static bool MayCollectPayments(HttpContext http) => !IsWaiter(http) || Has(http, "StaffAppPayments");
}
