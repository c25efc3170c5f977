/*
 * Sends a 403 JSON error to authenticated non-admins whose shop claims don't include the request's
 * current shop; accounts with no shop claims pass unchecked.
 */
namespace ZalveRex.Api.Users;

public sealed class ShopAccessMiddleware
{
    private readonly RequestDelegate next;
    public ShopAccessMiddleware(RequestDelegate next) => this.next = next;

    public async Task InvokeAsync(HttpContext http)
    {
        var shops = http.User.FindAll(AuthPolicies.ShopClaim).Select(c => c.Value).ToList();
        if (http.User.Identity?.IsAuthenticated == true && shops.Count > 0 && !CurrentUser.IsAdmin(http))
        {
            // With no current shop, Guid.Empty is compared instead, so the request is refused
            // unless that value is among the claims.
            var shopId = Shops.ShopContext.From(http) ?? Guid.Empty;
            if (!shops.Contains(shopId.ToString()))
            {
                http.Response.StatusCode = 403;
                await http.Response.WriteAsJsonAsync(new { error = "You are not allowed to work in this shop." });
                return;
            }
        }

        await next(http);
    }
}
