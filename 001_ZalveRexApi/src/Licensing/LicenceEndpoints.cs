/*
 * Maps the licence routes under /licence: a status read with no Admin policy, and Admin-only
 * activate, refresh, referral and introduced-by calls. Each handler hands the work to
 * LicenceService, which returns a nullable response plus an error string. A non-null response
 * becomes 200 OK, and a null one becomes 400 with { error }. Blank keys and codes are rejected
 * before the service is called.
 */
using ZalveRex.Licensing;

namespace ZalveRex.Api.Licensing;

public sealed record ActivateLicenceRequest(string LicenceKey);

public sealed record IntroducedByRequest(string Code);

public static class LicenceEndpoints
{
    public static IEndpointRouteBuilder MapLicenceEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/licence");

        group.MapGet("/", async (LicenceService licences, CancellationToken ct) =>
        {
            LicenceStatusResponse status = await licences.GetStatusAsync(ct);
            return Results.Ok(status);
        });

        group.MapPost("/activate", ActivateAsync).RequireAuthorization("Admin");

        group.MapPost("/refresh", async (LicenceService licences, CancellationToken ct) =>
        {
            (LicenceStatusResponse? status, string error) = await licences.RefreshAsync(ct);
            // The error string is only sent when the service returned no status.
            return status is not null ? Results.Ok(status) : Results.BadRequest(new { error });
        }).RequireAuthorization("Admin");

        group.MapGet("/referral", async (LicenceService licences, CancellationToken ct) =>
        {
            (ReferralStatusResponse? status, string error) = await licences.ReferralAsync(null, ct);
            return status is not null ? Results.Ok(status) : Results.BadRequest(new { error });
        }).RequireAuthorization("Admin");

        group.MapPost("/referral/introduced-by", async (
            IntroducedByRequest request, LicenceService licences, CancellationToken ct) =>
        {
            // Whitespace-only codes count as missing, so the service never receives them.
            if (string.IsNullOrWhiteSpace(request.Code))
            {
                return Results.BadRequest(new
                {
                    error = "Enter the code of the person or business that introduced you.",
                });
            }

            (ReferralStatusResponse? status, string error) = await licences.ReferralAsync(request.Code, ct);
            return status is not null ? Results.Ok(status) : Results.BadRequest(new { error });
        }).RequireAuthorization("Admin");

        // Returning the builder lets the caller chain further mappings.
        return app;
    }

    private static async Task<IResult> ActivateAsync(
        ActivateLicenceRequest request, LicenceService licences, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.LicenceKey))
        {
            // Unlike the other failures, a missing key returns a validation problem with the
            // message filed under licenceKey, rather than a plain { error } body.
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["licenceKey"] = ["Enter the licence key, e.g. PKS-7KQ2-M9XD-4TVA-H3PE."],
            });
        }

        (LicenceStatusResponse? status, string error) = await licences.ActivateAsync(request.LicenceKey, ct);
        return status is not null ? Results.Ok(status) : Results.BadRequest(new { error });
    }
}
