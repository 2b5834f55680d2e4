using System.Net.Sockets;
using System.Text.Json;

namespace SFML.Game.Framework.Networking;

/// <summary>
/// Asks a game server itself (a <see cref="P2PSessionServer{TInput, TSnapshot}"/>) what it is, with the "query_server" message.
/// </summary>
public sealed class ServerDirectoryProbe
{
    private const int TimeoutMs = 1200;

    /// <summary>
    /// Returns the server's "server_info" answer, or null when it does not answer in time.
    /// </summary>
    public async Task<ServerDirectoryInfo?> QueryAsync(string host, int port, string gameId)
    {
        using CancellationTokenSource cts = new(TimeoutMs);
        try
        {
            using TcpClient client = new();
            await client.ConnectAsync(host, port, cts.Token);

            using NetworkStream stream = client.GetStream();
            using StreamReader reader = new(stream);
            using StreamWriter writer = new(stream) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { type = "query_server", game = gameId }).AsMemory(), cts.Token);

            while (await reader.ReadLineAsync(cts.Token) is string line)
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("type", out JsonElement type) || type.GetString() != "server_info")
                {
                    continue;
                }

                ServerDirectoryInfo info = JsonSerializer.Deserialize<ServerDirectoryInfo>(line, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
                info.Address = string.IsNullOrWhiteSpace(info.Address) ? host : info.Address;
                info.Port = info.Port > 0 ? info.Port : port;
                info.IsRanked = info.GameMode.StartsWith("ranked", StringComparison.OrdinalIgnoreCase);
                return info;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
        }

        return null;
    }
}
