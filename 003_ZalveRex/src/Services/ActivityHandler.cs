using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveRex.Services;

/// <summary>
/// Sits between every API HttpClient and the network, so the indicator needs
/// no wiring into ViewModels: anything that talks to the server through
/// ApiHttpClientFactory is counted, and calls made through raw HttpClients in
/// tests are deliberately not.
/// </summary>
public sealed partial class ActivityHandler : DelegatingHandler
{
    private ActivityMonitor monitor;

    /// <summary>With no inner handler given, requests go out through a plain HttpClientHandler.</summary>
    public ActivityHandler(ActivityMonitor monitor, HttpMessageHandler? inner)
        : base(inner ?? new HttpClientHandler())
    {
        this.monitor = monitor;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The scope covers the whole round-trip, including the await, so the indicator stays up
        // until the response headers arrive and is released even when SendAsync throws.
        using var _ = monitor.Begin(Describe(request));
        var response = await base.SendAsync(request, cancellationToken);

        // An expired till key (user removed or role changed while this
        // till was running) must end the running POS session at
        // the next server round-trip.
        if (response.StatusCode == HttpStatusCode.Unauthorized
            && request.Headers.Authorization != null
            && !(request.RequestUri?.ToString().Contains("auth/login", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            // Only a 401 on a request that carried an Authorization header and was not a login
            // ends the session; a failed sign-in attempt must not expire a session that never
            // existed.
            AuthSession.RaiseExpired();
        }
        return response;
    }

    /// <summary>A short, per-operation message with a three-dot tail, named for the
    /// resource that is actually in flight so it never reads as "POS is busy".</summary>
    public static string Describe(HttpRequestMessage request)
    {
        // Relative URIs have no AbsolutePath, so their original text is used and any query is cut
        // off, e.g. "products/frequent?take=5" gives "products/frequent".
        var path = request.RequestUri is null ? "" : (request.RequestUri.IsAbsoluteUri ? request.RequestUri.AbsolutePath : request.RequestUri.OriginalString)
            .Split('?')[0].Trim('/');
        var segment = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An empty or null URI leaves resource empty, which falls through to the "data" noun
        // below.
        var resource = segment.Length > 0 ? segment[0].ToLowerInvariant() : "";
        var method = request.Method.Method;
        var read = method == "GET";

        // Picture traffic is the same /image route whatever the object, so name it
        // once, by the verb, before the object-specific mapping obscures it.
        if (path.Contains("/image", StringComparison.OrdinalIgnoreCase))
        {
            return method switch { "PUT" => "Uploading picture...", "DELETE" => "Removing picture...", _ => "Loading picture..." };
        }

        // Checked before the resource mapping, so "sales/12/payments" reads as a payment rather
        // than "Saving sale...".
        if (path.EndsWith("/payments", StringComparison.OrdinalIgnoreCase))
        {
            return "Recording payment...";
        }

        // Only GET is treated as a read; any other verb turns the noun singular for sales,
        // purchases and quotations.
        var noun = resource switch
        {
            "products" => segment.Length > 1 && segment[1] == "frequent" ? "frequently sold items"
                        : segment.Length > 1 && segment[1] == "by-number" ? "product"
                        : segment.Length > 2 && segment[2] == "buying-prices" ? "buying prices"
                        : "products",
            "categories" => "categories",
            "tax-categories" or "taxes" => "taxes",
            "customers" => "customers",
            "suppliers" => "suppliers",
            "sales" => read ? "sales" : "sale",
            "purchases" => segment.Length > 1 && segment[1] == "last-cost" ? "last buying price"
                         : read ? "purchases" : "purchase",
            "quotations" => read ? "quotations" : "quotation",
            "inventory" => "stock",
            "vehicles" => "vehicles",
            "settings" => "settings",
            "setup" => "business setup",
            "auth" => "sign-in",
            "users" => "users",
            "reports" => "report",
            "health" => "server",
            _ => "data"
        };

        // Specific verb and resource pairs are matched first; a verb other than GET or DELETE,
        // such as POST or PUT, falls through to "Saving".
        return (method, resource) switch
        {
            ("GET", "health") => "Checking server...",
            ("GET", "reports") => "Running report...",
            ("GET", "setup") => "Connecting to server...",
            ("POST", "auth") => path.EndsWith("logout", StringComparison.OrdinalIgnoreCase) ? "Signing out..." : "Signing in...",
            ("DELETE", _) => "Removing " + noun + "...",
            ("GET", _) => "Loading " + noun + "...",
            _ => "Saving " + noun + "..."
        };
    }
}
