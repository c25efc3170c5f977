namespace ZalveRex.Api.Licensing;

/// <summary>
/// Once the licence has run out the till stays usable for looking things up,
/// but it won't take any more changes.
///
/// Sign-in, the licence endpoint itself, setup, health, version and the admin
/// lists all still go through.
/// </summary>
public sealed class ReadOnlyLicenceMiddleware(RequestDelegate next)
{
    // GET/HEAD/OPTIONS are never changes and are allowed through regardless,
    // which is why this doesn't need to know about individual endpoints.
    private static readonly string[] AlwaysAllowed =
    [
        "/auth",
        "/licence",
        "/setup",
        "/health",
        "/version",
        "/users",
        "/settings/business",
        "/phone-link",
        "/backup",
    ];

    public async Task InvokeAsync(HttpContext context, LicenceService licences)
    {
        HttpRequest request = context.Request;

        bool isReadRequest = HttpMethods.IsGet(request.Method)
            || HttpMethods.IsHead(request.Method)
            || HttpMethods.IsOptions(request.Method);

        // StartsWithSegments matches whole path segments only, so "/users" covers "/users/5" but
        // not "/usersettings".
        bool alwaysAllowed = AlwaysAllowed.Any(p =>
            request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));

        // Reads and the listed paths go through without the licence status being looked up at all.
        if (isReadRequest || alwaysAllowed)
        {
            await next(context);
            return;
        }

        // The status is only looked up for a change that isn't on the always-allowed list.
        LicenceStatusResponse status = await licences.GetStatusAsync(context.RequestAborted);
        if (!status.IsReadOnly)
        {
            await next(context);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        // The reason field stays fixed for both the trial and the paid message, so a caller can
        // tell this refusal from other 403s without reading the text.
        await context.Response.WriteAsJsonAsync(new
        {
            error = status.State == "Expired" && status.Kind == "Trial"
                ? "The free trial has ended, so changes can't be saved. An administrator can enter a licence key on the Licence screen."
                : "The licence has run out, so changes can't be saved. An administrator can renew it on the Licence screen.",
            reason = "licence_expired",
        }, context.RequestAborted);
    }
}
