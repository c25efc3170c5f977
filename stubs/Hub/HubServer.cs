// Stand-in for the vendor's hub at the service's Licensing:ServerUrl (see README.md). Written from the
// service's own calls only. Licence routes always refuse; everything else answers from what was sent.
using ZalveRex.Licensing;

namespace ZalveRex.Stubs.Hub;

public static class HubServer
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>Builds the stand-in; a test passes <c>["--urls", "http://127.0.0.1:0"]</c>, starts it and reads <c>Urls</c>.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<HubState>();
        var app = builder.Build();

        // Licences: never a trial, never a licence, never a key. The service reads { error } from a 4xx.
        app.MapPost("/v1/trial", (TrialRequest r, HubState hub) => Refuse(hub, r.InstallationId, r.InstallationSecret, r.BusinessName, r.Phone,
            "This is the hub stand-in: it gives no trial licences. The installation's own trial applies."));
        app.MapPost("/v1/activate", (ActivateRequest r, HubState hub) => Refuse(hub, r.InstallationId, r.InstallationSecret, r.BusinessName, r.Phone,
            "This is the hub stand-in: it activates no licence keys."));

        app.MapPost("/hub/v1/link-codes", (LinkCodeRequest r, HubState hub) =>
        {
            lock (hub.Gate)
            {
                if (hub.Known(r.InstallationId, r.InstallationSecret) is not { } inst) return Unknown();
                var code = new LinkCodeResponse(HubState.NewCode(6), DateTimeOffset.UtcNow.AddMinutes(10));
                inst.LinkCodes[code.Code] = (r.PhoneAddress, code.ExpiresAt);
                return Results.Ok(code);
            }
        });

        app.MapPost("/hub/v1/remote-access", (RemoteAccessTokenRequest r, HttpRequest http, HubState hub) =>
        {
            lock (hub.Gate)
            {
                if (hub.Known(r.InstallationId, r.InstallationSecret) is not { } inst) return Unknown();
                inst.RemoteToken ??= HubState.NewToken();
                // No tunnel stands behind this address: the stand-in only names one.
                return Results.Ok(new RemoteAccessTokenResponse($"https://{http.Host}/pos/{inst.Id:N}", inst.RemoteToken));
            }
        });

        app.MapPost("/v1/referrals/business", (BusinessReferralRequest r, HubState hub) =>
        {
            lock (hub.Gate)
                return hub.Known(r.InstallationId, r.InstallationSecret) is { } inst ? Results.Ok(Referral(inst)) : Unknown();
        });

        app.MapPost("/v1/referrals/business/join", (BusinessReferralRequest r, HubState hub) =>
        {
            lock (hub.Gate)
            {
                if (hub.Known(r.InstallationId, r.InstallationSecret) is not { } inst) return Unknown();
                var code = r.Code?.Trim().ToUpperInvariant();
                var introducer = hub.Installations.Values.FirstOrDefault(i => i.ReferralCode == code);
                if (introducer is null) return Results.NotFound(new { error = "No business has that referral code." });
                if (introducer == inst) return Results.Conflict(new { error = "That is this business's own code." });
                if (inst.ReferredBy is not null) return Results.Conflict(new { error = $"This business was already introduced by {inst.ReferredBy}." });
                inst.ReferredBy = introducer.ReferralCode;
                introducer.Referred++;
                return Results.Ok(Referral(inst));
            }
        });

        QrRoutes.Map(app);
        return app;
    }

    /// <summary>Notes who asked, so later calls with the same secret are known, then refuses.</summary>
    private static IResult Refuse(HubState hub, Guid id, string? secret, string? name, string? phone, string why)
    {
        lock (hub.Gate)
            if (hub.Known(id, secret) is { } inst)
                (inst.BusinessName, inst.Phone) = (name, phone);
        return Results.Json(new { error = why }, statusCode: StatusCodes.Status403Forbidden);
    }

    internal static IResult Unknown() =>
        Results.Json(new { error = "This installation isn't known to the hub, or its secret doesn't match." }, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>The stand-in awards no points; it counts who joined with whose code.</summary>
    private static ReferralStatusResponse Referral(Installation i) =>
        new(i.ReferralCode, 0, i.Referred, i.ReferredBy, i.BusinessName, i.Phone, 0, 0, 0);
}
