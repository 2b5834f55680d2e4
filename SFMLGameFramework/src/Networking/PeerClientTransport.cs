/*
 * Connects to a host over TCP and exchanges newline-terminated text messages, raising
 * MessageReceived for each non-empty incoming line from a background receive loop. ConnectAsync
 * tears down any earlier connection, opens the socket, and starts ReceiveLoopAsync, which reads
 * characters through a reusable buffer in ReadLineWithLimitAsync so that a line longer than the
 * limit ends the connection instead of growing without bound. SendAsync serializes writes with a
 * semaphore, and Disconnect cancels the loop, waits briefly, then releases the reader, writer and
 * socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SFML.Game.Framework.Networking;

// Small async TCP line transport intended for local LAN peer networking.
public sealed class PeerClientTransport : IDisposable
{
    /// <summary>
    /// 262,144 characters; a line longer than this stops reading and ends the receive loop.
    /// </summary>
    private const int MaxInboundMessageChars = 256 * 1024;
    private readonly SemaphoreSlim sendLock = new(1, 1);
    /// <summary>
    /// Kept in fields across ReadLineWithLimitAsync calls, because one read can return several
    /// lines and the leftover characters must be served on the next call.
    /// </summary>
    private readonly char[] receiveBuffer = new char[4096];
    private int receiveBufferOffset;
    private int receiveBufferCount;
    /// <summary>
    /// Set after a '\r' ends a line so that a following '\n', even one arriving in the next read,
    /// is not taken as an empty line.
    /// </summary>
    private bool skipLineFeed;

    private TcpClient? tcpClient;
    private StreamReader? reader;
    private StreamWriter? writer;
    private CancellationTokenSource? receiveCts;
    private Task? receiveTask;
    private long oversizedInboundMessages;

    public bool IsConnected { get; private set; }
    public long OversizedInboundMessages => Interlocked.Read(ref oversizedInboundMessages);

    public event Action<string>? MessageReceived;
    public event Action<string>? TransportError;
    public event Action? Disconnected;

    public async Task ConnectAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("Host is required.", nameof(host));
        }

        if (port < 1 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");
        }

        // Clears any previous connection and resets the oversized counter before opening a new
        // one.
        Disconnect();

        try
        {
            tcpClient = new TcpClient
            {
                NoDelay = true
            };

            // Keep long-lived connections alive across short quiet periods
            // between gameplay packets.
            tcpClient.Client.SetSocketOption(
                SocketOptionLevel.Socket,
                SocketOptionName.KeepAlive,
                true);
            await tcpClient.ConnectAsync(host, port, cancellationToken);
            NetworkStream stream = tcpClient.GetStream();

            reader = new StreamReader(stream);
            writer = new StreamWriter(stream)
            {
                AutoFlush = true
            };

            receiveCts = new CancellationTokenSource();
            IsConnected = true;
            receiveTask = Task.Run(() => ReceiveLoopAsync(receiveCts.Token));
        }
        catch
        {
            Disconnect();
            throw;
        }
    }

    public async Task SendAsync(string payload, CancellationToken cancellationToken = default)
    {
        if (!IsConnected || writer == null)
        {
            return;
        }

        await sendLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the wait because Disconnect may have run while this call was
            // queued behind another send.
            if (!IsConnected || writer == null)
            {
                return;
            }

            // AutoFlush makes each line go to the network stream as it is written.
            await writer.WriteLineAsync(payload.AsMemory(), cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public void Disconnect()
    {
        // Cleared first so sends arriving during teardown return without writing.
        IsConnected = false;

        if (receiveCts != null)
        {
            receiveCts.Cancel();
            receiveCts.Dispose();
            receiveCts = null;
        }

        try
        {
            // Waits up to 120 ms for the loop to finish; if it ends in time its finally block
            // still sees the same reader and raises Disconnected, otherwise it later finds the
            // reader gone and stays silent.
            receiveTask?.Wait(TimeSpan.FromMilliseconds(120));
        }
        catch
        {
        }

        receiveTask = null;

        reader?.Dispose();
        writer?.Dispose();
        tcpClient?.Close();

        reader = null;
        writer = null;
        tcpClient = null;
        Interlocked.Exchange(ref oversizedInboundMessages, 0);
    }

    public void Dispose()
    {
        Disconnect();
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        StreamReader? source = reader;
        if (source == null)
        {
            return;
        }

        // The shared buffer state is reset at the start of each connection so characters from an
        // earlier connection are not served again.
        receiveBufferOffset = 0;
        receiveBufferCount = 0;
        skipLineFeed = false;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                string? line = await ReadLineWithLimitAsync(source, cancellationToken);
                if (line == null)
                {
                    break;
                }

                // ReadLineWithLimitAsync returns once a line passes the limit, so a length over
                // the limit means the line was truncated; the connection is ended rather than
                // resyncing mid-line.
                if (line.Length > MaxInboundMessageChars)
                {
                    long dropped = Interlocked.Increment(ref oversizedInboundMessages);
                    TransportError?.Invoke($"Incoming message exceeded maximum allowed size ({line.Length} chars, max {MaxInboundMessageChars}). Dropped={dropped}.");
                    break;
                }

                // Empty lines, such as blank lines between messages, are not reported.
                if (line.Length > 0)
                {
                    MessageReceived?.Invoke(line);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!IsExpectedDisconnect(ex))
            {
                TransportError?.Invoke(ex.Message);
            }
        }
        finally
        {
            // A loop that outlived its connection leaves the state alone: a new connection may own it by now.
            if (ReferenceEquals(reader, source))
            {
                IsConnected = false;
                Disconnected?.Invoke();
            }
        }
    }

    private async Task<string?> ReadLineWithLimitAsync(StreamReader source, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        while (true)
        {
            if (receiveBufferOffset >= receiveBufferCount)
            {
                receiveBufferCount = await source.ReadAsync(receiveBuffer.AsMemory(), cancellationToken);
                receiveBufferOffset = 0;
                if (receiveBufferCount == 0)
                {
                    // At end of stream, a final line without a terminator is still returned; null
                    // is returned only when nothing was pending.
                    return builder.Length > 0 ? builder.ToString() : null;
                }
            }

            char c = receiveBuffer[receiveBufferOffset++];
            if (skipLineFeed)
            {
                skipLineFeed = false;
                if (c == '\n')
                {
                    continue;
                }
            }

            if (c == '\n')
            {
                return builder.ToString();
            }

            if (c == '\r')
            {
                skipLineFeed = true;
                return builder.ToString();
            }

            builder.Append(c);
            if (builder.Length > MaxInboundMessageChars)
            {
                // Returns at max plus one characters so the caller can tell an oversized line from
                // one exactly at the limit.
                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Distinguishes ordinary connection loss from real errors so that only the latter raise
    /// TransportError; a SocketException wrapped inside an IOException is unwrapped before its
    /// error code is checked.
    /// </summary>
    private static bool IsExpectedDisconnect(Exception ex)
    {
        if (ex is OperationCanceledException or ObjectDisposedException)
        {
            return true;
        }

        SocketException? socketException = ex as SocketException;
        IOException? ioException = ex as IOException;
        SocketException? innerSocketException = ioException?.InnerException as SocketException;
        if (innerSocketException != null)
        {
            socketException = innerSocketException;
        }

        if (socketException == null)
        {
            return false;
        }

        return socketException.SocketErrorCode is
            SocketError.ConnectionAborted or
            SocketError.ConnectionReset or
            SocketError.NotConnected or
            SocketError.Shutdown or
            SocketError.TimedOut or
            SocketError.Disconnecting;
    }
}
