/*
 * Keeps an in-memory directory of game servers that register, heartbeat and unregister over TCP,
 * and answers UDP discovery probes. StartAsync starts three loops on one cancellation source: the
 * TCP accept loop, where each connection carries one JSON request line answered by one JSON
 * response line; the UDP discovery responder on the same port number; and a maintenance loop that
 * drops entries silent for longer than EntryTimeout. The entries dictionary is shared by request
 * handling, maintenance and GetServerStatuses, all under lockObj. Game mode names are normalized
 * on the way in so listings and ranked checks see one spelling.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SFML.Game.Framework.Networking;

/// <summary>
/// One row of a list reply; IsRanked is worked out from GameMode, and the list handler leaves
/// PingMs at -1.
/// </summary>
public sealed class ServerDirectoryInfo
{
    public string ServerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public int Players { get; set; }
    public string GameMode { get; set; } = "ffa";
    public bool IsRanked { get; set; }
    public string ServerVersion { get; set; } = string.Empty;
    public bool AntiCheatEnabled { get; set; }
    public int PingMs { get; set; } = -1;
}

/// <summary>
/// Snapshot row returned in process by GetServerStatuses, adding health and heartbeat age to the
/// stored data.
/// </summary>
public sealed class ServerDirectoryStatus
{
    public string ServerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public int Players { get; set; }
    public string GameMode { get; set; } = "ffa";
    public string ServerVersion { get; set; } = string.Empty;
    public bool AntiCheatEnabled { get; set; }
    public string Health { get; set; } = "unknown";
    public DateTime LastSeenUtc { get; set; }
    public double SecondsSinceHeartbeat { get; set; }
}

/// <summary>
/// One client request; Type picks the handler, and fields that handler does not read are ignored.
/// </summary>
internal sealed class DirectoryRequest
{
    public string Type { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public int Players { get; set; }
    public string GameMode { get; set; } = "ffa";
    public string ServerVersion { get; set; } = string.Empty;
    public bool AntiCheatEnabled { get; set; }
}

/// <summary>
/// Servers is set only for list_ok; left null, it is left out of the JSON.
/// </summary>
internal sealed class DirectoryResponse
{
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public List<ServerDirectoryInfo>? Servers { get; set; }
}

/// <summary>
/// Stored record keyed by ServerId; LastSeenUtc decides when it expires.
/// </summary>
internal sealed class DirectoryEntry
{
    public string ServerId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public int Players { get; set; }
    public string GameMode { get; set; } = "ffa";
    public string ServerVersion { get; set; } = string.Empty;
    public bool AntiCheatEnabled { get; set; }
    public DateTime LastSeenUtc { get; set; }
}

public sealed class ServerDirectoryService : IDisposable
{
    /// <summary>
    /// 64 * 1024 = 65536 chars per request line.
    /// </summary>
    private const int MaxRequestLineChars = 64 * 1024;
    /// <summary>
    /// An entry with no register or heartbeat for more than 4 s is removed; half of this, 2 s, is
    /// the limit for "online".
    /// </summary>
    private static readonly TimeSpan EntryTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan MaintenanceTick = TimeSpan.FromSeconds(1);

    private readonly JsonSerializerOptions jsonOptions = CreateJsonOptions();
    /// <summary>
    /// Guards entries; the methods ending in Locked expect the caller to hold it.
    /// </summary>
    private readonly object lockObj = new();
    private readonly Dictionary<string, DirectoryEntry> entries = [];
    private long oversizedRequestDrops;

    private TcpListener? listener;
    private CancellationTokenSource? cts;
    private Task? acceptTask;
    private UdpClient? discoverySocket;
    private Task? discoveryTask;
    private Task? maintenanceTask;

    public int Port { get; }
    public bool IsRunning { get; private set; }
    public event Action<string>? DirectoryLog;

    /// <summary>
    /// The same port number is used for the TCP listener and the UDP discovery socket.
    /// </summary>
    public ServerDirectoryService(int port = 7778)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
        }

        Port = port;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return Task.CompletedTask;
        }

        try
        {
            IsRunning = true;
            cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();

            acceptTask = Task.Run(() => AcceptLoopAsync(cts.Token));
            // The UDP socket is bound inside this task, so a failed UDP bind only logs and the TCP
            // directory keeps running.
            discoveryTask = Task.Run(() => DiscoveryLoopAsync(cts.Token));
            maintenanceTask = Task.Run(() => MaintenanceLoopAsync(cts.Token));
            Log($"Directory started on TCP/UDP {Port}.");
        }
        catch
        {
            IsRunning = false;
            listener?.Stop();
            listener = null;
            cts?.Dispose();
            cts = null;
            acceptTask = null;
            discoveryTask = null;
            maintenanceTask = null;
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each of the three loops gets up to 180 ms to end, so Stop can block for about 540 ms.
    /// </summary>
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        IsRunning = false;

        cts?.Cancel();
        listener?.Stop();

        try
        {
            acceptTask?.Wait(TimeSpan.FromMilliseconds(180));
        }
        catch
        {
        }

        try
        {
            discoveryTask?.Wait(TimeSpan.FromMilliseconds(180));
        }
        catch
        {
        }

        try
        {
            maintenanceTask?.Wait(TimeSpan.FromMilliseconds(180));
        }
        catch
        {
        }

        // Disposed only after the waits; a receive still pending on it ends here.
        discoverySocket?.Dispose();
        discoverySocket = null;

        cts?.Dispose();
        cts = null;
        listener = null;
        acceptTask = null;
        discoveryTask = null;
        maintenanceTask = null;

        Log("Directory stopped.");
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Only cancellation is caught; each accepted connection is served on its own task so a slow
    /// client does not hold up the next accept.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        if (listener is null)
        {
            return;
        }

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken);
                _ = Task.Run(() => HandleClientAsync(client, cancellationToken));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new(stream))
            using (StreamWriter writer = new(stream) { AutoFlush = true })
            {
                // Uses the peer transport's bounded reader with this service's smaller limit.
                string? line = await PeerServerTransport.ReadLineWithLimitAsync(reader, MaxRequestLineChars, cancellationToken);
                // A closed or blank first line gets no reply.
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                if (line.Length > MaxRequestLineChars)
                {
                    long dropped = Interlocked.Increment(ref oversizedRequestDrops);
                    Log($"OVERSIZED request dropped from {client.Client.RemoteEndPoint} ({line.Length} chars, max {MaxRequestLineChars}). Dropped={dropped}");
                    return;
                }

                DirectoryRequest? request;
                try
                {
                    // Keys must be camelCase, since the options set a naming policy and matching
                    // is case-sensitive; JSON that fails to parse closes the connection without a
                    // reply.
                    request = JsonSerializer.Deserialize<DirectoryRequest>(line, jsonOptions);
                }
                catch
                {
                    return;
                }

                if (request is null)
                {
                    return;
                }

                DirectoryResponse response;
                // Built under the lock, while serializing and writing happen after it is released,
                // so a slow client does not block other requests.
                lock (lockObj)
                {
                    response = HandleRequestLocked(request, client.Client.RemoteEndPoint!);
                }

                string payload = JsonSerializer.Serialize(response, jsonOptions);
                await writer.WriteLineAsync(payload.AsMemory(), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private DirectoryResponse HandleRequestLocked(DirectoryRequest request, EndPoint remote)
    {
        // Runs first so expired servers can neither be listed nor revived by a late heartbeat.
        PruneStaleEntriesLocked();

        switch (request.Type)
        {
            case "register":
                string requestedAddress = string.IsNullOrWhiteSpace(request.Address)
                    ? string.Empty
                    : request.Address.Trim();
                int requestedPort = request.Port;

                // Registering an address and port already listed replaces the old entries,
                // matching the address case-insensitively; with a blank address or a port of 0 or
                // less nothing is replaced.
                if (requestedPort > 0 && requestedAddress.Length > 0)
                {
                    List<string> stale = entries
                        .Where(pair => pair.Value.Port == requestedPort &&
                                       string.Equals(pair.Value.Address, requestedAddress, StringComparison.OrdinalIgnoreCase))
                        .Select(pair => pair.Key)
                        .ToList();

                    foreach (string staleId in stale)
                    {
                        if (entries.TryGetValue(staleId, out DirectoryEntry? prev))
                        {
                            Log($"REGISTER replace id={staleId}, name='{prev.Name}', addr={prev.Address}:{prev.Port}");
                        }

                        entries.Remove(staleId);
                    }
                }

                // Every register gets a fresh id, even from the same server; "N" gives 32 hex
                // digits without hyphens.
                string id = Guid.NewGuid().ToString("N");
                entries[id] = new DirectoryEntry
                {
                    ServerId = id,
                    Name = string.IsNullOrWhiteSpace(request.Name) ? "Server" : request.Name.Trim(),
                    Address = requestedAddress,
                    Port = requestedPort,
                    Players = request.Players,
                    GameMode = NormalizeGameMode(request.GameMode),
                    ServerVersion = string.IsNullOrWhiteSpace(request.ServerVersion) ? string.Empty : request.ServerVersion.Trim(),
                    AntiCheatEnabled = request.AntiCheatEnabled,
                    LastSeenUtc = DateTime.UtcNow
                };
                Log($"REGISTER from {remote}: id={id}, name='{entries[id].Name}', mode={entries[id].GameMode}, addr={entries[id].Address}:{entries[id].Port}, players={entries[id].Players}");

                return new DirectoryResponse
                {
                    Type = "register_ok",
                    ServerId = id
                };

            case "unregister":
                Log($"UNREGISTER from {remote}: id={request.ServerId}");
                // An unknown id still gets unregister_ok.
                _ = entries.Remove(request.ServerId);
                return new DirectoryResponse { Type = "unregister_ok" };

            case "list":
                Log($"LIST from {remote}: returned={entries.Count}");
                return new DirectoryResponse
                {
                    Type = "list_ok",
                    Servers = entries.Values
                        .OrderBy(e => e.Name)
                        .ThenBy(e => e.Address)
                        .Select(e => new ServerDirectoryInfo
                        {
                            ServerId = e.ServerId,
                            Name = e.Name,
                            Address = e.Address,
                            Port = e.Port,
                            Players = e.Players,
                            GameMode = e.GameMode,
                            IsRanked = IsRankedMode(e.GameMode),
                            ServerVersion = e.ServerVersion,
                            AntiCheatEnabled = e.AntiCheatEnabled
                        })
                        .ToList()
                };

            case "heartbeat":
                // A heartbeat for an expired or unknown id fails, so the server has to register
                // again to get a new id.
                if (string.IsNullOrWhiteSpace(request.ServerId) || !entries.TryGetValue(request.ServerId, out DirectoryEntry? existing))
                {
                    return new DirectoryResponse { Type = "error", Message = "Unknown server id for heartbeat." };
                }

                existing.LastSeenUtc = DateTime.UtcNow;
                // Negative counts are clamped, so -3 becomes 0.
                existing.Players = Math.Max(0, request.Players);
                // Name, address, port, mode and version change only when the heartbeat carries a
                // non-blank or positive value.
                if (!string.IsNullOrWhiteSpace(request.Name))
                {
                    existing.Name = request.Name.Trim();
                }

                if (!string.IsNullOrWhiteSpace(request.Address))
                {
                    existing.Address = request.Address.Trim();
                }

                if (request.Port > 0)
                {
                    existing.Port = request.Port;
                }

                if (!string.IsNullOrWhiteSpace(request.GameMode))
                {
                    existing.GameMode = NormalizeGameMode(request.GameMode);
                }

                if (!string.IsNullOrWhiteSpace(request.ServerVersion))
                {
                    existing.ServerVersion = request.ServerVersion.Trim();
                }

                // Set every time, so a heartbeat without this field turns it off.
                existing.AntiCheatEnabled = request.AntiCheatEnabled;
                return new DirectoryResponse { Type = "heartbeat_ok" };

            case "ping":
                return new DirectoryResponse { Type = "ping_ok" };

            default:
                return new DirectoryResponse { Type = "error", Message = "Unknown request type." };
        }
    }

    /// <summary>
    /// Prunes first, then sorts case-insensitively by name and address.
    /// </summary>
    public IReadOnlyList<ServerDirectoryStatus> GetServerStatuses()
    {
        DateTime now = DateTime.UtcNow;
        lock (lockObj)
        {
            PruneStaleEntriesLocked();
            return entries.Values
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Address, StringComparer.OrdinalIgnoreCase)
                .Select(e =>
                {
                    // Clamped at 0 in case the clock moved back. With EntryTimeout 4 s: heard 1.5
                    // s ago gives "online", 3 s ago gives "stale", and after 4 s the entry has
                    // been pruned.
                    double secondsSinceHeartbeat = Math.Max(0.0, (now - e.LastSeenUtc).TotalSeconds);
                    string health = secondsSinceHeartbeat <= EntryTimeout.TotalSeconds * 0.5
                        ? "online"
                        : "stale";

                    return new ServerDirectoryStatus
                    {
                        ServerId = e.ServerId,
                        Name = e.Name,
                        Address = e.Address,
                        Port = e.Port,
                        Players = e.Players,
                        GameMode = e.GameMode,
                        ServerVersion = e.ServerVersion,
                        AntiCheatEnabled = e.AntiCheatEnabled,
                        LastSeenUtc = e.LastSeenUtc,
                        SecondsSinceHeartbeat = secondsSinceHeartbeat,
                        Health = health
                    };
                })
                .ToList();
        }
    }

    /// <summary>
    /// Caller must hold lockObj.
    /// </summary>
    private void PruneStaleEntriesLocked()
    {
        if (entries.Count == 0)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        List<string> stale = [];
        foreach (KeyValuePair<string, DirectoryEntry> pair in entries)
        {
            if (now - pair.Value.LastSeenUtc > EntryTimeout)
            {
                stale.Add(pair.Key);
            }
        }

        // Ids are collected first and removed in a second pass, because a Dictionary cannot change
        // while it is enumerated.
        foreach (string id in stale)
        {
            if (entries.TryGetValue(id, out DirectoryEntry? entry))
            {
                Log($"STALE REMOVE id={id}, name='{entry.Name}', addr={entry.Address}:{entry.Port}");
            }

            entries.Remove(id);
        }
    }

    /// <summary>
    /// Prunes once a second even with no requests, so a silent server disappears roughly 4 to 5 s
    /// after its last heartbeat.
    /// </summary>
    private async Task MaintenanceLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                lock (lockObj)
                {
                    PruneStaleEntriesLocked();
                }

                await Task.Delay(MaintenanceTick, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task DiscoveryLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Bound to the same port number as the TCP listener, with broadcast enabled.
            discoverySocket = new UdpClient(Port)
            {
                EnableBroadcast = true
            };

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult recv = await discoverySocket.ReceiveAsync(cancellationToken);
                    string text = Encoding.UTF8.GetString(recv.Buffer);
                    // Only a datagram whose whole text matches the discover message exactly, by
                    // ordinal comparison, gets an answer.
                    if (!string.Equals(text, MasterDiscoveryProtocol.DiscoverMessage, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    Log($"DISCOVERY ping from {recv.RemoteEndPoint}");
                    // The reply tells the sender which TCP port to use, as the prefix, a '|' and
                    // the port, e.g. "|7778" after the prefix.
                    byte[] payload = Encoding.UTF8.GetBytes($"{MasterDiscoveryProtocol.ResponsePrefix}|{Port}");
                    await discoverySocket.SendAsync(payload, recv.RemoteEndPoint, cancellationToken);
                }
                catch (SocketException ex)
                {
                    // One failed receive or reply does not end discovery.
                    Log($"Discovery reply failed: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation, including a failed bind, ends discovery while
            // TCP keeps running.
            Log("Discovery responder failed to bind. TCP directory is still running.");
        }
    }

    private void Log(string message)
    {
        // Prefixed with local time as HH:mm:ss.
        DirectoryLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    /// <summary>
    /// camelCase names on both read and write; null properties are left out when writing.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Trims and lowercases, maps "ranked:&lt;anything&gt;" to "ranked" and known aliases to one
    /// spelling: " Free-For-All " gives "ffa", "Team" gives "teams", "CTF" gives "ctf", blank gives
    /// "ffa".
    /// </summary>
    private static string NormalizeGameMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "ffa";
        }

        string normalized = value.Trim().ToLowerInvariant();
        if (normalized.StartsWith("ranked:", StringComparison.Ordinal))
        {
            return "ranked";
        }

        return normalized switch
        {
            "freeforall" => "ffa",
            "free_for_all" => "ffa",
            "free-for-all" => "ffa",
            "team" => "teams",
            "ranked" => "ranked",
            _ => normalized
        };
    }

    private static bool IsRankedMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string normalized = value.Trim().ToLowerInvariant();
        // Accepts both "ranked" and the "ranked:" prefix, although stored modes have already been
        // normalized to "ranked".
        return normalized == "ranked" || normalized.StartsWith("ranked:", StringComparison.Ordinal);
    }
}
