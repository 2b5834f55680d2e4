/*
 * Hosts a game session over a line-based peer transport, turning raw JSON lines from peers into
 * join, input, query and ping handling, and pushing game snapshots back out to every peer.
 * Transport events arrive on OnPeerConnected, OnPeerDisconnected and OnPeerMessageReceived, which
 * keep three maps keyed by transport peer id under one lock: endpoints and last-seen times for
 * every connected peer, and player records only for peers that completed a join. Callers must call
 * StartAsync before traffic flows, subscribe to the events to wire game logic, and call
 * DisconnectStalePeers periodically if idle peers should be dropped. Payload types for input and
 * snapshots are supplied by the caller as generic parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SFML.Game.Framework.Networking;

// P2P server-authoritative session host infrastructure.
// Intentionally game-agnostic: callers provide game/session payload wiring.
public sealed class P2PSessionServer<TInput, TSnapshot> : IDisposable
{
    /// <summary>
    /// Guards all three peer maps; ConnectedClients, the player lists and every handler take it
    /// before reading or writing them.
    /// </summary>
    private readonly object peersLock = new();
    /// <summary>
    /// Shared by every serialize and deserialize call, so outgoing property names and the names
    /// expected on incoming messages follow the same camelCase rule.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = CreateJsonOptions();
    /// <summary>
    /// Holds only peers whose join was accepted; a connected peer that has not joined has endpoint
    /// and last-seen entries but no entry here.
    /// </summary>
    private readonly Dictionary<int, PeerInfo> peersByPeerId = new();
    private readonly Dictionary<int, EndPoint?> endpointsByPeer = new();
    /// <summary>
    /// UTC time of connection or of the most recent message of any kind, read by
    /// DisconnectStalePeers.
    /// </summary>
    private readonly Dictionary<int, DateTime> lastSeenByPeerId = new();
    private readonly PeerServerTransport serverTransport = new();

    private readonly string gameId;
    /// <summary>
    /// Incremented atomically per accepted join, so the first player gets id 1.
    /// </summary>
    private int nextPlayerId;

    // Optional validator invoked after join-name normalization.
    public Func<string, EndPoint?, JoinValidationResult>? JoinValidator { get; set; }

    public event Action<int, string, EndPoint?>? PlayerJoined;
    public event Action<int, string>? PlayerLeft;
    public event Action<int, TInput>? InputReceived;
    public event Action<string>? ServerLog;

    public int Port { get; }
    public string ServerName { get; }
    public string GameMode { get; }
    public string ServerVersion { get; }
    public bool AntiCheatEnabled { get; set; }
    public int MaxPlayers { get; }
    public bool IsRunning => serverTransport.IsRunning;
    public int ConnectedClients
    {
        get
        {
            lock (peersLock)
            {
                return peersByPeerId.Count;
            }
        }
    }

    public sealed class JoinValidationResult
    {
        public bool Allowed { get; set; } = true;
        public string? Message { get; set; }

        public static JoinValidationResult Allow() => new JoinValidationResult { Allowed = true };
        public static JoinValidationResult Deny(string message) => new JoinValidationResult { Allowed = false, Message = message };
    }

    /// <summary>
    /// Blank inputs get defaults and the game id is trimmed and lowercased; maxPlayers is clamped
    /// to 1 through 40, so 0 becomes 1 and 100 becomes 40.
    /// </summary>
    public P2PSessionServer(int port, string gameId, string serverName, string gameMode = "ffa", int maxPlayers = 40, string serverVersion = "")
    {
        Port = port;
        this.gameId = string.IsNullOrWhiteSpace(gameId) ? "game" : gameId.Trim().ToLowerInvariant();
        ServerName = string.IsNullOrWhiteSpace(serverName) ? "Game Server" : serverName.Trim();
        GameMode = NormalizeGameMode(gameMode);
        MaxPlayers = Math.Clamp(maxPlayers, 1, 40);
        ServerVersion = string.IsNullOrWhiteSpace(serverVersion) ? string.Empty : serverVersion.Trim();
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }

        // Handlers are attached before the transport starts so connections and messages arriving
        // right away are not missed.
        serverTransport.PeerConnected += OnPeerConnected;
        serverTransport.PeerDisconnected += OnPeerDisconnected;
        serverTransport.MessageReceived += OnPeerMessageReceived;
        serverTransport.TransportError += OnTransportError;

        try
        {
            await serverTransport.StartAsync(Port, cancellationToken);
        }
        catch
        {
            // Detaching on failure means a later StartAsync retry does not attach each handler a
            // second time.
            serverTransport.PeerConnected -= OnPeerConnected;
            serverTransport.PeerDisconnected -= OnPeerDisconnected;
            serverTransport.MessageReceived -= OnPeerMessageReceived;
            serverTransport.TransportError -= OnTransportError;
            throw;
        }
        Log($"Session host started on {Port} (game={gameId}).");
    }

    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        // Handlers are detached before the transport stops, so events raised during shutdown do
        // not reach this class; the maps are then cleared directly and PlayerLeft is not raised
        // for players still joined.
        serverTransport.PeerConnected -= OnPeerConnected;
        serverTransport.PeerDisconnected -= OnPeerDisconnected;
        serverTransport.MessageReceived -= OnPeerMessageReceived;
        serverTransport.TransportError -= OnTransportError;
        serverTransport.Stop();

        lock (peersLock)
        {
            peersByPeerId.Clear();
            endpointsByPeer.Clear();
            lastSeenByPeerId.Clear();
        }

        Log("Session host stopped.");
    }

    public async Task BroadcastSnapshotAsync(TSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var message = new SnapshotMessage
        {
            Game = gameId,
            Snapshot = snapshot
        };

        // Snapshots are broadcast to every transport peer, not only to peers in the joined-player
        // map.
        await serverTransport.BroadcastAsync(JsonSerializer.Serialize(message, jsonOptions), cancellationToken);
    }

    /// <summary>
    /// Returns a copy built inside the lock, sorted with the default string comparer, unlike
    /// GetConnectedPlayers which sorts case-insensitively by ordinal.
    /// </summary>
    public IReadOnlyList<string> GetConnectedPlayerNames()
    {
        lock (peersLock)
        {
            return peersByPeerId.Values
                .Select(p => p.Name)
                .OrderBy(n => n)
                .ToList();
        }
    }

    public IReadOnlyList<(int PlayerId, string Name)> GetConnectedPlayers()
    {
        lock (peersLock)
        {
            return peersByPeerId.Values
                .Select(p => (p.PlayerId, Name: p.Name))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Finds the transport peer for a player id by linear scan; a peer id of 0 is treated as not
    /// found and returns false.
    /// </summary>
    public bool DisconnectPlayer(int playerId, string? reason = null)
    {
        int peerId = 0;
        lock (peersLock)
        {
            foreach (var kvp in peersByPeerId)
            {
                if (kvp.Value.PlayerId == playerId)
                {
                    peerId = kvp.Key;
                    break;
                }
            }
        }

        if (peerId == 0)
        {
            return false;
        }

        // The reason is sent as an error message without awaiting, then the peer is disconnected
        // immediately; the result is whatever the transport's DisconnectPeer reports.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            var error = new ErrorMessage
            {
                Message = reason
            };
            _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(error, jsonOptions));
        }

        return serverTransport.DisconnectPeer(peerId);
    }

    /// <summary>
    /// Drops every connected peer, joined or not, whose last message is at least idleTimeout old;
    /// zero or negative timeouts fall back to 6 seconds. Example: with a 6 second timeout at
    /// 12:00:10 UTC, a peer last seen at 12:00:04 is exactly at the cutoff and is dropped.
    /// </summary>
    public int DisconnectStalePeers(TimeSpan idleTimeout, string? reason = null)
    {
        if (idleTimeout <= TimeSpan.Zero)
        {
            idleTimeout = TimeSpan.FromSeconds(6);
        }

        DateTime cutoffUtc = DateTime.UtcNow - idleTimeout;
        List<int> stalePeerIds = new();

        // Ids are collected under the lock and disconnected after it is released, so the transport
        // calls never run while the lock is held.
        lock (peersLock)
        {
            foreach (KeyValuePair<int, DateTime> kvp in lastSeenByPeerId)
            {
                if (kvp.Value <= cutoffUtc)
                {
                    stalePeerIds.Add(kvp.Key);
                }
            }
        }

        if (stalePeerIds.Count == 0)
        {
            return 0;
        }

        int disconnected = 0;
        foreach (int peerId in stalePeerIds)
        {
            if (!string.IsNullOrWhiteSpace(reason))
            {
            var error = new ErrorMessage
            {
                Message = reason
            };
                _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(error, jsonOptions));
            }

            // Only peers the transport reports as actually disconnected are counted in the result.
            if (serverTransport.DisconnectPeer(peerId))
            {
                disconnected++;
            }
        }

        return disconnected;
    }

    public void Dispose()
    {
        Stop();
        serverTransport.Dispose();
    }

    private void OnPeerConnected(int peerId, EndPoint? endpoint)
    {
        lock (peersLock)
        {
            endpointsByPeer[peerId] = endpoint;
            lastSeenByPeerId[peerId] = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Endpoint and last-seen entries are always removed, but PlayerLeft and the log line happen
    /// only for peers that had joined.
    /// </summary>
    private void OnPeerDisconnected(int peerId)
    {
        PeerInfo? removed = null;

        lock (peersLock)
        {
            endpointsByPeer.Remove(peerId);
            lastSeenByPeerId.Remove(peerId);
            if (peersByPeerId.TryGetValue(peerId, out PeerInfo? info))
            {
                removed = info;
                peersByPeerId.Remove(peerId);
            }
        }

        if (removed == null)
        {
            return;
        }

        // Raised outside the lock, so subscribers may call back into this class without
        // deadlocking.
        PlayerLeft?.Invoke(removed.PlayerId, removed.Name);
        Log($"Player left: {removed.Name} (id {removed.PlayerId}). Players: {ConnectedClients}");
    }

    private void OnPeerMessageReceived(int peerId, string line)
    {
        lock (peersLock)
        {
            // Updated before parsing, so malformed or unknown messages still count as activity and
            // keep the peer from going stale.
            lastSeenByPeerId[peerId] = DateTime.UtcNow;
        }

        try
        {
            // Parsed once only to read the type field; each handler then deserializes the whole
            // line into its own message class.
            using var doc = JsonDocument.Parse(line);
            if (!doc.RootElement.TryGetProperty("type", out var typeEl))
            {
                return;
            }

            string type = typeEl.GetString() ?? string.Empty;
            // Unknown types are ignored without a reply.
            switch (type)
            {
                case "query_server":
                    HandleQuery(peerId, line);
                    break;
                case "join":
                    HandleJoin(peerId, line);
                    break;
                case "input":
                    HandleInput(peerId, line);
                    break;
                case "ping":
                    HandlePing(peerId, line);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log($"Malformed message from peer {peerId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Answers discovery queries with the current server details; a query naming a different game
    /// gets no reply, while a missing or blank game is answered.
    /// </summary>
    private void HandleQuery(int peerId, string line)
    {
        var query = JsonSerializer.Deserialize<QueryMessage>(line, jsonOptions);
        if (query is not null && !string.IsNullOrWhiteSpace(query.Game) && !MatchesGame(query.Game))
        {
            return;
        }

        var response = new ServerInfoMessage
        {
            Game = gameId,
            Name = ServerName,
            Address = string.Empty,
            Port = Port,
            Players = ConnectedClients,
            GameMode = GameMode,
            ServerVersion = ServerVersion,
            AntiCheatEnabled = AntiCheatEnabled
        };

        _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(response, jsonOptions));
    }

    private void HandleJoin(int peerId, string line)
    {
        // A peer that already joined is ignored, and a full server rejects before the message is
        // even deserialized.
        lock (peersLock)
        {
            if (peersByPeerId.ContainsKey(peerId))
            {
                return;
            }

            if (peersByPeerId.Count >= MaxPlayers)
            {
                var full = new ErrorMessage { Message = "Server is full." };
                _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(full, jsonOptions));
                serverTransport.DisconnectPeer(peerId);
                return;
            }
        }

        // Version and validator checks run outside the lock, so the capacity test is repeated
        // below before the player is stored.
        var join = JsonSerializer.Deserialize<JoinMessage>(line, jsonOptions);
        if (join is null)
        {
            return;
        }

        if (!MatchesGame(join.Game))
        {
            var mismatch = new ErrorMessage { Message = "Game id mismatch." };
            _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(mismatch, jsonOptions));
            serverTransport.DisconnectPeer(peerId);
            return;
        }

        // Rejection text comes from the shared version policy and is sent before the peer is
        // disconnected.
        if (!NetworkVersionPolicy.IsCompatible(join.ClientVersion))
        {
            var badVersion = new ErrorMessage { Message = NetworkVersionPolicy.BuildRejectedVersionMessage(join.ClientVersion) };
            _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(badVersion, jsonOptions));
            serverTransport.DisconnectPeer(peerId);
            return;
        }

        // Blank names become "Player" here; the numbered form is applied after the player id is
        // assigned.
        string name = string.IsNullOrWhiteSpace(join.Name) ? "Player" : join.Name.Trim();

        EndPoint? endpointSnapshot;
        lock (peersLock)
        {
            endpointSnapshot = endpointsByPeer.TryGetValue(peerId, out EndPoint? endpoint) ? endpoint : null;
        }

        // The validator sees the trimmed name, before "Player" is expanded to a numbered name, and
        // a null validator or null result allows the join.
        JoinValidationResult? validation = JoinValidator?.Invoke(name, endpointSnapshot);
        if (validation is { Allowed: false })
        {
            var denied = new ErrorMessage
            {
                Message = string.IsNullOrWhiteSpace(validation.Message) ? "Connection rejected by server." : validation.Message
            };
            _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(denied, jsonOptions));
            serverTransport.DisconnectPeer(peerId);
            return;
        }

        // An id taken here is not returned if the second capacity check below rejects the join, so
        // ids can skip numbers.
        int playerId = Interlocked.Increment(ref nextPlayerId);
        // Example: a join named "player" that receives id 7 is stored as "Player 7"; any other
        // name is kept as sent.
        if (string.Equals(name, "Player", StringComparison.OrdinalIgnoreCase))
        {
            name = $"Player {playerId}";
        }

        var peer = new PeerInfo
        {
            PeerId = peerId,
            PlayerId = playerId,
            Name = name
        };

        lock (peersLock)
        {
            // Another join may have filled the last slot while the lock was released for
            // validation.
            if (!peersByPeerId.ContainsKey(peerId) && peersByPeerId.Count >= MaxPlayers)
            {
                var full = new ErrorMessage { Message = "Server is full." };
                _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(full, jsonOptions));
                serverTransport.DisconnectPeer(peerId);
                return;
            }

            peersByPeerId[peerId] = peer;
            // Re-read under the lock so the event and log use the endpoint as stored at the moment
            // the player was added.
            endpointSnapshot = endpointsByPeer.TryGetValue(peerId, out EndPoint? endpoint) ? endpoint : null;
        }

        var welcome = new WelcomeMessage
        {
            Game = gameId,
            PlayerId = playerId,
            ServerVersion = ServerVersion,
            MinSupportedVersion = NetworkVersionPolicy.MinimumSupportedVersion
        };
        _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(welcome, jsonOptions));

        // Raised after the welcome is queued, outside the lock.
        PlayerJoined?.Invoke(playerId, name, endpointSnapshot);
        Log($"Player joined: {name} (id {playerId}) from {endpointSnapshot}. Players: {ConnectedClients}");
    }

    /// <summary>
    /// Input from a peer that has not joined, or naming another game, is dropped; accepted input is
    /// reported under the player id, never the transport peer id.
    /// </summary>
    private void HandleInput(int peerId, string line)
    {
        PeerInfo? peer;
        lock (peersLock)
        {
            peer = peersByPeerId.TryGetValue(peerId, out PeerInfo? p) ? p : null;
        }

        if (peer == null)
        {
            return;
        }

        var message = JsonSerializer.Deserialize<InputMessage>(line, jsonOptions);
        if (message is null || !MatchesGame(message.Game))
        {
            return;
        }

        InputReceived?.Invoke(peer.PlayerId, message.Input!);
    }

    /// <summary>
    /// Replies with the same id the client sent, so the client can match a pong to its ping.
    /// </summary>
    private void HandlePing(int peerId, string line)
    {
        var ping = JsonSerializer.Deserialize<PingMessage>(line, jsonOptions);
        if (ping is null || !MatchesGame(ping.Game))
        {
            return;
        }

        var pong = new PongMessage
        {
            Game = gameId,
            Id = ping.Id
        };
        _ = serverTransport.SendToAsync(peerId, JsonSerializer.Serialize(pong, jsonOptions));
    }

    private void OnTransportError(string error)
    {
        Log($"Transport error: {error}");
    }

    /// <summary>
    /// Case-insensitive because the stored game id is lowercased while peers may send any case.
    /// </summary>
    private bool MatchesGame(string game)
    {
        return string.Equals(game, gameId, StringComparison.OrdinalIgnoreCase);
    }

    private void Log(string message)
    {
        // Prefixes local wall-clock time, not UTC, in hours, minutes and seconds.
        ServerLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }

    /// <summary>
    /// Trims and lowercases, then maps aliases; for example " Free-For-All " becomes "ffa", "Team"
    /// becomes "teams", and any other value passes through lowercased.
    /// </summary>
    private static string NormalizeGameMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "ffa";
        }

        string normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "freeforall" => "ffa",
            "free_for_all" => "ffa",
            "free-for-all" => "ffa",
            "team" => "teams",
            _ => normalized
        };
    }

    private sealed class PeerInfo
    {
        public int PeerId;
        public int PlayerId;
        public string Name = string.Empty;
    }

    private sealed class QueryMessage
    {
        public string Type { get; set; } = "query_server";
        public string Game { get; set; } = string.Empty;
    }

    private sealed class JoinMessage
    {
        public string Type { get; set; } = "join";
        public string Game { get; set; } = string.Empty;
        /// <summary>
        /// Used when the join message has no name property; a name sent explicitly as blank is
        /// replaced in HandleJoin instead.
        /// </summary>
        public string Name { get; set; } = "Player";
        public string ClientVersion { get; set; } = string.Empty;
    }

    private sealed class WelcomeMessage
    {
        public string Type { get; set; } = "welcome";
        public string Game { get; set; } = string.Empty;
        public int PlayerId { get; set; }
        public string ServerVersion { get; set; } = string.Empty;
        public string MinSupportedVersion { get; set; } = NetworkVersionPolicy.MinimumSupportedVersion;
    }

    private sealed class InputMessage
    {
        public string Type { get; set; } = "input";
        public string Game { get; set; } = string.Empty;
        public TInput? Input { get; set; }
    }

    private sealed class PingMessage
    {
        public string Type { get; set; } = "ping";
        public string Game { get; set; } = string.Empty;
        public long Id { get; set; }
    }

    private sealed class PongMessage
    {
        public string Type { get; set; } = "pong";
        public string Game { get; set; } = string.Empty;
        public long Id { get; set; }
    }

    // Snapshot payload remains game-defined.
    private sealed class SnapshotMessage
    {
        public string Type { get; set; } = "snapshot";
        public string Game { get; set; } = string.Empty;
        public TSnapshot? Snapshot { get; set; }
    }

    private sealed class ErrorMessage
    {
        public string Type { get; set; } = "error";
        public string Message { get; set; } = string.Empty;
    }

    private sealed class ServerInfoMessage
    {
        public string Type { get; set; } = "server_info";
        public string Game { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public int Port { get; set; }
        public int Players { get; set; }
        public string GameMode { get; set; } = "ffa";
        public string ServerVersion { get; set; } = string.Empty;
        public bool AntiCheatEnabled { get; set; }
    }
}
