/*
 * Runs a TCP server that accepts peers and swaps newline-ended text messages with them, each peer
 * getting an integer id. StartAsync binds the listener and starts AcceptLoopAsync, which registers
 * each new peer in the shared peers dictionary and starts a PeerReceiveLoopAsync task for it. Each
 * receive loop raises MessageReceived for every non-empty line and, when it ends, removes and
 * disposes its peer and raises PeerDisconnected. Sends go through WritePeerAsync, which serializes
 * writes per peer. All these tasks share one cancellation source, which Stop cancels before it
 * tears everything down.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SFML.Game.Framework.Networking;

// TCP transport that accepts peers and exchanges newline-delimited messages with them.
public sealed class PeerServerTransport : IDisposable
{
    /// <summary>
    /// 256 * 1024 = 262144 chars; a line that reaches 262145 chars counts as oversized and ends
    /// that peer's connection.
    /// </summary>
    private const int MaxInboundMessageChars = 256 * 1024;
    private readonly object peersLock = new();
    /// <summary>
    /// Keyed by peer id and touched only while peersLock is held, because the accept loop, receive
    /// loops, senders and Stop all use it from different threads.
    /// </summary>
    private readonly Dictionary<int, PeerState> peers = [];
    private TcpListener? listener;
    private CancellationTokenSource? serverCts;
    private Task? acceptTask;
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first accepted peer gets id 2, the next
    /// 3, and so on.
    /// </summary>
    private int nextPeerId = 1;
    /// <summary>
    /// Counts peers cut off for oversized lines; it is read and changed only through Interlocked
    /// and is reset to 0 by Stop.
    /// </summary>
    private long oversizedInboundMessages;

    public bool IsRunning { get; private set; }
    public int Port { get; private set; }
    public long OversizedInboundMessages => Interlocked.Read(ref oversizedInboundMessages);
    public int ConnectedPeerCount
    {
        get
        {
            lock (peersLock)
            {
                return peers.Count;
            }
        }
    }

    public event Action<int, EndPoint>? PeerConnected;
    public event Action<int>? PeerDisconnected;
    public event Action<int, string>? MessageReceived;
    public event Action<string>? TransportError;

    /// <summary>
    /// Binds and starts accepting before it returns an already completed task; a call while running
    /// does nothing, even with a different port.
    /// </summary>
    public Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return Task.CompletedTask;
        }

        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
        }

        try
        {
            Port = port;
            IsRunning = true;
            // Linked, so cancelling the caller's token or calling Stop ends the accept loop and
            // every receive loop, which all take this token.
            serverCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            listener = new TcpListener(IPAddress.Any, port);
            // Set before Start, because Start performs the bind that the option affects.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            acceptTask = Task.Run(() => AcceptLoopAsync(serverCts.Token));
        }
        catch
        {
            // Undoes the partly built state so IsRunning is false and a later StartAsync can try
            // again; the original exception is rethrown.
            IsRunning = false;
            listener?.Stop();
            listener = null;
            acceptTask = null;
            serverCts?.Dispose();
            serverCts = null;
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Order matters: cancel and stop the listener so the pending accept ends, wait up to 160 ms
    /// for the accept task, then close every peer.
    /// </summary>
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        IsRunning = false;
        serverCts?.Cancel();
        listener?.Stop();

        try
        {
            acceptTask?.Wait(TimeSpan.FromMilliseconds(160));
        }
        catch
        {
        }

        lock (peersLock)
        {
            // Receive loops still pending on these peers will fail their reads; their finally
            // blocks find the id already gone and still raise PeerDisconnected.
            foreach (PeerState peer in peers.Values)
            {
                try
                {
                    peer.Reader.Dispose();
                    peer.Writer.Dispose();
                    peer.SendLock.Dispose();
                    peer.TcpClient.Close();
                }
                catch
                {
                }
            }

            peers.Clear();
        }

        listener = null;
        acceptTask = null;
        serverCts?.Dispose();
        serverCts = null;
        _ = Interlocked.Exchange(ref oversizedInboundMessages, 0);
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// An id that is unknown or already removed is ignored without error.
    /// </summary>
    public async Task SendToAsync(int peerId, string payload, CancellationToken cancellationToken = default)
    {
        PeerState? peer = GetPeer(peerId);
        if (peer is null)
        {
            return;
        }

        await WritePeerAsync(peer, payload, cancellationToken);
    }

    public async Task BroadcastAsync(string payload, CancellationToken cancellationToken = default)
    {
        List<PeerState> snapshot;
        lock (peersLock)
        {
            // Copied under the lock so the writes run without holding it; a peer that leaves after
            // the copy only makes its own write fail.
            snapshot = [.. peers.Values];
        }

        if (snapshot.Count == 0)
        {
            return;
        }

        List<Task> writes = new(snapshot.Count);
        foreach (PeerState peer in snapshot)
        {
            writes.Add(WritePeerAsync(peer, payload, cancellationToken));
        }

        // WritePeerAsync catches its own exceptions, so one failing peer does not fault the
        // broadcast.
        await Task.WhenAll(writes);
    }

    /// <summary>
    /// Returns true when the id is known; it does not remove the peer or raise PeerDisconnected
    /// itself, because the receive loop's finally does both once its read stops.
    /// </summary>
    public bool DisconnectPeer(int peerId)
    {
        PeerState? peer;
        lock (peersLock)
        {
            peer = peers.TryGetValue(peerId, out PeerState? found) ? found : null;
        }

        if (peer is null)
        {
            return false;
        }

        try
        {
            if (peer.TcpClient.Connected)
            {
                // Shutdown is tried only on a connected socket, and its failure is ignored since
                // the socket may already be closing.
                peer.TcpClient.Client.Shutdown(SocketShutdown.Both);
            }
        }
        catch
        {
        }

        try
        {
            peer.TcpClient.Close();
        }
        catch
        {
        }

        return true;
    }

    /// <summary>
    /// SendLock keeps each line whole when SendToAsync and BroadcastAsync overlap, and AutoFlush
    /// sends it at once. Cancellation by the caller leaves the peer connected; any other failure
    /// disconnects it.
    /// </summary>
    private async Task WritePeerAsync(PeerState peer, string payload, CancellationToken cancellationToken)
    {
        try
        {
            await peer.SendLock.WaitAsync(cancellationToken);
            try
            {
                await peer.Writer.WriteLineAsync(payload.AsMemory(), cancellationToken);
            }
            finally
            {
                peer.SendLock.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
            DisconnectPeer(peer.Id);
        }
    }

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
                // Taken before setup so the catch below can remove exactly this id if setup fails.
                int peerId = Interlocked.Increment(ref nextPeerId);
                try
                {
                    client.NoDelay = true;
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    NetworkStream stream = client.GetStream();

                    PeerState peer = new()
                    {
                        Id = peerId,
                        TcpClient = client,
                        Reader = new StreamReader(stream),
                        Writer = new StreamWriter(stream) { AutoFlush = true }
                    };

                    lock (peersLock)
                    {
                        // Stored before PeerConnected is raised, so a handler can already reach
                        // the new id through SendToAsync.
                        peers[peerId] = peer;
                    }

                    PeerConnected?.Invoke(peerId, client.Client.RemoteEndPoint!);
                    // Receives the server token rather than anything per call, so only Stop or the
                    // StartAsync token ends it early.
                    _ = Task.Run(() => PeerReceiveLoopAsync(peer, cancellationToken));
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // One peer that fails while it is taken in is dropped; the listener keeps accepting.
                    lock (peersLock)
                    {
                        peers.Remove(peerId);
                    }

                    client.Close();
                    TransportError?.Invoke(ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors during shutdown come from stopping the listener and are not reported.
            if (!cancellationToken.IsCancellationRequested && IsRunning)
            {
                TransportError?.Invoke(ex.Message);
            }
        }
    }

    /// <summary>
    /// Ends on end of stream, an oversized line, cancellation or an error; its finally removes,
    /// disposes and reports the peer.
    /// </summary>
    private async Task PeerReceiveLoopAsync(PeerState peer, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                string? line = await ReadLineWithLimitAsync(peer.Reader, MaxInboundMessageChars, cancellationToken);
                if (line is null)
                {
                    break;
                }

                // Length above the limit only happens when ReadLineWithLimitAsync stopped early,
                // leaving the rest of that line unread, so the connection is ended instead of read
                // on.
                if (line.Length > MaxInboundMessageChars)
                {
                    long dropped = Interlocked.Increment(ref oversizedInboundMessages);
                    TransportError?.Invoke(
                        $"Peer {peer.Id} sent oversized message ({line.Length} chars, max {MaxInboundMessageChars}). Dropped={dropped}.");
                    return;
                }

                // Blank lines, including a bare "\r\n", are skipped.
                if (line.Length > 0)
                {
                    MessageReceived?.Invoke(peer.Id, line);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Resets, aborts and closed streams are normal ways for a peer to leave and raise only
            // PeerDisconnected.
            if (!IsExpectedDisconnect(ex))
            {
                TransportError?.Invoke(ex.Message);
            }
        }
        finally
        {
            lock (peersLock)
            {
                peers.Remove(peer.Id);
            }

            try
            {
                peer.Reader.Dispose();
                peer.Writer.Dispose();
                peer.SendLock.Dispose();
                peer.TcpClient.Close();
            }
            catch
            {
            }

            PeerDisconnected?.Invoke(peer.Id);
        }
    }

    // Reads one line, but returns as soon as it grows past maxChars, so a line that never ends cannot fill memory.
    internal static async Task<string?> ReadLineWithLimitAsync(StreamReader reader, int maxChars, CancellationToken cancellationToken)
    {
        StringBuilder builder = new();
        char[] next = new char[1];
        // Reads a single char at a time so it can stop exactly at the limit; '\r' is dropped
        // wherever it appears, not just before '\n'.
        while (await reader.ReadAsync(next.AsMemory(), cancellationToken) > 0)
        {
            if (next[0] == '\n')
            {
                return builder.ToString();
            }

            if (next[0] != '\r')
            {
                builder.Append(next[0]);
            }

            // Returns maxChars + 1 chars, which callers use as the oversize signal: with maxChars
            // 4, "abcdef\n" yields "abcde" and leaves "f\n" unread.
            if (builder.Length > maxChars)
            {
                return builder.ToString();
            }
        }

        // A final line without '\n' is still returned; null only when nothing was read, which
        // callers treat as the connection closing.
        return builder.Length > 0 ? builder.ToString() : null;
    }

    private PeerState? GetPeer(int peerId)
    {
        lock (peersLock)
        {
            return peers.TryGetValue(peerId, out PeerState? peer) ? peer : null;
        }
    }

    private static bool IsExpectedDisconnect(Exception ex)
    {
        if (ex is OperationCanceledException or ObjectDisposedException)
        {
            return true;
        }

        SocketException? socketEx = ex as SocketException;
        // NetworkStream reports socket errors as an IOException wrapping the SocketException, so
        // the inner error code is checked.
        if (ex is IOException ioEx && ioEx.InnerException is SocketException innerSocketEx)
        {
            socketEx = innerSocketEx;
        }

        if (socketEx is null)
        {
            return false;
        }

        return socketEx.SocketErrorCode is
            SocketError.ConnectionReset or
            SocketError.ConnectionAborted or
            SocketError.Shutdown or
            SocketError.Disconnecting or
            SocketError.NotConnected or
            SocketError.TimedOut;
    }

    /// <summary>
    /// Per-connection objects; SendLock has a count of 1, allowing one writer at a time.
    /// </summary>
    private sealed class PeerState
    {
        public int Id;
        public TcpClient TcpClient = null!;
        public StreamReader Reader = null!;
        public StreamWriter Writer = null!;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }
}
