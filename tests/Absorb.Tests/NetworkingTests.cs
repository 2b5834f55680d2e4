/*
 * Exercises the networking pieces over loopback: the TCP directory service and its client, the
 * HTTP master server with its web client, UDP discovery of the directory, and the generic session
 * server and client that carry input packets and world snapshots. Each test takes a port from
 * FreePort and starts its own server. Both directory flavours run through CheckDirectoryLifecycle,
 * with lambdas that adapt their different method signatures. IsDroppedAfterUnendedLine checks that
 * an overlong unterminated line closes the connection, and WaitUntil polls for state that arrives
 * asynchronously.
 */
using System.Net;
using System.Net.Sockets;
using MasterServer;
using SFML.Game.Framework.Networking;
using Xunit;

namespace Absorb.Tests;

public class NetworkingTests
{
    /// <summary>
    /// Every client and server here that is given a version uses the lowest supported one, so it
    /// passes the version check.
    /// </summary>
    private const string Version = NetworkVersionPolicy.MinimumSupportedVersion;

    private static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free port. The listener is stopped
        // before returning so the server under test can bind that port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Registers two servers, heartbeats only the first past the 4 s expiry, then unregisters it.
    private static async Task CheckDirectoryLifecycle(
        Func<string, int, Task<string>> register,
        Func<string, int, Task> heartbeat,
        Func<Task<List<ServerDirectoryInfo>>> list,
        Func<string, Task> unregister)
    {
        string kept = await register("Kept", 7001);
        string expired = await register("Expired", 7002);
        ServerDirectoryInfo listed = Assert.Single(await list(), s => s.ServerId == kept);
        // For the TCP client, the mode registered as "ranked:solo" is expected back as "ranked"
        // with IsRanked true.
        Assert.Equal(("127.0.0.1", 7001, Version, "ranked", true), (listed.Address, listed.Port, listed.ServerVersion, listed.GameMode, listed.IsRanked));

        // The two 2.5 s waits straddle the 4 s expiry. At 5 s, Expired has gone 5 s without a
        // heartbeat, while Kept's last heartbeat was 2.5 s earlier.
        await Task.Delay(2500);
        await heartbeat(kept, 5);
        await Task.Delay(2500);
        List<ServerDirectoryInfo> afterExpiry = await list();
        // Players shows the 5 from the heartbeat, not the 1 given at registration.
        Assert.Equal(5, Assert.Single(afterExpiry).Players);
        Assert.DoesNotContain(afterExpiry, s => s.ServerId == expired);

        await unregister(kept);
        Assert.Empty(await list());
    }

    [Fact]
    public async Task TcpDirectoryListsRefreshesAndDropsServers()
    {
        int port = FreePort();
        using ServerDirectoryService service = new(port);
        await service.StartAsync();
        ServerDirectoryClient client = new("127.0.0.1", port);
        CancellationToken ct = CancellationToken.None;

        await client.PingAsync(ct);
        await CheckDirectoryLifecycle(
            (name, gamePort) => client.RegisterServerAsync(name, "127.0.0.1", gamePort, 1, ct, "ranked:solo", Version, false),
            (id, players) => client.HeartbeatAsync(id, players, ct, "ranked", Version, false),
            () => client.ListServersAsync(ct),
            id => client.UnregisterServerAsync(id, ct));

        InvalidOperationException unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => client.HeartbeatAsync("missing", 1, ct, "ffa", Version, false));
        Assert.Contains("Unknown server id", unknown.Message);
        // One byte past the TCP directory's 64 KiB line limit.
        Assert.True(await IsDroppedAfterUnendedLine(port, 64 * 1024 + 1));
    }

    [Fact]
    public async Task WebDirectoryListsRefreshesAndDropsServersAndRefusesWrongToken()
    {
        int port = FreePort();
        using MasterServerHost master = new(port, Version, string.Empty, "secret", []);
        master.Start();
        string endpoint = $"http://127.0.0.1:{port}";
        using WebServerDirectoryClient client = new(endpoint, "secret", null);
        using WebServerDirectoryClient lister = new(endpoint + "/api.php");
        CancellationToken ct = CancellationToken.None;

        await client.PingAsync(ct);
        await CheckDirectoryLifecycle(
            (name, gamePort) => client.RegisterServerAsync(name, "127.0.0.1", gamePort, 1, ct, "ranked", Version, false),
            (id, players) => client.HeartbeatAsync(id, players, ct, "ranked", 7001, "Kept", "127.0.0.1", Version, false),
            () => lister.ListServersAsync(ct),
            id => client.UnregisterServerAsync(id, ct));

        using WebServerDirectoryClient intruder = new(endpoint, "YOUR_DIRECTORY_TOKEN", null);
        // A client built with a different token is refused, and the empty listing afterwards shows
        // that nothing was registered.
        InvalidOperationException refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => intruder.RegisterServerAsync("Intruder", "127.0.0.1", 7003, 0, ct, "ffa", Version, false));
        Assert.Contains("unauthorized token", refused.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Empty(await client.ListServersAsync(ct));
    }

    [Fact]
    public async Task DiscoveryFindsDirectoryService()
    {
        // Sets a process-wide environment variable that stays set after the test ends.
        Environment.SetEnvironmentVariable("ABSORB_DISCOVERY_ADDRESS", "127.0.0.1");
        int port = FreePort();
        using ServerDirectoryService service = new(port);
        await service.StartAsync();

        // The service binds its UDP responder in the background, so the first probe may come too early.
        IReadOnlyList<MasterServerEndpoint> found = [];
        // Probes up to five times, passing 400 as the wait argument, and stops at the first probe
        // that finds anything.
        for (int attempt = 0; attempt < 5 && found.Count == 0; attempt++)
        {
            found = await new MasterServerDiscovery().DiscoverAsync(port, 400);
        }

        MasterServerEndpoint master = Assert.Single(found);
        Assert.Equal(("127.0.0.1", port), (master.Host, master.Port));
    }

    [Fact]
    public async Task SessionClientJoinsGetsSnapshotsInOrderAndSendsInput()
    {
        int port = FreePort();
        using P2PSessionServer<PlayerInputPacket, WorldSnapshot> server = new(port, "absorb", "Test Arena", "teams", 20, Version);
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // InputReceived. TrySetResult ignores any later input after the first.
        TaskCompletionSource<(int, PlayerInputPacket)> inputReceived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        server.InputReceived += (id, input) => inputReceived.TrySetResult((id, input));
        await server.StartAsync();

        // Reads the server's advertised name, mode and version without joining.
        ServerDirectoryInfo? info = await new ServerDirectoryProbe().QueryAsync("127.0.0.1", port, "absorb");
        Assert.Equal(("Test Arena", "127.0.0.1", port, "teams", Version), (info!.Name, info.Address, info.Port, info.GameMode, info.ServerVersion));

        using P2PSessionClient<PlayerInputPacket, WorldSnapshot> client = new("absorb", Version);
        await client.ConnectAsync("127.0.0.1", port, "Player");
        Assert.True(client.IsConnected);
        Assert.True(client.PlayerId > 0);

        client.SendInput(new PlayerInputPacket { X = 0.5f, Y = -1f, Split = true, SkinId = "cat" });
        (int playerId, PlayerInputPacket input) = await inputReceived.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((client.PlayerId, 0.5f, -1f, true, "cat"), (playerId, input.X, input.Y, input.Split, input.SkinId));

        // Broadcasts ticks 1 to 5, and WaitUntil waits until all five are queued on the client.
        for (int tick = 1; tick <= 5; tick++)
        {
            await server.BroadcastSnapshotAsync(new WorldSnapshot { Tick = tick });
        }

        await WaitUntil(() => client.PendingSnapshotCount == 5);
        List<int> ticks = [];
        // Dequeues three in arrival order, 1, 2 and 3. TryDequeueLatestSnapshot then returns tick
        // 5 and empties the queue, so tick 4 is discarded.
        for (int i = 0; i < 3 && client.TryDequeueSnapshot(out var snapshot); i++)
        {
            ticks.Add(snapshot.Tick);
        }

        Assert.Equal([1, 2, 3], ticks);
        Assert.True(client.TryDequeueLatestSnapshot(out var latest));
        Assert.Equal(5, latest.Tick);
        Assert.Equal(0, client.PendingSnapshotCount);
        Assert.False(client.TryDequeueSnapshot(out _));
    }

    [Fact]
    public async Task SessionServerRefusesClientBelowMinimumVersion()
    {
        int port = FreePort();
        using P2PSessionServer<PlayerInputPacket, WorldSnapshot> server = new(port, "absorb", "Test Arena", serverVersion: Version);
        await server.StartAsync();
        using P2PSessionClient<PlayerInputPacket, WorldSnapshot> client = new("absorb", "1.2.1.9");

        InvalidOperationException refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync("127.0.0.1", port, "Old"));

        Assert.Contains("Incompatible version (1.2.1.9)", refused.Message);
        Assert.False(client.IsConnected);
        Assert.Equal(0, server.ConnectedClients);
        // One byte past the session server's 256 KiB line limit.
        Assert.True(await IsDroppedAfterUnendedLine(port, 256 * 1024 + 1));
    }

    // Sends a line one char past the limit with no newline: the server must drop the connection without waiting for the end.
    private static async Task<bool> IsDroppedAfterUnendedLine(int port, int length)
    {
        using TcpClient raw = new();
        await raw.ConnectAsync(IPAddress.Loopback, port);
        NetworkStream stream = raw.GetStream();
        // Writes `length` 'x' bytes with no newline.
        await stream.WriteAsync(new byte[length].Select(_ => (byte)'x').ToArray());
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        try
        {
            // A read of 0 bytes means the server closed the stream, and an IOException means it
            // reset the connection; both count as dropped. If the 5 s timeout fires, the server
            // was still waiting for the line end.
            return await stream.ReadAsync(new byte[1], timeout.Token) == 0;
        }
        catch (IOException)
        {
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about 5 s, then asserts once more so that a timeout fails
    /// the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }
}
