using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ZalveRex.Services;

/// <summary>
/// Saves the pairing on this till.
///
/// Windows protects the key (DPAPI under this Windows account): the file
/// cannot be opened on another computer, and not even by another Windows
/// account here.
/// </summary>
public static class TillPairingStore
{
    // A second lock alongside DPAPI, so another program under the same
    // Windows account does not casually read the key.
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalveRex.Till");

    static string SharedPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Daltano",
        "till",
        "pairing.json");

    static string UserPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalveRex",
        "till-pairing.json");

    public static TillPairing? Load()
    {
        // The shared file wins over the per-user file. If the shared one is missing or unreadable,
        // the per-user copy is tried next.
        foreach (var path in new[] { SharedPath, UserPath })
        {
            try
            {
                if (!File.Exists(path)) continue;

                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
                if (stored is null) continue;

                // Unprotect throws under a different Windows account or computer. The catch below
                // turns that into "not paired".
                var key = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(
                        Convert.FromBase64String(stored.TillKeyProtected),
                        Entropy,
                        DataProtectionScope.CurrentUser));

                return new TillPairing(
                    stored.BaseUrl,
                    stored.CertificateSha256,
                    key,
                    stored.TillName,
                    stored.BusinessName,
                    stored.ServerName);
            }
            catch (Exception)
            {
                // A file we cannot read (changed on another computer, damaged)
                // does not stop the till starting: it asks for the code again.
                continue;
            }
        }

        return null;
    }

    public static void Save(TillPairing pairing)
    {
        var stored = new Stored(
            pairing.BaseUrl,
            pairing.CertificateSha256,
            Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(pairing.TillKey),
                    Entropy,
                    DataProtectionScope.CurrentUser)),
            pairing.TillName,
            pairing.BusinessName,
            pairing.ServerName);

        var json = JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true });

        try
        {
            // The shared folder may not be writable for this account. In that case the pairing
            // falls back to the per-user location.
            Directory.CreateDirectory(Path.GetDirectoryName(SharedPath)!);
            File.WriteAllText(SharedPath, json);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserPath)!);
            File.WriteAllText(UserPath, json);
        }
    }

    public static void Delete()
    {
        foreach (var path in new[] { SharedPath, UserPath })
        {
            // A file that cannot be deleted is skipped, so Delete never throws for access or IO
            // errors.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
            }
        }
    }

    /// <summary>
    /// ServerName has a default, so stored files without that property still deserialize.
    /// </summary>
    sealed record Stored(
        string BaseUrl,
        string CertificateSha256,
        string TillKeyProtected,
        string TillName,
        string BusinessName,
        string? ServerName = null);
}

/// <summary>
/// Pairs a till with the main computer, over a connection that only this
/// till trusts: the server also proved its identity with a code (pairing
/// happens once), and from then on the certificate's fingerprint is what
/// counts.
/// </summary>
public static class TillConnector
{
    public const string KeyHeader = "X-Till-Key";
    /// <summary>Where the main computer offers tills, unless chosen otherwise.</summary>
    public const int DefaultPort = 5443;
    /// <summary>
    /// The same port over UDP answers "I am here" to the discovery message
    /// a till sends when it does not know its way back.
    /// </summary>
    public const int DiscoveryPort = 5444;

    sealed record PairResponse(
        Guid TillId,
        string TillKey,
        string Name,
        string BusinessName,
        string? ServerName);

    /// <summary>
    /// Trusts the main computer only if its certificate is the one this till
    /// was paired with; another computer on the network is not trusted.
    /// </summary>
    public static HttpMessageHandler PinnedHandler(string certificateSha256) =>
        new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null
                && string.Equals(Fingerprint(certificate.RawData), certificateSha256, StringComparison.OrdinalIgnoreCase),
        };

    public static async Task<TillPairing> PairAsync(
        string address,
        string code,
        string tillName,
        CancellationToken ct = default)
    {
        // Dashes, spaces and other separators are removed and letters are uppercased. A null code
        // becomes empty and fails the length check.
        var clean = new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (clean.Length != 8)
        {
            throw new ApiRequestException("Type the whole code shown on the main computer, e.g. 7K3M-A3F9.");
        }

        // The last four characters of the code must match the start of the server certificate's
        // SHA-256 hex fingerprint. For example, "7k3m-a3f9" cleans to "7K3MA3F9", so check is
        // "A3F9", and only a certificate whose fingerprint begins with "A3F9" is accepted.
        var check = clean[4..];
        var baseUrl = BaseUrl(address);

        // A wrong address or a stranger's computer stops here, before any
        // secret is sent. The code also checks the certificate's
        // fingerprint, so an intercepted conversation proves nothing either.
        string? seen = null;
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null) return false;
                // The fingerprint is kept even when it does not match, so the catch below can tell
                // a wrong computer apart from an unreachable one.
                seen = Fingerprint(certificate.RawData);
                // Returning false aborts the TLS handshake, so the code and till name in the
                // request body are never sent to a server that fails this check.
                return seen.StartsWith(check, StringComparison.OrdinalIgnoreCase);
            },
        };

        using var http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };

        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(
                "tills/pair",
                new { code = clean, name = tillName, machineName = Environment.MachineName },
                ct);
        }
        catch (HttpRequestException) when (seen is not null && !seen.StartsWith(check, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiRequestException("The computer at this address is not the one showing this code (the security check failed). Check the address and the code on the main computer.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The inner exception usually carries the socket or TLS reason, which is more useful
            // to show than the outer wrapper's message.
            var reason = ex.InnerException?.Message ?? ex.Message;
            throw new ApiRequestException(
                $"The main computer could not be reached at {baseUrl}. Check the address, that both computers are on "
                + $"the shop network, and that ZalveRex is running on the main computer. (Details: {reason})");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await ApiRequestException.FromResponseAsync(response, ct);
            }

            var answer = await response.Content.ReadFromJsonAsync<PairResponse>(ct)
                ?? throw new ApiRequestException("The main computer gave an empty answer.");

            return new TillPairing(
                baseUrl,
                seen!,
                answer.TillKey,
                answer.Name,
                answer.BusinessName,
                answer.ServerName);
        }
    }

    /// <summary>
    /// Normalizes whatever the counter computer was typed as: bare
    /// "192.168.1.5" becomes "https://192.168.1.5:port"; a pasted address
    /// with http:// or a trailing slash is turned into https, and an
    /// address typed with its own port keeps it.
    /// </summary>
    public static string BaseUrl(string address)
    {
        var trimmed = (address ?? "").Trim().TrimEnd('/');
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[7..];
        }

        if (!trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = "https://" + trimmed;
        }

        var uri = new Uri(trimmed);
        return uri.IsDefaultPort && !trimmed[8..].Contains(':')
            ? $"https://{uri.Host}:{DefaultPort}"
            : $"https://{uri.Host}:{uri.Port}";
    }

    /// <summary>
    /// Starting the till: if the main computer does not answer at the
    /// remembered address, look for it again.
    ///
    /// First it tries the main computer's name on the shop network
    /// (ServerName). Then it shouts once on the shop network, listens for
    /// the main computer's answer with its port number, and tries that.
    /// If it still does not answer, the remembered pairing is returned
    /// unchanged.
    /// </summary>
    public static async Task<TillPairing> FindMainComputerAsync(TillPairing pairing)
    {
        // The remembered address is tried first, so the name and broadcast searches only run when
        // it is silent.
        if (await AnswersAsync(pairing.BaseUrl, pairing.CertificateSha256)) return pairing;

        // The name-based attempt reuses the port from the remembered address, because only the
        // host is assumed to have changed.
        var port = new Uri(pairing.BaseUrl).Port;

        if (!string.IsNullOrWhiteSpace(pairing.ServerName))
        {
            var byName = $"https://{pairing.ServerName}:{port}";
            if (await AnswersAsync(byName, pairing.CertificateSha256)) return Moved(pairing, byName);
        }

        // Three seconds of listening is the whole budget for the broadcast search.
        var found = await DiscoverAsync(pairing.CertificateSha256, TimeSpan.FromSeconds(3));
        // A broadcast answer is re-checked over pinned TLS before it is trusted. The UDP reply
        // alone does not prove which computer sent it.
        if (found is not null && await AnswersAsync(found, pairing.CertificateSha256)) return Moved(pairing, found);

        return pairing;
    }

    static TillPairing Moved(TillPairing pairing, string baseUrl)
    {
        var moved = pairing with { BaseUrl = baseUrl };
        // If saving fails, the new address is still used for this run. It is found again on the
        // next start.
        try { TillPairingStore.Save(moved); } catch (Exception) { }
        return moved;
    }

    static async Task<bool> AnswersAsync(string baseUrl, string certificateSha256)
    {
        try
        {
            // Each probe uses the pinned handler, so a different computer answering at the address
            // counts as "not answering".
            using var http = new HttpClient(PinnedHandler(certificateSha256))
            {
                BaseAddress = new Uri(baseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(3),
            };
            using var response = await http.GetAsync("health");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return false;
        }
    }

    static async Task<string?> DiscoverAsync(string certificateSha256, TimeSpan timeout)
    {
        try
        {
            // One shouted "where are you" on the shop network (UDP broadcast);
            // a main computer that holds this till's certificate answers with
            // the port it listens on. No answer is an answer too
            // ("no main computer here"), so this is just given its short
            // time and then goes away.
            using var udp = new UdpClient { EnableBroadcast = true };
            var shout = Encoding.UTF8.GetBytes("DALTANO-DISCOVER");
            await udp.SendAsync(shout, shout.Length, new System.Net.IPEndPoint(IPAddress.Broadcast, DiscoveryPort));

            using var cts = new CancellationTokenSource(timeout);
            while (true)
            {
                // The loop ends either by returning a match or by cancellation when the timeout
                // expires. Unmatched replies keep it listening.
                var reply = await udp.ReceiveAsync(cts.Token);
                DiscoveryAnswer? answer;
                try
                {
                    answer = JsonSerializer.Deserialize<DiscoveryAnswer>(reply.Buffer, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                }
                catch (JsonException)
                {
                    continue; // not ours; keep listening until the time is up
                }

                // Port must be positive, and the fingerprint comparison ignores case, matching the
                // uppercase hex produced by Fingerprint.
                if (answer is not null
                    && answer.App == "ZalveRex"
                    && answer.Port > 0
                    && string.Equals(answer.Fingerprint, certificateSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The host comes from the packet's sender address, not from the JSON, so only
                    // the port is taken from the reply.
                    return $"https://{reply.RemoteEndPoint.Address}:{answer.Port}";
                }
                // A main computer of another shop that also happens to be on
                // this network, or some other program that shouts: not ours.
            }
        }
        catch (OperationCanceledException)
        {
            return null; // its time is up: no main computer here
        }
        catch (SocketException)
        {
            return null; // no network to shout on
        }
    }

    public enum PairingState
    {
        /// <summary>Still this shop's, and answered.</summary>
        Paired,
        /// <summary>The main computer no longer knows this till.</summary>
        NotPaired,
        /// <summary>Paired before but the main computer has switched it off.</summary>
        SwitchedOff,
    }

    /// <summary>
    /// At start, does the main computer still acknowledge this till?
    ///
    /// "No" only when it says so: no answer at all is the main computer
    /// absent or the network down, and the till opens regardless.
    /// </summary>
    public static async Task<PairingState> CheckPairingAsync(HttpClient http)
    {
        try
        {
            using var response = await http.GetAsync("tills/me");
            if (response.IsSuccessStatusCode) return PairingState.Paired;

            var body = await response.Content.ReadAsStringAsync();
            // The switched-off marker is checked before the status code, so it wins even on a 403
            // or 404.
            if (body.Contains("till_switched_off", StringComparison.Ordinal))
            {
                return PairingState.SwitchedOff;
            }

            // Only 403 and 404 mean "not paired". Any other failure status keeps the till open.
            return response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound
                ? PairingState.NotPaired
                : PairingState.Paired; // unrecognized answer: ask again later
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return PairingState.Paired; // cannot tell until the computer answers again
        }
    }

    /// <summary>
    /// The result is 64 uppercase hex characters. Every comparison against it ignores case.
    /// </summary>
    public static string Fingerprint(byte[] rawCertificate) =>
        Convert.ToHexString(SHA256.HashData(rawCertificate));

    sealed record DiscoveryAnswer(string App, string Name, int Port, string Fingerprint);
}
