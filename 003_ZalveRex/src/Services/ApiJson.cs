/*
 * Wraps the HttpClient verbs so that each call sends its request and then passes the response to
 * one shared reader. That reader either throws an ApiRequestException built from a failed response
 * or deserializes the JSON body into T. Url builds the query strings these calls take.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ZalveRex.Services;

public static class ApiJson
{
    public static async Task<T> GetAsync<T>(HttpClient http, string url, CancellationToken cancellationToken = default)
    {
        using var response = await http.GetAsync(url, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    public static async Task<T> PostAsync<T>(HttpClient http, string url, object body, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(url, body, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    public static async Task<T> PutAsync<T>(HttpClient http, string url, object body, CancellationToken cancellationToken = default)
    {
        using var response = await http.PutAsJsonAsync(url, body, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    public static async Task<T> DeleteAsync<T>(HttpClient http, string url, CancellationToken cancellationToken = default)
    {
        using var response = await http.DeleteAsync(url, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await ApiRequestException.FromResponseAsync(response, cancellationToken);
        }

        // A body that deserializes to null, such as the literal null, is treated as an error
        // rather than returned.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new InvalidOperationException("The API returned an empty response.");
    }

    public static string Url(string path, params (string Name, string Value)[] query)
    {
        var parts = new List<string>();
        foreach ((string name, string value) in query)
        {
            // Blank or whitespace values are dropped and kept values are escaped, e.g. ("q","a
            // b"),("take","") gives "path?q=a%20b".
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add($"{name}={Uri.EscapeDataString(value)}");
            }
        }
        // When every value is blank, the path comes back unchanged, with no trailing question
        // mark.
        return parts.Count == 0 ? path : $"{path}?{string.Join("&", parts)}";
    }
}
