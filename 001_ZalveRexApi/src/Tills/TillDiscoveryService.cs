using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalveRex.Api.Tills;

/// <summary>
/// Answers a till's "where's my shop" question: UDP port 5444, the question
/// "DALTANO-DISCOVER", answered with who this is, where to connect, and the certificate
/// fingerprint to pin. What goes back is an address to call, not bytes to trust
/// (the fingerprint is what's checked).
/// </summary>
public sealed class TillDiscoveryService(TillListener listener, ILogger<TillDiscoveryService> logger) : BackgroundService
{
    public const int Port = 5444;
    public const string Question = "DALTANO-DISCOVER";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Port 0 means the listener isn't serving, so there's nothing to advertise and discovery
        // stays off.
        if (listener.Port == 0)
        {
            return;
        }

        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
        }
        catch (SocketException ex)
        {
            logger.LogWarning(ex, "Till discovery is off: UDP port {Port} is in use", Port);
            return;
        }

        // Built once: name, port and fingerprint don't change while the service runs.
        var answer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            app = "ZalveRex",
            name = Environment.MachineName,
            port = listener.Port,
            fingerprint = listener.Fingerprint
        }));

        using (udp)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult request;
                try
                {
                    request = await udp.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException)
                {
                    // A failed receive, such as an ICMP error from an earlier send, doesn't stop
                    // the loop.
                    continue;
                }

                // Datagrams over 64 bytes are dropped before decoding. Only an exact,
                // case-sensitive match of the question gets an answer.
                if (request.Buffer.Length <= 64
                    && Encoding.UTF8.GetString(request.Buffer) == Question)
                {
                    try
                    {
                        // Send failures are dropped; the till can just ask again.
                        await udp.SendAsync(answer, request.RemoteEndPoint, stoppingToken);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }
    }
}
