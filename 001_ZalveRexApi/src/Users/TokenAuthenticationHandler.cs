using System.Text.Encodings.Web;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZalveRex.Api.Data;
using ZalveRex.Api.Sales;
using Microsoft.Extensions.Primitives;

namespace ZalveRex.Api.Users;

public static class AuthPolicies
{
    public const string Scheme = "DaltanoToken";
    public const string Admin = "Admin";
    /// <summary>
    /// A token must carry the permission being required, or must sit in the
    /// Admin role. The valid permission names are the Permissions constants.
    /// </summary>
    public static string Permission(string key) => "perm:" + key;
    /// <summary>
    /// Each shop the token's user may work in, posted as its own claim so the
    /// shop-access middleware can check the current shop without a database hit.
    /// </summary>
    public const string ShopClaim = "daltano:shop";
    /// <summary>
    /// One per permission key the account actually holds.
    /// </summary>
    public const string PermissionClaim = "daltano:perm";
}

/// <summary>
/// Authenticates Daltano's own bearer tokens. A session from a named device
/// lasts 180 days, a browser's 16 hours; each request slides the expiry forward.
/// </summary>
public sealed class TokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger, UrlEncoder encoder, DaltanoDbContext db)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(16);
    public static readonly TimeSpan DeviceSessionLifetime = TimeSpan.FromDays(180);

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // While the database is starting or being restored, only the routes the gate lets through
        // are answered, and those need no user: the closed database is not asked.
        if (!DatabaseStartup.IsReady) return AuthenticateResult.NoResult();
        // A phone sale wears a one-shot code instead of a session (see
        // PhoneSales), checked before the Authorization header is looked at.
        var (phonePrincipal, phoneError) = await PhoneSales.AuthenticateAsync(Context, db, AuthPolicies.Scheme, Context.RequestAborted);
        // A phone-sale code wins over any bearer header. If the code is present but fails, the
        // request fails outright, with no fallback to the session.
        if (phonePrincipal is not null) return AuthenticateResult.Success(new AuthenticationTicket(phonePrincipal, AuthPolicies.Scheme));
        if (phoneError is not null) return AuthenticateResult.Fail(phoneError);

        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        // An empty token after "Bearer " counts as no credentials, so other schemes still get a
        // chance.
        var token = header["Bearer ".Length..].Trim();
        if (token.Length == 0) return AuthenticateResult.NoResult();

        // Only the hash is stored, so the lookup compares hashes, never the raw token.
        var hash = PasswordHasher.HashToken(token);
        var now = DateTimeOffset.UtcNow;
        var session = await db.UserSessions
            .Include(s => s.User)
            .FirstOrDefaultAsync(s => s.TokenHash == hash, Context.RequestAborted);
        // An account that has been switched off loses all its sessions at once, without having to
        // delete them.
        if (session is null || session.ExpiresAt <= now || !session.User.IsActive)
            return AuthenticateResult.Fail("The session has expired. Sign in again.");

        // Once a permission grant that expired after this session began has run
        // out, the session is deleted and the account signs in again.
        if (session.User.Role != UserRole.Admin
            && await db.PermissionGrants.AnyAsync(g => g.UserId == session.UserId
                                                       && g.ExpiresAt != null
                                                       && g.ExpiresAt > session.CreatedAt
                                                       && g.ExpiresAt <= now,
                    Context.RequestAborted))
        {
            await db.UserSessions.Where(s => s.Id == session.Id).ExecuteDeleteAsync(Context.RequestAborted);
            return AuthenticateResult.Fail("Your extra permissions have ended. Sign in again.");
        }

        var lifetime = session.DeviceName is not null ? DeviceSessionLifetime : SessionLifetime;
        // The expiry is only written when more than 5 minutes of sliding would be gained. With 16
        // hours, that means at most one write every 5 minutes per session, not one per request.
        if (session.ExpiresAt - now < lifetime - TimeSpan.FromMinutes(5))
        {
            session.ExpiresAt = now + lifetime;
            await db.SaveChangesAsync(Context.RequestAborted);
        }

        var user = session.User;
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.DisplayName),
            new(ClaimTypes.Role, user.Role.ToString()),
            // Which live session this token is.
            new("daltano:session", session.Id.ToString()),
        };
        // Shop claims are added even for an Admin, but the shop middleware lets an Admin through
        // regardless.
        claims.AddRange(user.ShopIds.Select(id => new Claim(AuthPolicies.ShopClaim, id.ToString())));
        // An Admin needs no permission claims: its role already passes every check.
        if (user.Role != UserRole.Admin)
            claims.AddRange((await StaffAccess.PermissionsOfAsync(db, user, Context.RequestAborted))
                .Select(p => new Claim(AuthPolicies.PermissionClaim, p)));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, AuthPolicies.Scheme));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, AuthPolicies.Scheme));
    }
}
