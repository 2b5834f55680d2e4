/*
 * Runs the client side of a session that exchanges one JSON object per message. ConnectAsync opens
 * a transport, sends a join and waits up to six seconds for a matching welcome; only then does it
 * mark the session connected and start a background ping loop. Incoming lines arrive through the
 * transport's MessageReceived event and are routed by their "type" field to welcome, snapshot,
 * error and pong handling. Inputs are coalesced so a single pump task sends only the newest
 * pending value, and each snapshot is kept both as the latest value and in a queue. Separate locks
 * guard snapshots, input state, outstanding pings and the round-trip statistics, because the ping
 * loop and input pump run as tasks alongside the caller. Disconnect resets all of this state and
 * runs before every connect and from Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SFML.Game.Framework.Networking
{
    public sealed class P2PSessionClient<TInput, TSnapshot> : IDisposable
    {
        private readonly string gameId;
        private readonly string clientVersion;
        /// <summary>
        /// Delay between pings sent by TelemetryLoopAsync, about four pings per second.
        /// </summary>
        private const int TelemetryPingIntervalMs = 250;

        private PeerClientTransport? transport;
        /// <summary>
        /// ConnectAsync awaits this task. The welcome handler completes it. A version rejection, an
        /// error message before connect, a parse failure or a transport error faults it.
        /// </summary>
        private TaskCompletionSource<bool>? welcomeTcs;
        private readonly JsonSerializerOptions jsonOptions = CreateJsonOptions();

        /// <summary>
        /// Newest snapshot received; TryGetSnapshot reads it without consuming it, while
        /// snapshotQueue holds every non-null snapshot until it is dequeued.
        /// </summary>
        private TSnapshot? latestSnapshot;
        private readonly Queue<TSnapshot> snapshotQueue = new();
        private readonly object snapshotLock = new();

        /// <summary>
        /// Holds only the newest input not yet sent; hasPendingInput is kept separately since a
        /// default TInput could not otherwise be told apart from nothing pending.
        /// </summary>
        private TInput? pendingInput;
        private bool hasPendingInput;
        /// <summary>
        /// Set while a PumpInputAsync task is sending, so SendInput starts a new pump only when
        /// none is marked as running.
        /// </summary>
        private bool inputPumpRunning;
        private readonly object inputLock = new();
        private readonly object statsLock = new();
        private readonly object pingLock = new();
        private readonly Stopwatch telemetryClock = Stopwatch.StartNew();
        /// <summary>
        /// Maps ping id to its send time in telemetryClock milliseconds; HandlePong uses it to
        /// measure round trips, and the ping loop caps it at 64 entries.
        /// </summary>
        private readonly Dictionary<long, double> pendingPings = new();
        private CancellationTokenSource? telemetryCts;
        private Task? telemetryTask;
        private long nextPingId;
        /// <summary>
        /// -1 in smoothedRttMs and previousRttMs means no sample yet, so the first pong seeds the
        /// values instead of blending into them.
        /// </summary>
        private float smoothedRttMs = -1f;
        private float pingMs;
        private float latencyMs;
        private float jitterMs;
        private float previousRttMs = -1f;
        public string LastError { get; private set; } = string.Empty;
        public int PlayerId { get; private set; }

        public bool IsConnected { get; private set; }

        public int PendingSnapshotCount
        {
            get
            {
                lock (snapshotLock)
                    return snapshotQueue.Count;
            }
        }

        public float PingMs
        {
            get
            {
                lock (statsLock)
                    return pingMs;
            }
        }

        public float LatencyMs
        {
            get
            {
                lock (statsLock)
                    return latencyMs;
            }
        }

        public float JitterMs
        {
            get
            {
                lock (statsLock)
                    return jitterMs;
            }
        }

        public P2PSessionClient(string gameId, string? clientVersion = null)
        {
            // Normalized to trimmed lower case, with "game" for blank input, e.g. " Arena "
            // becomes "arena"; incoming messages are compared with it ignoring case.
            this.gameId = string.IsNullOrWhiteSpace(gameId) ? "game" : gameId.Trim().ToLowerInvariant();
            this.clientVersion = string.IsNullOrWhiteSpace(clientVersion) ? string.Empty : clientVersion.Trim();
        }

        public async Task ConnectAsync(string host, int port, string playerName, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("Host is required.", nameof(host));

            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535.");

            // Tears down any earlier session first, so handlers from an old transport are detached
            // and state starts from zero.
            Disconnect();

            try
            {
                transport = new PeerClientTransport();
                transport.MessageReceived += HandleMessage;
                transport.TransportError += HandleTransportError;
                transport.Disconnected += HandleDisconnected;

                // Created before the connection opens so a welcome arriving right after the join
                // has a task to complete; RunContinuationsAsynchronously keeps ConnectAsync's
                // continuation from running inline inside the handler that completes it.
                welcomeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                await transport.ConnectAsync(host, port, cancellationToken);

                JoinMessage join = new()
                {
                    Game = gameId,
                    Name = string.IsNullOrWhiteSpace(playerName) ? "Player" : playerName,
                    ClientVersion = clientVersion
                };

                await SendRawAsync(join, cancellationToken);
                // Throws TimeoutException after six seconds; a rejected or failed handshake
                // surfaces here as the exception set on the task.
                await welcomeTcs.Task.WaitAsync(TimeSpan.FromSeconds(6), cancellationToken);

                // IsConnected becomes true only after the welcome, so SendInput ignores inputs
                // during the handshake.
                IsConnected = true;
                telemetryCts = new CancellationTokenSource();
                // The ping loop runs on the thread pool until Disconnect cancels telemetryCts.
                telemetryTask = Task.Run(() => TelemetryLoopAsync(telemetryCts.Token));
            }
            catch
            {
                // Any failure, including timeout or cancellation, tears the partial session down
                // before rethrowing, so no transport or handlers stay attached.
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Inputs are not queued: calls between sends overwrite the pending value, e.g. three calls
        /// while one send is in flight lead to just one more send, carrying the third input.
        /// </summary>
        public void SendInput(TInput input)
        {
            if (!IsConnected || transport == null)
                return;

            bool startPump = false;

            lock (inputLock)
            {
                pendingInput = input;
                hasPendingInput = true;

                if (!inputPumpRunning)
                {
                    inputPumpRunning = true;
                    startPump = true;
                }
            }

            // The pump is started without awaiting; PumpInputAsync catches its own errors and
            // records them in LastError.
            if (startPump)
                _ = PumpInputAsync();
        }

        /// <summary>
        /// Nothing is removed, so repeated calls return the same snapshot until a newer one
        /// arrives; when the latest snapshot payload was null this returns false.
        /// </summary>
        public bool TryGetSnapshot(out TSnapshot? snapshot)
        {
            lock (snapshotLock)
            {
                if (latestSnapshot == null)
                {
                    snapshot = default;
                    return false;
                }

                snapshot = latestSnapshot;
                return true;
            }
        }

        public bool TryDequeueSnapshot([MaybeNullWhen(false)] out TSnapshot snapshot)
        {
            lock (snapshotLock)
                return snapshotQueue.TryDequeue(out snapshot);
        }

        /// <summary>
        /// Returns only the newest queued snapshot and discards the rest, e.g. a queue of three
        /// returns the third and leaves the queue empty.
        /// </summary>
        public bool TryDequeueLatestSnapshot([MaybeNullWhen(false)] out TSnapshot snapshot)
        {
            lock (snapshotLock)
            {
                if (snapshotQueue.Count == 0)
                {
                    snapshot = default;
                    return false;
                }

                snapshot = snapshotQueue.Last();
                snapshotQueue.Clear();
                return true;
            }
        }

        /// <summary>
        /// Runs before each connect and from Dispose; every step checks for null or simply resets,
        /// so a second call in a row changes nothing further.
        /// </summary>
        public void Disconnect()
        {
            IsConnected = false;

            if (telemetryCts != null)
            {
                telemetryCts.Cancel();
                // Waits at most 120 ms for the ping loop to notice cancellation and ignores how it
                // ended, so Disconnect does not block for long on a send in progress.
                try { telemetryTask?.Wait(TimeSpan.FromMilliseconds(120)); } catch { }
                telemetryCts.Dispose();
                telemetryCts = null;
                telemetryTask = null;
            }

            if (transport != null)
            {
                // Handlers are detached before disposal so events raised during or after teardown
                // no longer reach this instance.
                transport.MessageReceived -= HandleMessage;
                transport.TransportError -= HandleTransportError;
                transport.Disconnected -= HandleDisconnected;
                transport.Dispose();
                transport = null;
            }

            PlayerId = 0;

            lock (snapshotLock)
            {
                latestSnapshot = default;
                snapshotQueue.Clear();
            }

            lock (inputLock)
            {
                pendingInput = default;
                hasPendingInput = false;
                // Clearing the flag lets the first SendInput after a reconnect start a fresh pump.
                inputPumpRunning = false;
            }

            lock (pingLock)
                pendingPings.Clear();

            lock (statsLock)
            {
                pingMs = 0f;
                latencyMs = 0f;
                jitterMs = 0f;
                smoothedRttMs = -1f;
                // Back to -1 so the next session's first pong reseeds the averages.
                previousRttMs = -1f;
            }

            welcomeTcs = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Serializes with camelCase names and leaves out null properties, then hands the text to
        /// the transport; does nothing when no transport exists.
        /// </summary>
        private async Task SendRawAsync(object payload, CancellationToken cancellationToken)
        {
            if (transport == null)
                return;

            string line = JsonSerializer.Serialize(payload, jsonOptions);
            await transport.SendAsync(line, cancellationToken);
        }

        /// <summary>
        /// Lines without a "type" property, or with an unknown type, are ignored; every handled
        /// type except "error" is also dropped when its game field does not match this client's
        /// game id.
        /// </summary>
        private void HandleMessage(string line)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                if (!doc.RootElement.TryGetProperty("type", out JsonElement typeElement))
                    return;

                string? type = typeElement.GetString();

                switch (type)
                {
                    case "welcome":
                    {
                        WelcomeMessage? welcome = JsonSerializer.Deserialize<WelcomeMessage>(line, jsonOptions);
                        if (welcome == null || !MatchesGame(welcome.Game))
                            return;

                        // A welcome from a server below the minimum fails the handshake:
                        // ConnectAsync's wait throws with this message, and the transport is told
                        // to disconnect.
                        if (!NetworkVersionPolicy.IsCompatible(welcome.ServerVersion))
                        {
                            LastError = NetworkVersionPolicy.BuildRejectedVersionMessage(welcome.ServerVersion);
                            welcomeTcs?.TrySetException(new InvalidOperationException(LastError));
                            transport?.Disconnect();
                            return;
                        }

                        // PlayerId is set before the task completes, so it is already valid when
                        // ConnectAsync resumes.
                        PlayerId = welcome.PlayerId;
                        welcomeTcs?.TrySetResult(true);
                        break;
                    }

                    case "snapshot":
                    {
                        SnapshotMessage? snapshot = JsonSerializer.Deserialize<SnapshotMessage>(line, jsonOptions);
                        if (snapshot == null || !MatchesGame(snapshot.Game))
                            return;

                        lock (snapshotLock)
                        {
                            // The latest value and the queue change under one lock, so readers see
                            // both updated together.
                            latestSnapshot = snapshot.Snapshot;
                            if (snapshot.Snapshot != null)
                                snapshotQueue.Enqueue(snapshot.Snapshot);
                        }

                        break;
                    }

                    case "error":
                    {
                        ErrorMessage? err = JsonSerializer.Deserialize<ErrorMessage>(line, jsonOptions);
                        LastError = err?.Message ?? "Unknown network error.";

                        // Before the welcome an error aborts the handshake; once connected it is
                        // only recorded in LastError.
                        if (!IsConnected)
                            welcomeTcs?.TrySetException(new InvalidOperationException(LastError));

                        break;
                    }
                    case "pong":
                    {
                        PongMessage? pong = JsonSerializer.Deserialize<PongMessage>(line, jsonOptions);
                        if (pong == null || !MatchesGame(pong.Game))
                            return;

                        HandlePong(pong.Id);

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON or a failed deserialize is recorded; before the welcome it also
                // fails the handshake, while after it TrySetException on the completed task has no
                // effect.
                LastError = ex.Message;
                welcomeTcs?.TrySetException(ex);
            }
        }

        /// <summary>
        /// Marks the session down and, during a handshake, makes ConnectAsync throw with the
        /// transport's error text.
        /// </summary>
        private void HandleTransportError(string error)
        {
            LastError = error;
            IsConnected = false;
            welcomeTcs?.TrySetException(new InvalidOperationException(error));
        }

        private void HandleDisconnected()
        {
            IsConnected = false;

            // Keeps an earlier, more specific error such as a version rejection instead of
            // overwriting it.
            if (string.IsNullOrWhiteSpace(LastError))
                LastError = "Disconnected from server.";
        }

        private bool MatchesGame(string game)
        {
            return string.Equals(game, gameId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the pending input under the lock, sends it and repeats until nothing is pending;
        /// inputPumpRunning is cleared inside that same lock, so a SendInput racing with the exit
        /// is either picked up by this loop or starts a new pump.
        /// </summary>
        private async Task PumpInputAsync()
        {
            try
            {
                while (true)
                {
                    TInput? toSend;

                    lock (inputLock)
                    {
                        if (!hasPendingInput)
                        {
                            inputPumpRunning = false;
                            return;
                        }

                        toSend = pendingInput;
                        hasPendingInput = false;
                    }

                    // If the connection dropped, the taken input is discarded and the loop checks
                    // again, ending once nothing is pending.
                    if (!IsConnected)
                        continue;

                    if (transport == null)
                        continue;

                    InputMessage msg = new()
                    {
                        Game = gameId,
                        Input = toSend
                    };

                    await SendRawAsync(msg, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // A failed send stops the pump; any input still marked pending waits until the
                // next SendInput starts a new pump.
                LastError = ex.Message;
                lock (inputLock)
                    inputPumpRunning = false;
            }
        }

        /// <summary>
        /// While connected, records a new ping id with its send time every 250 ms and sends it;
        /// HandlePong turns the echo into a round-trip sample.
        /// </summary>
        private async Task TelemetryLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (IsConnected && transport != null)
                    {
                        long id = Interlocked.Increment(ref nextPingId);
                        double now = telemetryClock.Elapsed.TotalMilliseconds;

                        lock (pingLock)
                        {
                            pendingPings[id] = now;
                            // Keeps at most 64 outstanding pings by dropping the smallest id,
                            // which is the oldest since ids only increase; a pong for a dropped id
                            // is later ignored.
                            if (pendingPings.Count > 64)
                            {
                                long oldest = long.MaxValue;
                                foreach (long key in pendingPings.Keys)
                                    oldest = Math.Min(oldest, key);
                                pendingPings.Remove(oldest);
                            }
                        }

                        PingMessage ping = new()
                        {
                            Game = gameId,
                            Id = id
                        };
                        await SendRawAsync(ping, cancellationToken);
                    }

                    // Cancellation during this delay or a send leaves through the catch blocks
                    // below; any other exception also ends the loop without a trace, so pings stop
                    // until the next connect.
                    await Task.Delay(TelemetryPingIntervalMs, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unknown or dropped ids are ignored; otherwise the id is removed so a duplicate pong is
        /// counted once.
        /// </summary>
        private void HandlePong(long pingId)
        {
            double sentAt;
            lock (pingLock)
            {
                if (!pendingPings.TryGetValue(pingId, out sentAt))
                    return;

                pendingPings.Remove(pingId);
            }

            // Elapsed time is clamped to 0–2000 ms so one stalled reply cannot pull the average
            // too far.
            float sampleRtt = (float)Math.Clamp(telemetryClock.Elapsed.TotalMilliseconds - sentAt, 0.0, 2000.0);

            lock (statsLock)
            {
                // Exponential smoothing with factor 0.2, e.g. smoothed 100 ms and sample 150 ms
                // give 100 + 50 × 0.2 = 110 ms.
                if (smoothedRttMs < 0f)
                    smoothedRttMs = sampleRtt;
                else
                    smoothedRttMs += (sampleRtt - smoothedRttMs) * 0.2f;

                pingMs = smoothedRttMs;
                // One-way latency is taken as half the round trip, e.g. 110 ms ping gives 55 ms.
                latencyMs = smoothedRttMs * 0.5f;

                // Jitter is a 0.12-weighted average of how far the smoothed RTT moved between
                // samples, e.g. 100 to 110 is a variation of 10, lifting jitter from 0 to 1.2 ms;
                // the first sample only sets it to 0.
                if (previousRttMs >= 0f)
                {
                    float variation = MathF.Abs(smoothedRttMs - previousRttMs);
                    jitterMs += (variation - jitterMs) * 0.12f;
                }
                else
                {
                    jitterMs = 0f;
                }

                previousRttMs = smoothedRttMs;
            }
        }

        private static JsonSerializerOptions CreateJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
        }

        /// <summary>
        /// Message shapes for the JSON exchange; with the camelCase policy Type is written as
        /// "type", the field HandleMessage switches on.
        /// </summary>
        private sealed class JoinMessage
        {
            public string Type { get; set; } = "join";
            public string Game { get; set; } = string.Empty;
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

        private sealed class SnapshotMessage
        {
            public string Type { get; set; } = "snapshot";
            public string Game { get; set; } = string.Empty;
            public TSnapshot? Snapshot { get; set; }
        }

        private sealed class InputMessage
        {
            public string Type { get; set; } = "input";
            public string Game { get; set; } = string.Empty;
            public TInput? Input { get; set; }
        }

        private sealed class ErrorMessage
        {
            public string Type { get; set; } = "error";
            public string Message { get; set; } = string.Empty;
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
    }
}
