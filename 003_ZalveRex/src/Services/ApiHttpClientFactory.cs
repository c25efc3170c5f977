using System;
using System.Net.Http;

namespace ZalveRex.Services;

public static class ApiHttpClientFactory
{
    // A POS sale must not wait for a web server request.
    public static HttpClient Create(string baseUrl)
    {
        // Without the trailing slash, relative request paths would replace the last segment of the
        // base URL.
        Uri apiBaseUrl = new Uri(baseUrl.EndsWith('/') ? baseUrl : $"{baseUrl}/");
        // The null inner handler passes no custom transport, unlike the till client below.
        var handler = new ActivityHandler(ActivityMonitor.Instance, null);
        return new HttpClient(handler)
        {
            BaseAddress = apiBaseUrl,
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    /// <summary>
    /// A client straight to the pinned HTTPS URL a till paired to: every request carries that
    /// till's own key, and the certificate must be the one the master generated.
    /// </summary>
    public static HttpClient CreateForTill(TillPairing pairing)
    {
        // The pinned handler sits inside ActivityHandler, so till traffic is counted by the
        // indicator as well as certificate-checked.
        var handler = new ActivityHandler(ActivityMonitor.Instance, TillConnector.PinnedHandler(pairing.CertificateSha256));

        return new HttpClient(handler)
        {
            BaseAddress = new Uri(pairing.BaseUrl.EndsWith('/') ? pairing.BaseUrl : $"{pairing.BaseUrl}/"),
            Timeout = TimeSpan.FromSeconds(10),
            DefaultRequestHeaders = { { "X-Till-Key", pairing.TillKey } }
        };
    }
}
