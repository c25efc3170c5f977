/*
 * Sends collection requests to Lenco's v2 API, live or sandbox as the constructor flag chooses,
 * and reads both the charge reply and the status reply through the shared Read method, so a charge
 * can already come back settled. JsonBody holds the parsing helpers: empty or non-JSON bodies
 * become an empty object, and its field readers return null for missing fields, JSON nulls or
 * non-object input.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalveRex.Api.Payments;

/// <summary>
/// Lenco V2. The request is sent, and the answer is read back on the status call.
/// </summary>
public sealed class LencoProvider(HttpClient http, bool sandbox) : IMobileMoneyProvider
{
    /// <summary>
    /// Worked out from the sandbox flag on each access.
    /// </summary>
    private string Api => sandbox
        ? "https://sandbox.lenco.co/access/v2/"
        : "https://api.lenco.co/access/v2/";

    public string Name => "Lenco";

    public async Task<ProviderAnswer> ChargeAsync(string secretKey,
        MobileMoneyRequest request, string email, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, Api + "collections/mobile-money")
        {
            Content = JsonContent.Create(new
            {
                amount      = request.Amount,
                reference   = request.Reference,
                phone       = request.Phone,
                @operator   = request.Network.ToLowerInvariant(),   // mtn, airtel, zamtel
                country     = "zm",
                purpose     = "merchant",
            }),
        };
        message.Headers.Authorization = new("Bearer", secretKey);

        using var response = await http.SendAsync(message, ct);
        var json = await JsonBody.ReadAsync(response, ct);

        // Because && binds tighter than ||, this is any non-2xx reply, or a 2xx body whose status
        // is the JSON literal false; a string "false" does not count.
        var refused = !response.IsSuccessStatusCode
                      || json.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.False;

        if (refused)
            return new ProviderAnswer(MobileMoneyStatus.Failed, null,
                JsonBody.Text(json, "message") ?? $"The payment company refused the request ({(int)response.StatusCode}).");

        var answer = Read(json);
        // A charge that reads as Pending, including one with no data object, gets the PIN prompt
        // through a with-copy; Successful or Failed answers pass through unchanged.
        return answer.Status == MobileMoneyStatus.Pending
            ? answer with { Message = "Waiting for the customer to enter their PIN." }
            : answer;
    }

    public async Task<ProviderAnswer> CheckAsync(string secretKey,
        MobileMoneyRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get,
            Api + "collections/status/" + Uri.EscapeDataString(request.Reference));
        message.Headers.Authorization = new("Bearer", secretKey);

        using var response = await http.SendAsync(message, ct);
        // The HTTP status is not checked here, so an error reply without a data object reads as
        // Pending.
        return Read(await JsonBody.ReadAsync(response, ct));
    }

    private static ProviderAnswer Read(JsonElement json)
    {
        if (!json.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return new ProviderAnswer(MobileMoneyStatus.Pending, null);

        var state     = JsonBody.Text(data, "status")?.ToLowerInvariant();
        // Lenco's own reference is preferred, and the id is used only when it is missing.
        var reference = JsonBody.Text(data, "lencoReference") ?? JsonBody.Text(data, "id");
        var reason    = JsonBody.Text(data, "reasonForFailure");

        // Amount goes through Number, so unlike Flutterwave a numeric string is also accepted.
        return state switch
        {
            "successful" => new ProviderAnswer(MobileMoneyStatus.Successful, reference, null,
                                JsonBody.Number(data, "amount"), JsonBody.Text(data, "currency")),
            "failed"     => new ProviderAnswer(MobileMoneyStatus.Failed, reference,
                                reason ?? "The customer did not approve the payment."),
            _            => new ProviderAnswer(MobileMoneyStatus.Pending, reference),
        };
    }
}

internal static class JsonBody
{
    public static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        try
        {
            // Clone detaches the root from the parsed document so it can be returned.
            return string.IsNullOrWhiteSpace(text) ? Empty() : JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException) { return Empty(); }
    }

    private static JsonElement Empty() => JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Strings come back as their value; any other kind comes back as its JSON text, eg the number
    /// 42 as "42".
    /// </summary>
    public static string? Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()
            : null;

    public static decimal? Number(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDecimal();
        // Numeric strings are parsed in invariant culture with thousands separators allowed, eg
        // "1,250.50" gives 1250.50; anything unparseable gives null.
        return decimal.TryParse(v.ToString(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    }
}
