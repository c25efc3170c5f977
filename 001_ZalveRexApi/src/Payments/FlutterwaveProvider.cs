/*
 * Starts a Zambian mobile money charge with Flutterwave and later looks it up by the same
 * reference, turning each reply into a ProviderAnswer. The charge reply only says whether the
 * request was taken, so acceptance becomes Pending, and the final outcome comes from CheckAsync
 * reading the data object. Both calls send the caller's secret key as a bearer token and parse
 * through ReadAsync, so an empty or malformed body reads as an object with no fields.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Api.Payments;

/// <summary>
/// Flutterwave V3's Zambian mobile money endpoint and nothing else.
///
/// The endpoint is called as type=mobile_money_zambia.
/// </summary>
public sealed class FlutterwaveProvider(HttpClient http) : IMobileMoneyProvider
{
    private const string Api = "https://api.flutterwave.com/v3/";

    public string Name => "Flutterwave";

    public async Task<ProviderAnswer> ChargeAsync(string secretKey,
        MobileMoneyRequest request, string email, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, Api + "charges?type=mobile_money_zambia")
        {
            Content = JsonContent.Create(new
            {
                tx_ref       = request.Reference,
                amount       = request.Amount,
                currency     = "ZMW",
                network      = request.Network.ToUpperInvariant(),   // MTN, AIRTEL, ZAMTEL
                email,
                phone_number = request.Phone,
            }),
        };
        message.Headers.Authorization = new("Bearer", secretKey);

        using var response = await http.SendAsync(message, ct);
        var json = await ReadAsync(response, ct);

        // Accepted only when the top-level status is exactly "success"; an HTTP error whose body
        // lacks that field counts as refused.
        var accepted = json.TryGetProperty("status", out var status) && status.GetString() == "success";
        var reason   = json.TryGetProperty("message", out var m) ? m.GetString() : null;

        // A refusal with no message falls back to the HTTP code, eg an empty 401 reply gives "The
        // payment company refused the request (401)."
        return accepted
            ? new ProviderAnswer(MobileMoneyStatus.Pending, null, "Waiting for the customer to enter their PIN.")
            : new ProviderAnswer(MobileMoneyStatus.Failed, null,
                reason ?? $"The payment company refused the request ({(int)response.StatusCode}).");
    }

    public async Task<ProviderAnswer> CheckAsync(string secretKey,
        MobileMoneyRequest request, CancellationToken ct)
    {
        // Escaping keeps characters such as & or spaces in the reference from splitting the query
        // string.
        using var message = new HttpRequestMessage(HttpMethod.Get,
            Api + "transactions/verify_by_reference?tx_ref=" + Uri.EscapeDataString(request.Reference));
        message.Headers.Authorization = new("Bearer", secretKey);

        using var response = await http.SendAsync(message, ct);
        var json = await ReadAsync(response, ct);

        // With no data object, the result stays Pending so a poller keeps asking rather than
        // failing the payment.
        if (!json.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return new ProviderAnswer(MobileMoneyStatus.Pending, null);

        var state    = data.TryGetProperty("status", out var s) ? s.GetString()?.ToLowerInvariant() : null;
        // ToString keeps a numeric id as its JSON text.
        var id       = data.TryGetProperty("id", out var i) ? i.ToString() : null;
        // Only a JSON number is read; an amount sent as a string gives null.
        var amount   = data.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number
                       ? a.GetDecimal() : (decimal?)null;
        var currency = data.TryGetProperty("currency", out var c) ? c.GetString() : null;
        var failure  = data.TryGetProperty("processor_response", out var r) ? r.GetString() : null;

        // The state is lower-cased first, so "SUCCESSFUL" also matches; any other state stays
        // Pending but still carries the id.
        return state switch
        {
            "successful" => new ProviderAnswer(MobileMoneyStatus.Successful, id, null, amount, currency),
            "failed"     => new ProviderAnswer(MobileMoneyStatus.Failed, id,
                                failure ?? "The customer did not approve the payment."),
            _            => new ProviderAnswer(MobileMoneyStatus.Pending, id),
        };
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(text)) return JsonDocument.Parse("{}").RootElement;
        // Clone lets the element outlive the parsed document.
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
    }
}
