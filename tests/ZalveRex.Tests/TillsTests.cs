/*
 * Checks till pairing, the till port's key check and network discovery against an AccessService
 * fixture. Pairing posts to tills/pair over the fixture's Caller client. Calls that must look as
 * if they came in on the till port are built with the test server's SendAsync, setting the
 * connection's local port and the X-Till-Key header by hand. The tests share one service, so the
 * licence-count test removes every till at its end. Discovery sends a UDP probe on loopback and
 * compares the reply with the TillListener taken from the service's container.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalveRex.Api.Tills;
using ZalveRex.Services;

namespace ZalveRex.Tests;

/// <summary>Tills paired, renamed, switched off and removed; the till port's key check; discovery.</summary>
public class TillsTests(AccessService service) : IClassFixture<AccessService>
{
    /// <summary>
    /// The shapes of the pair and discovery replies, read from JSON.
    /// </summary>
    private sealed record PairAnswer(Guid TillId, string TillKey, string Name, string BusinessName, string? ServerName);
    private sealed record DiscoveryAnswer(string App, string Name, int Port, string Fingerprint);

    /// <summary>POST /tills/pair with the body TillConnector.PairAsync sends (the code without its dash).</summary>
    private async Task<HttpResponseMessage> PairAsync(string code, string name) =>
        await service.Caller().PostAsJsonAsync("tills/pair",
            new { code = code.Replace("-", ""), name, machineName = "TILL-PC" });

    /// <summary>
    /// Makes a fresh code and pairs with it; the reply status isn't checked, only its body is read.
    /// </summary>
    private async Task<PairAnswer> PairNewTillAsync(string name)
    {
        var code = await new TillsApiClient(service.Admin).CreatePairingCodeAsync();
        using var response = await PairAsync(code.Code, name);
        return (await response.Content.ReadFromJsonAsync<PairAnswer>())!;
    }

    /// <summary>A call that came in on the till port (the connection's local port is what the middleware reads).</summary>
    private async Task<(HttpStatusCode Status, string Body)> OnTillPortAsync(string path, string? key)
    {
        // SendAsync builds the HttpContext directly, so the local port can be set to TillPort; the
        // body is read back as text.
        var context = await service.Factory.Server.SendAsync(c =>
        {
            c.Connection.LocalPort = AccessService.TillPort;
            c.Request.Method = "GET";
            c.Request.Path = "/" + path;
            if (key != null) c.Request.Headers["X-Till-Key"] = key;
        });
        return ((HttpStatusCode)context.Response.StatusCode, await new StreamReader(context.Response.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task A_till_is_paired_identified_renamed_switched_off_and_removed()
    {
        var tills = new TillsApiClient(service.Admin);
        var list = await tills.GetAsync();
        // This fixture's licence shows a MaxTills of 3 and an AllowedTills of 2.
        Assert.Equal((AccessService.TillPort, 3, 2), (list.Port, list.MaxTills, list.AllowedTills));

        var code = await tills.CreatePairingCodeAsync();
        // Four characters from A–Z and 2–9, a dash, then four hex digits; PairAsync sends the code
        // without the dash.
        Assert.Matches("^[A-Z2-9]{4}-[0-9A-F]{4}$", code.Code);
        using var response = await PairAsync(code.Code, "Front counter");
        var paired = (await response.Content.ReadFromJsonAsync<PairAnswer>())!;
        Assert.Equal(("Front counter", "Test Shop"), (paired.Name, paired.BusinessName));
        // A code pairs one till only.
        using (var twice = await PairAsync(code.Code, "Second"))
            Assert.Equal(HttpStatusCode.BadRequest, twice.StatusCode);

        // With its key on the till port the till sees itself; the same path off the till port
        // gives 404.
        var me = await OnTillPortAsync("tills/me", paired.TillKey);
        Assert.Equal(HttpStatusCode.OK, me.Status);
        Assert.Contains(paired.TillId.ToString(), me.Body);
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(service.NewClient(), "tills/me"));

        // Renaming and switching off keep the machine name given at pairing; a switched-off till's
        // key now gets 403 with till_switched_off.
        await tills.SaveAsync(paired.TillId, "Back counter", false);
        var till = Assert.Single((await tills.GetAsync()).Tills, t => t.Id == paired.TillId);
        Assert.Equal(("Back counter", "TILL-PC", false), (till.Name, till.MachineName, till.IsActive));
        var off = await OnTillPortAsync("tills/me", paired.TillKey);
        Assert.Equal(HttpStatusCode.Forbidden, off.Status);
        Assert.Contains("till_switched_off", off.Body);

        // After removal the key counts as not paired.
        await tills.RemoveAsync(paired.TillId);
        Assert.DoesNotContain((await tills.GetAsync()).Tills, t => t.Id == paired.TillId);
        Assert.Contains("till_not_paired", (await OnTillPortAsync("tills/me", paired.TillKey)).Body);
    }

    [Fact]
    public async Task The_till_port_refuses_a_call_without_a_paired_key()
    {
        // On the till port a missing or unknown key gets 403, but health answers without a key.
        var none = await OnTillPortAsync("products", null);
        Assert.Equal(HttpStatusCode.Forbidden, none.Status);
        Assert.Contains("till_not_paired", none.Body);
        Assert.Equal(HttpStatusCode.Forbidden, (await OnTillPortAsync("products", "made-up-key")).Status);
        Assert.Equal(HttpStatusCode.OK, (await OnTillPortAsync("health", null)).Status);
        // Off the till port no key is asked for (the sign-in decides instead).
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(service.NewClient(), "products"));
    }

    [Fact]
    public async Task No_more_tills_than_the_licence_counts_are_paired_or_switched_on()
    {
        var tills = new TillsApiClient(service.Admin);
        var max = (await tills.GetAsync()).MaxTills;
        var paired = new List<PairAnswer>();
        // Pairs until MaxTills − 1 tills are active, which is 2 when MaxTills is 3; past that no
        // pairing code is issued, and the refusal names the plan's 3 tills.
        while ((await tills.GetAsync()).Tills.Count(t => t.IsActive) < max - 1)
            paired.Add(await PairNewTillAsync("Till " + paired.Count));

        var full = await Assert.ThrowsAsync<ApiRequestException>(() => tills.CreatePairingCodeAsync());
        Assert.Contains("plan allows 3 tills", full.Message);

        // Switching one off frees its slot; once another till takes it, the first can't come back on.
        var first = (await tills.GetAsync()).Tills.First(t => t.IsActive);
        await tills.SaveAsync(first.Id, first.Name, false);
        await PairNewTillAsync("Late till");
        await Assert.ThrowsAsync<ApiRequestException>(() => tills.SaveAsync(first.Id, first.Name, true));
        // Every till is removed, so the other tests in the class start with none.
        foreach (var till in (await tills.GetAsync()).Tills)
            await tills.RemoveAsync(till.Id);
    }

    [Fact]
    public async Task The_discovery_answer_names_the_till_port_and_certificate()
    {
        // The listener is taken from the service container so its Fingerprint can be compared with
        // the reply.
        var listener = service.Factory.Services.GetRequiredService<TillListener>();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var ask = Encoding.UTF8.GetBytes("DALTANO-DISCOVER");
        UdpReceiveResult reply = default;
        // Up to ten probes, each waiting 500 ms; a timed-out wait is swallowed and the loop sends
        // again until some reply has a buffer.
        for (var i = 0; i < 10 && reply.Buffer == null; i++)
        {
            await udp.SendAsync(ask, new IPEndPoint(IPAddress.Loopback, 5444));
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try { reply = await udp.ReceiveAsync(wait.Token); } catch (OperationCanceledException) { }
        }

        // Web defaults match the reply's camelCase names to the record.
        var answer = JsonSerializer.Deserialize<DiscoveryAnswer>(reply.Buffer, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(("ZalveRex", AccessService.TillPort), (answer.App, answer.Port));
        Assert.Equal(listener.Fingerprint, answer.Fingerprint);
        Assert.Equal(64, answer.Fingerprint.Length);
    }

    /// <summary>
    /// Disposes the response and keeps only its status.
    /// </summary>
    private static async Task<HttpStatusCode> StatusAsync(HttpClient client, string path)
    {
        using var response = await client.GetAsync(path);
        return response.StatusCode;
    }
}
