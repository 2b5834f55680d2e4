using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SFML.Game.Framework.Networking;

/// <summary>
/// Finds server directories on the local network with a UDP probe that <see cref="ServerDirectoryService"/> answers.
/// </summary>
public sealed class MasterServerDiscovery
{
    /// <summary>
    /// Sends the discovery probe to the address in ABSORB_DISCOVERY_ADDRESS, or to the broadcast address when it is not set,
    /// and collects the directories that answer within the timeout.
    /// </summary>
    public async Task<IReadOnlyList<MasterServerEndpoint>> DiscoverAsync(int port, int timeoutMs = 900, CancellationToken cancellationToken = default)
    {
        List<MasterServerEndpoint> found = [];
        string? configured = Environment.GetEnvironmentVariable("ABSORB_DISCOVERY_ADDRESS");
        // An unset or unparseable address falls back to the broadcast address.
        IPAddress target = IPAddress.TryParse(configured?.Trim(), out IPAddress? parsed) ? parsed : IPAddress.Broadcast;

        using UdpClient socket = new(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Also cancelled by the caller's token; the timeout is at least 1 ms.
        timeoutCts.CancelAfter(Math.Max(1, timeoutMs));

        try
        {
            byte[] probe = Encoding.UTF8.GetBytes(MasterDiscoveryProtocol.DiscoverMessage);
            await socket.SendAsync(probe, new IPEndPoint(target, port), timeoutCts.Token);

            // Collects every reply until the timeout or the caller cancels.
            while (true)
            {
                UdpReceiveResult reply = await socket.ReceiveAsync(timeoutCts.Token);
                string[] parts = Encoding.UTF8.GetString(reply.Buffer).Split('|');
                // A reply must be exactly "prefix|port"; anything else is ignored.
                if (parts.Length != 2 || parts[0] != MasterDiscoveryProtocol.ResponsePrefix || !int.TryParse(parts[1], out int masterPort))
                {
                    continue;
                }

                // The host is taken from the sender's address, so the reply only carries the port.
                string host = reply.RemoteEndPoint.Address.ToString();
                // Repeated answers from the same host and port are kept once.
                if (!found.Any(e => e.Host == host && e.Port == masterPort))
                {
                    found.Add(new MasterServerEndpoint { Host = host, Port = masterPort });
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        catch (SocketException)
        {
        }

        return found;
    }
}
