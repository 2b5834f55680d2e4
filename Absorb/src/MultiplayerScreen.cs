/*
 * Runs one multiplayer session. When hosting, it also runs a fixed-step simulation server in the
 * background and then joins that server as a client; otherwise it joins a remote server.
 * Initialize calls StartConnection, whose background task starts and lists the hosted server,
 * begins directory heartbeats, and then tries join targets in order. Update polls the `connected`
 * flag and the `status` text that the task writes. Each connected frame, Update sends throttled
 * input, drains or skips the snapshot queue, and gap-fills or interpolates into
 * `smoothedSnapshot`; Draw renders only from that copy. Host inputs arrive on server events and
 * are merged under `hostSimulationLock`, which the simulation loop also takes for every step and
 * snapshot. Leaving, losing the connection or unloading tears down the client and calls
 * ShutdownHostedServer for the hosted side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Networking;
using SFML.Window;
using SFML.Game.Framework.Scene.UI;
using SFML.Game.Framework;

namespace Absorb
{
    /// <summary>
    /// Scene that owns the client session and, when `isHost` is true, the server session with its
    /// simulation, directory listing and heartbeat monitor.
    /// </summary>
    internal sealed class MultiplayerScreen : AbsorbScene
    {
        /// <summary>
        /// Seconds of clamped frame time without a consumed snapshot before Update opens a
        /// "Connection Timed Out" popup and leaves the session.
        /// </summary>
        private const float SnapshotTimeoutSeconds = 4.5f;
        /// <summary>
        /// Regular input send interval. A split, an eject or a power submission bypasses it and
        /// sends in the same frame.
        /// </summary>
        private const float ClientInputSendIntervalSeconds = 1f / 60f;
        /// <summary>
        /// Drain limit for the normal path: with a backlog under the hard threshold, up to six
        /// queued snapshots are dequeued in one frame and only the last one is kept as
        /// `latestSnapshot`.
        /// </summary>
        private const int MaxSnapshotsConsumedPerFrame = 6;
        /// <summary>
        /// At 8 or more pending snapshots, Update stops draining one by one and jumps straight to
        /// the newest through TryDequeueLatestSnapshot; each jump counts toward the HC/s figure.
        /// </summary>
        private const int SnapshotBacklogHardCatchupThreshold = 8;
        /// <summary>
        /// The interpolator advances in fixed 1/120 s steps whatever the frame rate, so at 60 fps
        /// each frame normally runs two steps.
        /// </summary>
        private const float InterpolationStepSeconds = 1f / 120f;
        /// <summary>
        /// Step cap per frame. The accumulator is clamped to 8 * 1/120 = 1/15 s, so after a 100 ms
        /// hitch only about 66.7 ms is replayed and the rest is dropped.
        /// </summary>
        private const int MaxInterpolationStepsPerFrame = 8;
        /// <summary>
        /// Cap on gap-fill extrapolation. When no snapshot arrives, even a 50 ms frame moves cells
        /// and viruses by only 1/60 s of their velocity.
        /// </summary>
        private const float SnapshotGapFillMaxStepSeconds = 1f / 60f;
        /// <summary>
        /// Frames whose clamped dt is 22 ms or more are counted as spikes for the Spike/s readout.
        /// </summary>
        private const float HitchSpikeThresholdMs = 22f;

        /// <summary>
        /// Decides whether StartConnection starts a local server before joining, and whether
        /// connection-loss popups also shut down that server.
        /// </summary>
        private readonly bool isHost;
        private readonly string host;
        private readonly int port;
        private readonly string lobbyName;
        private readonly string directoryHost;
        private readonly int directoryPort;
        private readonly string advertiseAddress;
        private readonly string gameMode;
        private readonly HostServerSettings hostSettings;
        private readonly CancellationTokenSource connectCts = new();

        /// <summary>
        /// Exists only while hosting. It is replaced in StartHostServerAsync and set to null by
        /// ShutdownHostedServer.
        /// </summary>
        private P2PSessionServer<PlayerInputPacket, WorldSnapshot>? server;
        /// <summary>
        /// Recreated for each join target in StartConnection and set to null when a popup or a
        /// leave request ends the session.
        /// </summary>
        private P2PSessionClient<PlayerInputPacket, WorldSnapshot>? client;
        private AbsorbSimulation? hostSimulation;
        /// <summary>
        /// Guards `hostSimulation`, `hostPendingInputs` and `hostPendingPowerSelections`, which the
        /// server event handlers and the simulation loop task touch from different threads.
        /// </summary>
        private readonly object hostSimulationLock = new();
        /// <summary>
        /// Latest merged input per player id. Split and eject stay latched until one simulation
        /// step has consumed them.
        /// </summary>
        private readonly Dictionary<int, PlayerInput> hostPendingInputs = new();
        /// <summary>
        /// Power picks submitted by clients. The loop applies them before the next step and then
        /// clears them, so a later pick from the same player overwrites an earlier unapplied one.
        /// </summary>
        private readonly Dictionary<int, AbsorbSimulation.TeamPowerKind> hostPendingPowerSelections = new();
        /// <summary>
        /// Background fixed-step loop started by StartHostServerAsync. StopHostSimulation cancels
        /// it and waits briefly for it to finish.
        /// </summary>
        private Task? hostSimulationTask;
        private CancellationTokenSource? hostSimulationCts;
        private Task? connectTask;
        private Task? masterMonitorTask;
        private CancellationTokenSource? masterMonitorCts;
        private string? registeredServerId;
        private string? resolvedMasterHost;
        /// <summary>
        /// Snapshot interpolator fed from `latestSnapshot` or from the gap-filled
        /// `smoothedSnapshot`. It is reset whenever a new connection starts.
        /// </summary>
        private readonly WorldSnapshotInterpolator interpolator = new();
        /// <summary>
        /// Newest snapshot taken off the client queue. Ranked outcome checks prefer it over the
        /// smoothed copy.
        /// </summary>
        private WorldSnapshot? latestSnapshot;
        /// <summary>
        /// Snapshot that is drawn and extrapolated in place. A null value means nothing has arrived
        /// yet, so Draw shows the connecting overlay.
        /// </summary>
        private WorldSnapshot? smoothedSnapshot;
        private string status = "Starting...";
        /// <summary>
        /// Seconds since the last input packet was sent. It is reset to the full interval so the
        /// first connected frame sends input at once.
        /// </summary>
        private float clientInputSendAccumulator;
        /// <summary>
        /// Leftover time, in seconds, not yet spent on fixed interpolation steps.
        /// </summary>
        private float interpolationAccumulator;
        /// <summary>
        /// Queue, consume and interpolation counters shown in the network overlay. They describe
        /// only the most recent frame.
        /// </summary>
        private int debugPendingSnapshots;
        private int debugConsumedSnapshots;
        private int debugInterpolationSteps;
        private float debugFrameDtMs;
        private float debugMaxFrameDtMs;
        /// <summary>
        /// Counters for the current one-second window. They are copied into the PerSecond fields
        /// and zeroed when the window rolls over.
        /// </summary>
        private int debugHardCatchupCountWindow;
        private int debugSpikeFrameCountWindow;
        private int debugNoSnapshotCountWindow;
        private float debugWindowSeconds;
        /// <summary>
        /// Values from the last completed one-second window, shown as HC/s, Spike/s and NoSnap/s.
        /// </summary>
        private int debugHardCatchupPerSecond;
        private int debugSpikeFramesPerSecond;
        private int debugNoSnapshotPerSecond;
        /// <summary>
        /// Volatile because the connect task writes it while Update and Draw read it on the scene
        /// thread.
        /// </summary>
        private volatile bool connected;
        /// <summary>
        /// Set by the heartbeat monitor after three failed directory calls in a row. Update turns
        /// it into a popup and a host shutdown.
        /// </summary>
        private volatile bool masterConnectionLost;
        /// <summary>
        /// Text the monitor picks, web or TCP directory wording, before it raises
        /// `masterConnectionLost`.
        /// </summary>
        private string masterConnectionMessage = "Master server disconnected.";
        private float backgroundTime;
        /// <summary>
        /// Seconds the local player has spent without any cell. It is reset to zero as soon as a
        /// cell appears again.
        /// </summary>
        private float noCellSeconds;
        /// <summary>
        /// False until UpdateJoinNotifications has seeded the known owner maps from a first
        /// snapshot, so players already present are not announced as joining.
        /// </summary>
        private bool ownersInitialized;
        private readonly List<JoinNotification> joinNotifications = new();
        private readonly Dictionary<int, string> knownOwners = new();
        private readonly Dictionary<int, string> knownBotOwners = new();
        /// <summary>
        /// Highest kill event id already turned into a notification. Snapshots repeat recent
        /// events, and this keeps each one from showing twice.
        /// </summary>
        private int lastProcessedKillEventId;
        /// <summary>
        /// Lifetime of the top banner, in seconds. In teams spectate mode it is refreshed to 0.25
        /// every frame, so the banner fades a quarter second after spectating ends.
        /// </summary>
        private float respawnInfoSeconds;
        private string respawnInfoText = string.Empty;
        private bool respawnShowSpectateControls;
        /// <summary>
        /// Reset whenever a snapshot is consumed and compared against SnapshotTimeoutSeconds.
        /// </summary>
        private float secondsSinceLastSnapshot;
        /// <summary>
        /// Blocks repeated popups and scene changes once a connection popup has been requested. The
        /// popup's close callback clears it.
        /// </summary>
        private bool connectionPopupOpen;
        private bool leaveConfirmPopupOpen;
        /// <summary>
        /// Makes sure a failed connection attempt opens its error popup only once. StartConnection
        /// clears it for the next attempt.
        /// </summary>
        private bool connectFailurePopupShown;
        /// <summary>
        /// Host currently being tried. BuildConnectionError and the success status message use it.
        /// </summary>
        private string currentConnectTarget = string.Empty;
        private bool teamScoreboardVisible;
        /// <summary>
        /// Owner id being spectated in teams mode. Zero means none is chosen.
        /// </summary>
        private int spectateOwnerId;
        /// <summary>
        /// Highlighted row in the team power popup. It is clamped against the option count both
        /// when handling input and when drawing.
        /// </summary>
        private int teamPowerSelectedIndex;
        /// <summary>
        /// Previous stick and POV values, passed by ref so GetUiVerticalNavigationStep can move one
        /// row per push instead of every frame.
        /// </summary>
        private float teamPowerPrevNavStickY;
        private float teamPowerPrevNavPovY;
        private string teamPowerStatusText = string.Empty;
        private float teamPowerStatusSeconds;
        /// <summary>
        /// Power choice queued for the next input packet. It returns to None once sent.
        /// </summary>
        private AbsorbSimulation.TeamPowerKind pendingPowerSelectionToSend = AbsorbSimulation.TeamPowerKind.None;
        /// <summary>
        /// Forces an immediate input send carrying the power choice and marks the packet as a
        /// submission.
        /// </summary>
        private bool pendingPowerSelectionSubmit;
        /// <summary>
        /// Reused lists so spectate candidates can be rebuilt every frame without allocating.
        /// </summary>
        private readonly List<int> spectateCandidatesScratch = new(16);
        private readonly HashSet<int> spectateCandidateIdsScratch = new();
        /// <summary>
        /// Rolling series for the network graph. Each holds up to 70 samples taken every 0.12 s,
        /// about 8.4 s of history.
        /// </summary>
        private readonly List<float> pingHistory = new();
        private readonly List<float> latencyHistory = new();
        private readonly List<float> jitterHistory = new();
        /// <summary>
        /// Time gathered toward the next graph sample.
        /// </summary>
        private float networkGraphSampleAccumulator;
        /// <summary>
        /// Once a series exceeds this count, its oldest sample is dropped.
        /// </summary>
        private const int NetworkGraphMaxSamples = 70;
        private const float NetworkGraphSampleInterval = 0.12f;
        /// <summary>
        /// Mode string reported to the directory. It is refreshed from each snapshot mode and read
        /// by the heartbeat task, hence volatile.
        /// </summary>
        private volatile string directoryAdvertisedMode = "ffa";
        /// <summary>
        /// Round number whose ranked result is being tracked. -1 means no round has been seen since
        /// Initialize.
        /// </summary>
        private int lastRankedRoundNumber = -1;
        /// <summary>
        /// True once the current round's ranked reward has been applied, so it is granted only once
        /// per round.
        /// </summary>
        private bool lastRankedRoundProcessed;

        /// <summary>
        /// Asks for a blurred backdrop while connecting or while either popup is open.
        /// </summary>
        public override bool NeedsBlurBackdrop => !connected || connectionPopupOpen || leaveConfirmPopupOpen;

        /// <summary>
        /// Builds the scene's host settings and normalizes the mode. No network work happens until
        /// Initialize.
        /// </summary>
        public MultiplayerScreen(AbsorbGame game, bool isHost, string host, int port, string lobbyName, string directoryHost, int directoryPort, string advertiseAddress, string gameMode = "ffa", HostServerSettings? hostSettings = null)
            : base(game, "Multiplayer")
        {
            this.isHost = isHost;
            this.host = host;
            this.port = port;
            this.lobbyName = lobbyName;
            this.directoryHost = directoryHost;
            this.directoryPort = directoryPort;
            this.advertiseAddress = advertiseAddress;
            // Uses a clone of the given settings, or the game's current host settings when none
            // are passed. All clamping and defaulting below is applied to that instance.
            this.hostSettings = hostSettings?.Clone() ?? game.GetHostServerSettings();
            // Keeps the game port in 1..65535, so 0 becomes 1 and 70000 becomes 65535.
            this.hostSettings.GamePort = Math.Clamp(this.hostSettings.GamePort, 1, 65535);
            // Blank server name, address and directory fields fall back to the constructor
            // arguments, and then to fixed defaults.
            if (string.IsNullOrWhiteSpace(this.hostSettings.ServerName))
            {
                this.hostSettings.ServerName = string.IsNullOrWhiteSpace(lobbyName) ? "Absorb Hosted" : lobbyName;
            }
            if (string.IsNullOrWhiteSpace(this.hostSettings.AdvertiseAddress))
            {
                this.hostSettings.AdvertiseAddress = string.IsNullOrWhiteSpace(advertiseAddress) ? "127.0.0.1" : advertiseAddress;
            }
            if (string.IsNullOrWhiteSpace(this.hostSettings.DirectoryHost))
            {
                this.hostSettings.DirectoryHost = string.IsNullOrWhiteSpace(directoryHost) ? MasterServerDefaults.GetDirectoryEndpoint() : directoryHost;
            }
            // Same 1..65535 clamp for the directory port.
            this.hostSettings.DirectoryPort = Math.Clamp(this.hostSettings.DirectoryPort, 1, 65535);
            // Settings mode is normalized first, so a settings value like " Team " is stored as
            // "teams".
            this.hostSettings.GameMode = NormalizeAdvertisedGameMode(this.hostSettings.GameMode);
            // Hosts take their mode from the settings and joiners from the argument. Either way it
            // is normalized, so "Free-For-All" becomes "ffa".
            this.gameMode = NormalizeAdvertisedGameMode(isHost ? this.hostSettings.GameMode : gameMode);
            // Seeds the advertised mode before any snapshot arrives. Registration may happen
            // before the simulation has produced one.
            directoryAdvertisedMode = this.gameMode;
        }

        /// <summary>
        /// Resets all per-session state and then starts connecting. StartConnection resets the
        /// snapshot and debug fields again, because Retry calls it on its own.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // Clears camera smoothing so the first drawn frame does not glide from a previous
            // session's camera position.
            GameApp.ResetWorldCameraSmoothing();
            interpolator.Reset();
            // Starting at the full interval makes the first connected frame send input right away.
            clientInputSendAccumulator = ClientInputSendIntervalSeconds;
            interpolationAccumulator = 0f;
            debugPendingSnapshots = 0;
            debugConsumedSnapshots = 0;
            debugInterpolationSteps = 0;
            debugFrameDtMs = 0f;
            debugMaxFrameDtMs = 0f;
            debugHardCatchupCountWindow = 0;
            debugSpikeFrameCountWindow = 0;
            debugNoSnapshotCountWindow = 0;
            debugWindowSeconds = 0f;
            debugHardCatchupPerSecond = 0;
            debugSpikeFramesPerSecond = 0;
            debugNoSnapshotPerSecond = 0;
            noCellSeconds = 0f;
            respawnInfoSeconds = 0f;
            respawnInfoText = string.Empty;
            respawnShowSpectateControls = false;
            secondsSinceLastSnapshot = 0f;
            connectionPopupOpen = false;
            leaveConfirmPopupOpen = false;
            connectFailurePopupShown = false;
            lastProcessedKillEventId = 0;
            spectateOwnerId = 0;
            pingHistory.Clear();
            latencyHistory.Clear();
            jitterHistory.Clear();
            networkGraphSampleAccumulator = 0f;
            joinNotifications.Clear();
            knownOwners.Clear();
            knownBotOwners.Clear();
            ownersInitialized = false;
            teamPowerSelectedIndex = 0;
            teamPowerPrevNavStickY = 0f;
            teamPowerPrevNavPovY = 0f;
            teamPowerStatusText = string.Empty;
            teamPowerStatusSeconds = 0f;
            pendingPowerSelectionToSend = AbsorbSimulation.TeamPowerKind.None;
            pendingPowerSelectionSubmit = false;
            hostPendingPowerSelections.Clear();
            // Account stats and ranked tracking start fresh each session. Otherwise the previous
            // round number could suppress or repeat a reward.
            GameApp.ResetAccountSessionStats();
            lastRankedRoundNumber = -1;
            lastRankedRoundProcessed = false;
            // Returns right away; the connection runs on a background task that Update polls
            // through `connected`, `connectTask` and `status`.
            StartConnection();
        }

        /// <summary>
        /// Runs one frame. It handles leave and master-loss checks, failure detection while
        /// connecting, and, once connected, input sending, snapshot intake, smoothing and HUD
        /// state. The early returns here matter: each popup path replaces the scene, so nothing
        /// after it should run.
        /// </summary>
        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Skips all processing while another screen has focus. The connect task, host loop and
            // heartbeat keep running in the background.
            if (otherScreenHasFocus)
            {
                return;
            }

            // Advances before any early return, so background time keeps moving during the
            // connecting phase too.
            backgroundTime += ClampDt(frameTime);
            // While the power popup is open, Back means "No Power" rather than "leave", so leave
            // confirmation is suppressed then.
            var hasPowerPopupOpen =
                client != null &&
                smoothedSnapshot != null &&
                RequiresTeamPowerSelection(smoothedSnapshot, client.PlayerId);
            var backPressed = GameApp.UiBackPressed();

            // Back outside the power popup only opens the leave confirmation. Nothing is torn down
            // until the player confirms.
            if (backPressed && !hasPowerPopupOpen)
            {
                RequestLeaveServerConfirmation();
                return;
            }

            // The monitor task only sets a flag. The popup, host shutdown and scene change happen
            // here on the scene thread.
            if (masterConnectionLost)
            {
                status = masterConnectionMessage;
                OpenConnectionPopup("Connection Lost", masterConnectionMessage, shutdownHost: true);
                return;
            }

            // Uses the same clamped dt as backgroundTime, so a debugger stall does not jump every
            // timer at once.
            var dt = ClampDt(frameTime);
            debugFrameDtMs = dt * 1000f;
            // Peak frame time decays 4% per frame. After a 40 ms spike followed by 16 ms frames,
            // the shown max goes 40, 38.4, 36.9 and so on, until a new spike replaces it.
            debugMaxFrameDtMs = Math.Max(debugMaxFrameDtMs * 0.96f, debugFrameDtMs);
            // Frames of 22 ms or more count as spikes. At 60 fps (16.7 ms) they do not count; a
            // frame that drops to 30 fps does.
            if (debugFrameDtMs >= HitchSpikeThresholdMs)
            {
                debugSpikeFrameCountWindow += 1;
            }
            debugWindowSeconds += dt;
            // Once a second, the window counters are published. Subtracting 1 instead of zeroing
            // keeps the remainder, e.g. 1.03 s becomes 0.03 s.
            if (debugWindowSeconds >= 1f)
            {
                debugHardCatchupPerSecond = debugHardCatchupCountWindow;
                debugSpikeFramesPerSecond = debugSpikeFrameCountWindow;
                debugNoSnapshotPerSecond = debugNoSnapshotCountWindow;
                debugHardCatchupCountWindow = 0;
                debugSpikeFrameCountWindow = 0;
                debugNoSnapshotCountWindow = 0;
                // Ends the one-second window while keeping the overshoot.
                debugWindowSeconds -= 1f;
            }
            // Cleared every frame and set again below only while the scoreboard control is held in
            // teams mode.
            teamScoreboardVisible = false;

            // Before the connection completes, only failure detection and retry are handled.
            if (!connected)
            {
                // The connect task reports failures only through the `status` string. Once the
                // task has finished, the text is searched for error wording, and the popup opens
                // once per attempt.
                if (connectTask != null && connectTask.IsCompleted && !connectFailurePopupShown)
                {
                    // Matching is lowercase and broad: any status with "failed", "error" or "port
                    // " counts as a failure, including the host's "Server online but not listed"
                    // style messages if the join then fails.
                    var statusText = (status ?? string.Empty).ToLowerInvariant();
                    if (statusText.Contains("connection failed")
                        || statusText.Contains("connection refused")
                        || statusText.Contains("timed out")
                        || statusText.Contains("unable to connect")
                        || statusText.Contains("lost connection")
                        || statusText.Contains("server is full")
                        || statusText.Contains("round is restarting")
                        || statusText.Contains("unauthorized")
                        || statusText.Contains("address already in use")
                        || statusText.Contains("port ")
                        || statusText.Contains("failed")
                        || statusText.Contains("error"))
                    {
                        // Set before opening the popup so the next frames do not open it again
                        // while the scene change takes effect.
                        connectFailurePopupShown = true;
                        // A failed host attempt also passes shutdownHost, so a half-started server
                        // and its directory listing are torn down.
                        OpenConnectionPopup(isHost ? "Unable to Host" : "Unable to Join", status ?? "Connection failed.", isHost);
                        return;
                    }
                }

                // Confirm retries only when no attempt is in progress. Pressing it while
                // connecting does nothing.
                if (GameApp.UiConfirmPressed())
                {
                    // A null task is possible only before the first StartConnection, because
                    // StartConnection assigns connectTask before returning.
                    if (connectTask == null || connectTask.IsCompleted)
                    {
                        StartConnection();
                    }
                }

                return;
            }

            if (client != null)
            {
                // Before the first snapshot the local player is assumed to have a cell, so normal
                // input is built.
                var ownerHasCell = true;
                if (smoothedSnapshot != null)
                {
                    // Only checks whether any cell has the local owner id.
                    // GameApp.BuildPlayerInput uses this to decide how to treat input.
                    ownerHasCell = smoothedSnapshot.Cells.Any(c => c.OwnerId == client.PlayerId);
                }

                // True only in teams mode during selection, when the local human is on the
                // selecting team and has not chosen yet.
                var waitingForTeamPowerSelection = smoothedSnapshot != null &&
                                                   RequiresTeamPowerSelection(smoothedSnapshot, client.PlayerId);
                if (waitingForTeamPowerSelection)
                {
                    // Back during selection submits None. The popup closes once the server stops
                    // reporting that a selection is needed.
                    if (backPressed)
                    {
                        pendingPowerSelectionToSend = AbsorbSimulation.TeamPowerKind.None;
                        pendingPowerSelectionSubmit = true;
                        teamPowerStatusText = "No power selected.";
                        teamPowerStatusSeconds = 1.5f;
                    }
                    else
                    {
                        // May set pendingPowerSelectionSubmit, which the send check below picks up
                        // in this same frame.
                        HandleTeamPowerSelectionInput(smoothedSnapshot!, client.PlayerId);
                    }
                }
                else
                {
                    // Resets the highlight so the next selection popup opens on the first option.
                    teamPowerSelectedIndex = 0;
                }

                // Counts down the status line shown inside the power popup.
                if (teamPowerStatusSeconds > 0f)
                {
                    teamPowerStatusSeconds = Math.Max(0f, teamPowerStatusSeconds - dt);
                }

                // While choosing a power, zero input is sent so the player's cells do not keep
                // moving from held keys.
                var input = waitingForTeamPowerSelection ? new PlayerInput(0f, 0f, false, false, false) : GameApp.BuildPlayerInput(ownerHasCell);
                var speedBoostSeconds = GameApp.GetPowerUpRemainingSeconds(AbsorbGame.PowerUpKind.SpeedBoost);
                var startMassBoostSeconds = GameApp.GetPowerUpRemainingSeconds(AbsorbGame.PowerUpKind.StartMassBoost);
                var skinId = GameApp.GetEquippedSkinId();
                // Elapsed time since the last send. Reset only when a packet actually goes out.
                clientInputSendAccumulator += dt;
                // Input goes out every 1/60 s, or at once for split, eject or a power submission,
                // so one-shot actions are not delayed by throttling.
                if (pendingPowerSelectionSubmit || input.Split || input.Eject || clientInputSendAccumulator >= ClientInputSendIntervalSeconds)
                {
                    client.SendInput(PlayerInputPacket.From(
                        input,
                        pendingPowerSelectionToSend,
                        pendingPowerSelectionSubmit,
                        speedBoostSeconds,
                        startMassBoostSeconds,
                        skinId));
                    // Power fields are one-shot. Clearing them after the send keeps later packets
                    // from resubmitting the same choice.
                    clientInputSendAccumulator = 0f;
                    pendingPowerSelectionToSend = AbsorbSimulation.TeamPowerKind.None;
                    pendingPowerSelectionSubmit = false;
                }

                var receivedSnapshot = false;
                // Sampled before dequeuing, so the overlay shows the backlog this frame started
                // with.
                debugPendingSnapshots = client.PendingSnapshotCount;
                debugConsumedSnapshots = 0;
                var appliedHardCatchup = false;
                // Large backlog: jump to the newest snapshot and drop the rest instead of
                // replaying stale states.
                if (debugPendingSnapshots >= SnapshotBacklogHardCatchupThreshold)
                {
                    // If the queue emptied between the count and this call, nothing is consumed.
                    // The frame then falls through to gap fill.
                    if (client.TryDequeueLatestSnapshot(out var catchupSnapshot))
                    {
                        latestSnapshot = catchupSnapshot;
                        // The advertised mode follows what the server is running, so a rotation
                        // lobby reports its current sub-mode.
                        directoryAdvertisedMode = BuildDirectoryAdvertisedMode(catchupSnapshot.GameMode);
                        receivedSnapshot = true;
                        debugConsumedSnapshots = 1;
                        appliedHardCatchup = true;
                    }
                }
                else
                {
                    var consumedThisFrame = 0;
                    // Each dequeued snapshot overwrites the previous one. Only the last of up to
                    // six reaches the interpolator this frame.
                    while (consumedThisFrame < MaxSnapshotsConsumedPerFrame && client.TryDequeueSnapshot(out var queuedSnapshot))
                    {
                        latestSnapshot = queuedSnapshot;
                        directoryAdvertisedMode = BuildDirectoryAdvertisedMode(queuedSnapshot.GameMode);
                        receivedSnapshot = true;
                        consumedThisFrame += 1;
                    }
                    // Zero when the queue was empty. Gap fill below may raise the shown value to
                    // 1.
                    debugConsumedSnapshots = consumedThisFrame;
                }

                if (appliedHardCatchup)
                {
                    debugHardCatchupCountWindow += 1;
                }

                // The timeout clock runs only on frames with no consumed snapshot. One snapshot
                // every few seconds is enough to keep it from firing.
                if (receivedSnapshot)
                {
                    secondsSinceLastSnapshot = 0f;
                }
                else
                {
                    secondsSinceLastSnapshot += dt;
                    debugNoSnapshotCountWindow += 1;
                }

                // Tells the interpolation step below to read from the extrapolated smoothed copy
                // instead of the last received snapshot.
                var appliedGapFillStep = false;
                // With no new data, the drawn snapshot is moved forward in place using each cell's
                // and virus's velocity, so motion continues between late packets.
                if (!receivedSnapshot && smoothedSnapshot != null)
                {
                    // Extrapolation is clamped to 1/60 s per frame and to world bounds, so a long
                    // stall cannot push cells far off their server positions.
                    ApplySnapshotGapFill(smoothedSnapshot, dt);
                    appliedGapFillStep = true;
                    // Shows 1 in the Consume readout so gap-fill frames are distinguishable from
                    // frames that did nothing.
                    if (debugConsumedSnapshots == 0)
                    {
                        debugConsumedSnapshots = 1;
                    }
                }

                // Checked after draining, so snapshots that arrived before the drop are still
                // consumed this frame. The popup replaces the scene, and the host server goes down
                // with it.
                if (!client.IsConnected)
                {
                    var reason = string.IsNullOrWhiteSpace(client.LastError)
                        ? "Lost connection to the server."
                        : client.LastError!;
                    OpenConnectionPopup("Connection Lost", reason, shutdownHost: isHost);
                    return;
                }

                // Timeout check: for example, 4.5 s of frames with empty queues while the socket
                // still reports connected.
                if (secondsSinceLastSnapshot >= SnapshotTimeoutSeconds)
                {
                    OpenConnectionPopup("Connection Timed Out", "No world updates were received from the server.", shutdownHost: isHost);
                    return;
                }

                // Picks the newest real snapshot when one arrived, otherwise the gap-filled
                // smoothed copy, so the interpolator keeps moving toward extrapolated positions.
                var interpolationSource = (appliedGapFillStep && smoothedSnapshot != null)
                    ? smoothedSnapshot
                    : latestSnapshot;
                debugInterpolationSteps = 0;
                if (interpolationSource != null)
                {
                    if (receivedSnapshot || appliedGapFillStep || smoothedSnapshot == null)
                    {
                        // Adds this frame's dt and caps the total at 8 steps. At 144 fps (dt ≈ 6.9
                        // ms), one step runs about every other frame; at 30 fps, four steps run
                        // per frame.
                        interpolationAccumulator = Math.Clamp(
                            interpolationAccumulator + dt,
                            0f,
                            InterpolationStepSeconds * MaxInterpolationStepsPerFrame);
                        // Counted for the Interp readout and to detect frames where no step ran.
                        var steps = 0;
                        // Each Advance call returns a new smoothed snapshot, which later gap fill
                        // and Draw use.
                        while (interpolationAccumulator >= InterpolationStepSeconds && steps < MaxInterpolationStepsPerFrame)
                        {
                            smoothedSnapshot = interpolator.Advance(interpolationSource, InterpolationStepSeconds);
                            interpolationAccumulator -= InterpolationStepSeconds;
                            steps += 1;
                        }
                        debugInterpolationSteps = steps;
                        // On the very first snapshot, a frame shorter than one step would leave
                        // nothing to draw. One partial advance guarantees a first image.
                        if (steps == 0 && smoothedSnapshot == null)
                        {
                            smoothedSnapshot = interpolator.Advance(interpolationSource, Math.Min(dt, InterpolationStepSeconds));
                        }
                    }
                    else
                    {
                        interpolationAccumulator = 0f;
                    }
                }
                // Samples ping, latency and jitter at fixed intervals, whatever the frame rate.
                UpdateNetworkGraphHistory(dt);

                // Still waiting for the first snapshot. HUD logic below needs world data.
                if (smoothedSnapshot == null)
                {
                    return;
                }

                // Account stat tracking runs on the smoothed view every frame the player is
                // connected.
                GameApp.TrackAndSubmitAccountStats(smoothedSnapshot, client.PlayerId, dt);
                // Uses the last received snapshot when there is one, so ranked results come from
                // server data rather than extrapolated positions.
                HandleRankedRoundOutcome(latestSnapshot ?? smoothedSnapshot, client.PlayerId);
                var scoreboardHeld = GameApp.IsControlHeld(AbsorbGame.ControlAction.Scoreboard, allowController: true);
                // The scoreboard shows only when the snapshot mode is exactly "teams" and the
                // control is held. Rotation and ranked strings such as "rotation:teams" do not
                // match.
                teamScoreboardVisible = string.Equals(smoothedSnapshot.GameMode, "teams", StringComparison.OrdinalIgnoreCase) && scoreboardHeld;
                // Compares player lists against the previous frame to produce join, leave and
                // rename notices.
                UpdateJoinNotifications(smoothedSnapshot, client.PlayerId, dt);
                // Adds kill notices and, when the local player is the victim, the respawn banner.
                UpdateKillFeedFromSnapshot(smoothedSnapshot, client.PlayerId);

                // Having any cell resets the no-cell timer and ends spectating immediately.
                var hasOwnerCell = HasOwnerCell(smoothedSnapshot, client.PlayerId);
                if (hasOwnerCell)
                {
                    noCellSeconds = 0f;
                    spectateOwnerId = 0;
                    respawnShowSpectateControls = false;
                }
                else
                {
                    noCellSeconds += dt;
                }

                // In teams mode, humans do not respawn (see StartHostServerAsync), so a player
                // without cells spectates living teammates until the round ends.
                if (string.Equals(smoothedSnapshot.GameMode, "teams", StringComparison.OrdinalIgnoreCase) &&
                    !hasOwnerCell &&
                    !smoothedSnapshot.RoundEnded)
                {
                    var localTeam = GetTeamIndex(smoothedSnapshot, client.PlayerId);
                    // Candidates are alive teammates other than the local player, in server status
                    // order.
                    BuildSpectateCandidates(smoothedSnapshot, client.PlayerId, localTeam, spectateCandidatesScratch, spectateCandidateIdsScratch);
                    if (spectateCandidatesScratch.Count > 0)
                    {
                        // Keeps the current target while it stays a candidate. Otherwise the view
                        // jumps to the first candidate.
                        if (!spectateCandidatesScratch.Contains(spectateOwnerId))
                        {
                            spectateOwnerId = spectateCandidatesScratch[0];
                        }

                        // -1 for previous, +1 for next, 0 when neither control was pressed this
                        // frame.
                        var step = GetSpectateStep();
                        if (step != 0)
                        {
                            // A missing index is treated as 0, so stepping still moves to a valid
                            // neighbor.
                            var currentIndex = spectateCandidatesScratch.IndexOf(spectateOwnerId);
                            if (currentIndex < 0)
                            {
                                currentIndex = 0;
                            }
                            // Wraps in both directions. With 3 candidates at index 0, stepping -1
                            // gives (0 - 1 + 3) % 3 = 2, the last teammate.
                            currentIndex = (currentIndex + step + spectateCandidatesScratch.Count) % spectateCandidatesScratch.Count;
                            spectateOwnerId = spectateCandidatesScratch[currentIndex];
                            GameApp.PlayUiNavigateSound();
                        }
                    }
                    else
                    {
                        spectateOwnerId = 0;
                    }

                    // "Spectating" alone means no teammate is alive. Spectate controls are shown
                    // only when a target exists.
                    respawnInfoText = "Spectating";
                    respawnShowSpectateControls = false;
                    if (spectateOwnerId != 0)
                    {
                        var spectateName = GetPlayerName(smoothedSnapshot, spectateOwnerId) ?? $"Player {spectateOwnerId}";
                        respawnInfoText = $"Spectating {spectateName}";
                        respawnShowSpectateControls = true;
                    }
                    // Refreshed each frame, so the banner stays up while spectating and fades 0.25
                    // s after spectating stops.
                    respawnInfoSeconds = 0.25f;
                }
                else if (respawnInfoSeconds > 0f)
                {
                    // Outside teams spectating, the banner (for example the kill respawn text)
                    // just counts down, and spectate hints hide once it expires.
                    respawnInfoSeconds = Math.Max(0f, respawnInfoSeconds - dt);
                    if (respawnInfoSeconds <= 0.001f)
                    {
                        respawnShowSpectateControls = false;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the world and HUD from `smoothedSnapshot` only. It never reads the raw queue.
        /// </summary>
        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            // Before the first snapshot, or after a drop, there is nothing to draw, so the
            // connecting overlay is shown instead.
            if (!connected || smoothedSnapshot == null || client == null)
            {
                // Once a connection popup has been requested the scene is being replaced, so the
                // connecting overlay is not drawn under the popup.
                if (connectionPopupOpen)
                {
                    return;
                }
                DrawConnectingOverlay(batch);
                return;
            }

            // The camera follows the local player while alive, otherwise the chosen or first
            // living spectate target.
            var drawOwnerId = ResolveSpectateOwnerId(smoothedSnapshot, client.PlayerId);
            // The world draw is separate from the HUD batch below, which uses its own Begin/End
            // pair.
            GameApp.DrawWorldSnapshot(batch, smoothedSnapshot, drawOwnerId, smoothedSnapshot.RoundEnded);

            // All HUD overlays share one batch and are drawn in order, so later overlays (power
            // popup, scoreboard) cover earlier ones.
            batch.Begin();
            var showTeamControls = string.Equals(smoothedSnapshot.GameMode, "teams", StringComparison.OrdinalIgnoreCase);
            // Teams respawn view: teams mode, no local cell and the round still running, the same
            // condition Update uses for spectating.
            var isTeamsRespawnDraw = showTeamControls &&
                                     !HasOwnerCell(smoothedSnapshot, client.PlayerId) &&
                                     !smoothedSnapshot.RoundEnded;
            var showTeamPowerSelection = RequiresTeamPowerSelection(smoothedSnapshot, client.PlayerId);
            // Gameplay input hints are hidden while spectating or choosing a power. Those views
            // draw their own hints.
            if (!isTeamsRespawnDraw && !showTeamPowerSelection)
            {
                GameApp.DrawGameplayInputHints(batch, "Browser", showTeamControls);
            }
            // Notifications and banners come before the round-end card and popups, so those
            // overlays sit on top.
            DrawJoinNotifications(batch);
            DrawCurrentModeBanner(batch, smoothedSnapshot.GameMode);
            DrawRespawnInfo(batch);
            DrawNetworkStatsOverlay(batch, smoothedSnapshot, client.PlayerId);
            DrawRoundEndOverlay(batch, smoothedSnapshot);
            if (showTeamPowerSelection)
            {
                DrawTeamPowerSelectionOverlay(batch, smoothedSnapshot, client.PlayerId);
            }
            if (teamScoreboardVisible)
            {
                DrawTeamScoreboardOverlay(batch, smoothedSnapshot, client.PlayerId);
            }
            batch.End();
        }

        /// <summary>
        /// Cancels the connect token first, so a pending connect or host start stops waiting. Then
        /// the host side is torn down and both sessions disposed.
        /// </summary>
        public override void Unload()
        {
            base.Unload();
            // Cancelling also ends the host loop, because its token is linked to this one.
            connectCts.Cancel();
            // Stops the monitor and simulation and removes the directory listing before the server
            // object is disposed.
            ShutdownHostedServer();
            client?.Dispose();
            server?.Dispose();
            connectCts.Dispose();
        }

        /// <summary>
        /// Starts or restarts a connection attempt. It clears snapshot and debug state on the scene
        /// thread, then does all network work on a background task.
        /// </summary>
        private void StartConnection()
        {
            GameApp.ResetWorldCameraSmoothing();
            connectionPopupOpen = false;
            connectFailurePopupShown = false;
            secondsSinceLastSnapshot = 0f;
            latestSnapshot = null;
            smoothedSnapshot = null;
            interpolator.Reset();
            clientInputSendAccumulator = ClientInputSendIntervalSeconds;
            interpolationAccumulator = 0f;
            debugPendingSnapshots = 0;
            debugConsumedSnapshots = 0;
            debugInterpolationSteps = 0;
            debugFrameDtMs = 0f;
            debugMaxFrameDtMs = 0f;
            debugHardCatchupCountWindow = 0;
            debugSpikeFrameCountWindow = 0;
            debugNoSnapshotCountWindow = 0;
            debugWindowSeconds = 0f;
            debugHardCatchupPerSecond = 0;
            debugSpikeFramesPerSecond = 0;
            debugNoSnapshotPerSecond = 0;
            // Cleared before the task starts, so Update stays in the connecting branch until the
            // new attempt succeeds.
            connected = false;
            // Starts with the requested host. The loop below updates it as each fallback target is
            // tried.
            currentConnectTarget = host;
            var displayName = string.IsNullOrWhiteSpace(lobbyName) ? "server" : lobbyName;
            status = isHost ? "Starting server..." : $"Connecting to {displayName}...";

            // Runs off the scene thread. It communicates back only through `client`, `connected`,
            // `status` and `currentConnectTarget`.
            connectTask = Task.Run(async () =>
            {
                try
                {
                    // Host order: server first, then the directory listing, then joining the
                    // server as a normal client.
                    if (isHost)
                    {
                        // Clear stale heartbeat entries from previous sessions before listing this host again.
                        UnregisterFromDirectory();
                        // Binds the port and starts the simulation loop. A bind failure surfaces
                        // here and reaches the catch below.
                        await StartHostServerAsync(connectCts.Token);
                        // Listing failures are caught inside and only change `status`. The host
                        // still joins its own server.
                        await TryRegisterServerAsync(connectCts.Token);
                        // Short pause before joining, so the freshly started server is accepting
                        // connections.
                        await Task.Delay(120, connectCts.Token);
                    }

                    // For hosts this is just `host`. Joiners of a public IPv4 address may also get
                    // local fallbacks.
                    var joinTargets = await BuildJoinTargetsAsync(host, port, connectCts.Token);
                    Exception? lastConnectError = null;
                    var joined = false;

                    // Tries targets in order and stops at the first success or at the first error
                    // that is not worth retrying.
                    foreach (var target in joinTargets)
                    {
                        currentConnectTarget = target;
                        try
                        {
                            // Each attempt gets a fresh client, so a failed socket is never
                            // reused.
                            client?.Dispose();
                            // The session name "absorb" and the runtime version are handed to the
                            // client.
                            client = new P2PSessionClient<PlayerInputPacket, WorldSnapshot>("absorb", AbsorbRuntimeVersion.CurrentVersion);
                            // Passes the display name and the shared cancel token, so Unload can
                            // abort a connect in progress.
                            await client.ConnectAsync(target, port, GameApp.DisplayPlayerName, connectCts.Token);
                            joined = true;
                            break;
                        }
                        catch (Exception attemptEx) when (ShouldTryAnotherJoinTarget(attemptEx))
                        {
                            // Refused, timed-out, unreachable, unresolved or try-again errors fall
                            // through to the next target, and the last one is remembered.
                            lastConnectError = attemptEx;
                        }
                        catch (Exception attemptEx)
                        {
                            // Any other error, such as cancellation or a server-side rejection,
                            // stops trying further targets.
                            lastConnectError = attemptEx;
                            break;
                        }
                    }

                    // Without a successful join, the last error is rethrown so the catch below
                    // turns it into readable status text.
                    if (!joined)
                    {
                        // When there were no targets at all (a blank host), a refused socket error
                        // is raised, which reads as "Connection refused".
                        throw lastConnectError ?? new SocketException((int)SocketError.ConnectionRefused);
                    }

                    // Set only after a successful join. Update starts gameplay handling on the
                    // next frame.
                    connected = true;
                    status = isHost
                        ? $"Server online at {advertiseAddress}:{port}"
                        : $"Connected to {currentConnectTarget}:{port}";
                }
                catch (Exception ex)
                {
                    // A failed host attempt also tears down whatever server and listing were
                    // started.
                    if (isHost)
                    {
                        ShutdownHostedServer();
                    }

                    connected = false;
                    // Turns the error into text. Update's keyword check on this text decides
                    // whether to show the failure popup.
                    status = BuildConnectionError(ex);
                }
            }, connectCts.Token);
        }

        /// <summary>
        /// Builds a fresh simulation from clamped settings, starts the server session on `port`
        /// with event handlers, then launches the fixed-step loop. Any earlier loop and server are
        /// stopped first.
        /// </summary>
        private async Task StartHostServerAsync(CancellationToken cancellationToken)
        {
            // Stopping the old loop also unsubscribes the handlers from the old server, so
            // disposed sessions cannot feed the new simulation.
            StopHostSimulation();
            server?.Dispose();

            // Clamp ranges: world 1200..24000 per side, pellets 50..4000, viruses 0..500, bots
            // 0..200. For example, a 500-unit width becomes 1200.
            var clampedWorldWidth = Math.Clamp(hostSettings.WorldWidth, 1200f, 24000f);
            var clampedWorldHeight = Math.Clamp(hostSettings.WorldHeight, 1200f, 24000f);
            var clampedPelletCount = Math.Clamp(hostSettings.PelletCount, 50, 4000);
            var clampedVirusCount = Math.Clamp(hostSettings.VirusCount, 0, 500);
            var clampedBotCount = Math.Clamp(hostSettings.BotCount, 0, 200);

            // The advertised mode keeps prefixes like "ranked:teams". The simulation mode strips
            // ranked down to "ffa" or "teams".
            var mode = NormalizeAdvertisedGameMode(hostSettings.GameMode);
            // For example, "ranked" gives "ffa" and "ranked:teams" gives "teams". Rotation values
            // pass through unchanged.
            var simulationMode = NormalizeSimulationMode(mode);
            // Teams and plain rotation are limited modes: at most 20 bots and 20 players, against
            // 40 players otherwise.
            var limitedMode = string.Equals(simulationMode, "teams", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(simulationMode, "rotation", StringComparison.OrdinalIgnoreCase);
            if (limitedMode)
            {
                clampedBotCount = Math.Clamp(clampedBotCount, 0, 20);
            }

            // The mode and target mass must be set before Reset, which populates bots, pellets and
            // viruses for that mode.
            hostSimulation = new AbsorbSimulation(clampedWorldWidth, clampedWorldHeight);
            hostSimulation.SetMode(simulationMode);
            hostSimulation.SetTargetWinMass(Math.Clamp(hostSettings.TargetWinMass, 200, 50000));
            hostSimulation.Reset(clampedBotCount, clampedPelletCount, clampedVirusCount);
            // In teams mode, humans stay dead until the round ends, which is what sends the client
            // into spectate mode.
            hostSimulation.RespawnHumanPlayers = !string.Equals(simulationMode, "teams", StringComparison.OrdinalIgnoreCase);
            hostPendingInputs.Clear();

            // Player cap passed to the server session: 20 in limited modes, 40 otherwise.
            var maxPlayers = limitedMode ? 20 : 40;
            server = new P2PSessionServer<PlayerInputPacket, WorldSnapshot>(port, "absorb", lobbyName, mode, maxPlayers, AbsorbRuntimeVersion.CurrentVersion);
            // The session's anti-cheat option is turned off for hosted games.
            server.AntiCheatEnabled = false;
            server.PlayerJoined += OnHostPlayerJoined;
            server.PlayerLeft += OnHostPlayerLeft;
            server.InputReceived += OnHostInputReceived;
            // Server log lines replace the on-screen status text as they arrive.
            server.ServerLog += log => status = log;
            // Binding errors such as "address already in use" are raised here and end the connect
            // attempt.
            await server.StartAsync(cancellationToken);

            // Linked to the connect token, so Unload's cancel stops the loop as well as
            // StopHostSimulation's.
            hostSimulationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The loop runs on the thread pool and shares state with the event handlers only under
            // `hostSimulationLock`.
            hostSimulationTask = Task.Run(() => HostSimulationLoopAsync(hostSimulationCts.Token));
        }

        /// <summary>
        /// Cancels and briefly waits for the loop, then detaches the event handlers from the
        /// current server. Safe to call when nothing is running.
        /// </summary>
        private void StopHostSimulation()
        {
            if (hostSimulationCts != null)
            {
                hostSimulationCts.Cancel();
                try
                {
                    // Waits at most 180 ms. A loop that is slow to exit keeps going without
                    // blocking teardown; any exception from the wait is ignored.
                    hostSimulationTask?.Wait(TimeSpan.FromMilliseconds(180));
                }
                catch
                {
                    // ignored
                }

                hostSimulationCts.Dispose();
                hostSimulationCts = null;
            }

            // Handlers are removed even when no loop was running, so a server about to be replaced
            // stops delivering events.
            if (server != null)
            {
                server.PlayerJoined -= OnHostPlayerJoined;
                server.PlayerLeft -= OnHostPlayerLeft;
                server.InputReceived -= OnHostInputReceived;
            }

            // Cleared so a later StopHostSimulation does not wait on a finished task.
            hostSimulationTask = null;
        }

        /// <summary>
        /// Server event: adds the player to the simulation and gives them neutral input until their
        /// first packet arrives.
        /// </summary>
        private void OnHostPlayerJoined(int playerId, string playerName, EndPoint endPoint)
        {
            // Events that arrive before the simulation exists, or after shutdown, are ignored.
            if (hostSimulation == null)
            {
                return;
            }

            lock (hostSimulationLock)
            {
                // Add-or-respawn means a rejoining id reuses its simulation slot instead of
                // failing.
                hostSimulation.AddOrRespawnPlayer(playerId, playerName);
                // A neutral entry makes sure the next step has input for this player.
                hostPendingInputs[playerId] = new PlayerInput(0f, 0f, false, false, false);
            }
        }

        /// <summary>
        /// Removes the player's queued input and power pick together with the simulation entry, so
        /// nothing stale is applied to a reused id.
        /// </summary>
        private void OnHostPlayerLeft(int playerId, string playerName)
        {
            if (hostSimulation == null)
            {
                return;
            }

            lock (hostSimulationLock)
            {
                // Done under the same lock the loop holds while iterating these dictionaries.
                hostPendingInputs.Remove(playerId);
                hostPendingPowerSelections.Remove(playerId);
                hostSimulation.RemovePlayer(playerId);
            }
        }

        /// <summary>
        /// Merges one client packet into the pending state: skin, power submission, boosts and
        /// movement. Steps happen only in the loop.
        /// </summary>
        private void OnHostInputReceived(int playerId, PlayerInputPacket input)
        {
            // The null check sits inside the lock, because shutdown can clear `hostSimulation`
            // between events.
            lock (hostSimulationLock)
            {
                if (hostSimulation == null)
                {
                    return;
                }

                // A blank skin id leaves the current skin unchanged.
                if (!string.IsNullOrWhiteSpace(input.SkinId))
                {
                    hostSimulation.SetOwnerSkinId(playerId, input.SkinId);
                }

                // Only packets flagged as submissions record a pick. Regular packets also carry a
                // power value, but it is ignored.
                if (input.SubmitTeamPowerSelection)
                {
                    hostPendingPowerSelections[playerId] = (AbsorbSimulation.TeamPowerKind)input.TeamPowerSelection;
                }

                // Boost timers are taken from every packet as reported by the client.
                hostSimulation.SetOwnerBoosts(
                    playerId,
                    input.SpeedBoostSeconds,
                    input.StartMassBoostSeconds);
                // Movement and boost take the newest packet's values. Split and eject are ORed
                // with any not yet consumed.
                var incoming = input.ToPlayerInput();
                // For example, packet A (split) then packet B (no split) before the next step
                // leaves split pending, so a press between steps is not lost.
                if (hostPendingInputs.TryGetValue(playerId, out var pending))
                {
                    hostPendingInputs[playerId] = new PlayerInput(
                        incoming.MoveX,
                        incoming.MoveY,
                        incoming.Boost,
                        pending.Split || incoming.Split,
                        pending.Eject || incoming.Eject);
                }
                else
                {
                    hostPendingInputs[playerId] = incoming;
                }
            }
        }

        /// <summary>
        /// Fixed 60 Hz simulation with a separate 60 Hz snapshot clock. It sleeps until whichever
        /// is due sooner, and runs until cancelled.
        /// </summary>
        private async Task HostSimulationLoopAsync(CancellationToken cancellationToken)
        {
            if (hostSimulation == null || server == null)
            {
                return;
            }

            // The stopwatch gives monotonic time, so clock changes do not distort the step
            // accumulator.
            var stopwatch = Stopwatch.StartNew();
            var previous = stopwatch.Elapsed.TotalSeconds;
            var simulationAccumulator = 0d;
            // Simulation step and snapshot interval are both 1/60 s but are tracked separately, so
            // a slow broadcast does not hold back simulation.
            const double simulationStep = 1.0 / 60.0;
            const double snapshotInterval = 1.0 / 60.0;
            // The first snapshot is due immediately.
            var nextSnapshotTime = previous;
            // At most one broadcast is in flight; ticks that find one still running are skipped.
            Task? inFlightBroadcast = null;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var now = stopwatch.Elapsed.TotalSeconds;
                    var frameTime = now - previous;
                    previous = now;
                    // Negative deltas are treated as zero.
                    if (frameTime < 0d)
                    {
                        frameTime = 0d;
                    }

                    // Long stalls are capped at 0.25 s, so after a 2 s pause the world advances
                    // 0.25 s instead of catching up fully.
                    if (frameTime > 0.25d)
                    {
                        frameTime = 0.25d;
                    }

                    // Leftover time below one step carries over to the next iteration.
                    simulationAccumulator += frameTime;
                    var simSteps = 0;
                    // At most 10 steps (about 0.167 s) per iteration. Any backlog beyond that
                    // stays in the accumulator for later iterations.
                    while (simulationAccumulator >= simulationStep && simSteps < 10)
                    {
                        // One lock per step keeps input handlers from changing the dictionaries
                        // mid-step, while letting them run between steps.
                        lock (hostSimulationLock)
                        {
                            // Power picks are applied before inputs and the step, so a player's
                            // choice takes effect in the step that follows it.
                            if (hostPendingPowerSelections.Count > 0)
                            {
                                foreach (var selection in hostPendingPowerSelections)
                                {
                                    hostSimulation.TrySelectTeamPower(selection.Key, selection.Value, out _);
                                }

                                hostPendingPowerSelections.Clear();
                            }

                            // Every tracked player's latest input is applied each step, even if no
                            // new packet arrived since the last one.
                            foreach (var pair in hostPendingInputs)
                            {
                                hostSimulation.SetInput(pair.Key, pair.Value);
                            }

                            // The simulation step is passed as a float (1/60 s).
                            hostSimulation.Step((float)simulationStep);
                            // After a step, split and eject are cleared so each press acts once.
                            // The keys are copied with ToArray because the loop writes into the
                            // dictionary.
                            foreach (var playerId in hostPendingInputs.Keys.ToArray())
                            {
                                var pending = hostPendingInputs[playerId];
                                if (pending.Split || pending.Eject)
                                {
                                    hostPendingInputs[playerId] = new PlayerInput(
                                        pending.MoveX,
                                        pending.MoveY,
                                        pending.Boost,
                                        false,
                                        false);
                                }
                            }
                            // Refills pellets and viruses to their clamped targets after each
                            // step, using the same ranges as at startup.
                            hostSimulation.EnsurePelletCount(Math.Clamp(hostSettings.PelletCount, 50, 4000));
                            hostSimulation.EnsureVirusCount(Math.Clamp(hostSettings.VirusCount, 0, 500));
                        }

                        simulationAccumulator -= simulationStep;
                        simSteps += 1;
                    }

                    // Snapshot clock: when due, the next time is moved past `now` in 1/60 s steps,
                    // so missed ticks are skipped rather than sent in a burst.
                    if (now >= nextSnapshotTime)
                    {
                        // For example, after a 50 ms hitch the loop advances the due time three
                        // intervals in one go, and one snapshot is sent.
                        while (nextSnapshotTime <= now)
                        {
                            nextSnapshotTime += snapshotInterval;
                        }

                        // A tick is dropped when the previous broadcast is still running, keeping
                        // at most one send in flight.
                        if (inFlightBroadcast == null || inFlightBroadcast.IsCompleted)
                        {
                            WorldSnapshot snapshot;
                            lock (hostSimulationLock)
                            {
                                // Snapshot creation holds the lock so it sees a consistent state
                                // between steps.
                                snapshot = hostSimulation.CreateSnapshot();
                            }

                            // The host's advertised mode follows the simulation, so heartbeats
                            // report the current rotation sub-mode.
                            directoryAdvertisedMode = BuildDirectoryAdvertisedMode(snapshot.GameMode);
                            // Awaited later only through `IsCompleted`; the loop continues
                            // simulating while the send runs.
                            inFlightBroadcast = server.BroadcastSnapshotAsync(snapshot, cancellationToken);
                            // Broadcast failures surface only as a status message. The loop keeps
                            // running and tries again on the next tick.
                            _ = inFlightBroadcast.ContinueWith(task =>
                            {
                                if (task.Exception != null)
                                {
                                    status = $"Broadcast error: {task.Exception.GetBaseException().Message}";
                                }
                            }, TaskContinuationOptions.OnlyOnFaulted);
                        }
                    }

                    // Sleeps until the sooner of the next simulation step or the next snapshot is
                    // due.
                    var simulationDelay = Math.Max(0d, simulationStep - simulationAccumulator);
                    var snapshotDelay = Math.Max(0d, nextSnapshotTime - now);
                    // One millisecond is taken off to wake slightly early. For example, 6.7 ms
                    // until the next step and 12 ms until the snapshot gives int(6.67) - 1 = 5 ms.
                    var delayMs = (int)(Math.Min(simulationDelay, snapshotDelay) * 1000d) - 1;
                    // Waits shorter than 1 ms become Task.Yield, so the loop stays responsive
                    // without blocking a pool thread.
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs, cancellationToken);
                    }
                    else
                    {
                        // Yields rather than spinning, so other work can run when the next
                        // deadline is under a millisecond away.
                        await Task.Yield();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Finds a directory, registers this server through a web or TCP client, stores the
        /// returned id and starts heartbeats. Any failure leaves the server running but unlisted.
        /// </summary>
        private async Task TryRegisterServerAsync(CancellationToken cancellationToken)
        {
            try
            {
                // May return a web endpoint without checking it, or the first TCP directory that
                // answers a ping.
                var directory = await ResolveMasterHostAsync(cancellationToken);
                // If no directory responded, the host stays reachable by direct address only, and
                // no monitor is started.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    status = $"Server online, but no directory endpoint responded on port {directoryPort}.";
                    return;
                }

                // Stored for later heartbeats and unregistration, which must go to the same
                // directory that accepted the registration.
                resolvedMasterHost = directory;

                string serverId;
                // The endpoint form decides the protocol. Both branches send the same lobby,
                // address, port, player count, mode and version.
                if (IsWebDirectoryEndpoint(directory))
                {
                    // The web client is disposed once registration finishes. The monitor creates
                    // its own client for heartbeats.
                    using var webDirectory = new WebServerDirectoryClient(directory, "YOUR_DIRECTORY_TOKEN", null);
                    serverId = await webDirectory.RegisterServerAsync(
                        lobbyName,
                        advertiseAddress,
                        port,
                        server?.ConnectedClients ?? 0,
                        cancellationToken,
                        GetAdvertisedDirectoryMode(),
                        AbsorbRuntimeVersion.CurrentVersion,
                        allowMasterRedirect: false);
                    registeredServerId = serverId;
                    status = "Server listed on web directory.";
                }
                else
                {
                    // The TCP directory client uses `directoryPort`.
                    var directoryClient = new ServerDirectoryClient(directory, directoryPort);
                    serverId = await directoryClient.RegisterServerAsync(
                        lobbyName,
                        advertiseAddress,
                        port,
                        server?.ConnectedClients ?? 0,
                        cancellationToken,
                        GetAdvertisedDirectoryMode(),
                        AbsorbRuntimeVersion.CurrentVersion,
                        allowMasterRedirect: false);
                    registeredServerId = serverId;
                    status = "Server listed on local directory.";
                }
                // Heartbeats start only after a successful registration, because they need the
                // server id.
                StartMasterMonitor();
            }
            catch (Exception ex)
            {
                // The base exception's message is shown, so wrapped errors read as their root
                // cause.
                status = $"Server online but not listed: {ex.GetBaseException().Message}";
            }
        }

        /// <summary>
        /// Starts a background heartbeat loop against the registered directory. Three failures in a
        /// row raise `masterConnectionLost` so Update can shut the host down.
        /// </summary>
        private void StartMasterMonitor()
        {
            // Any previous monitor is stopped first, so only one loop sends heartbeats at a time.
            StopMasterMonitor();
            // Needs a registration id, a running server and a resolved directory host. Without any
            // of them no monitor starts.
            if (string.IsNullOrWhiteSpace(registeredServerId) || server == null)
            {
                return;
            }

            // Checked after the id, because UnregisterFromDirectory can clear state between
            // registration and this call.
            if (string.IsNullOrWhiteSpace(resolvedMasterHost))
            {
                return;
            }

            // A previous loss flag is cleared so a restarted host is not closed on its first
            // frame.
            masterConnectionLost = false;
            masterMonitorCts = new CancellationTokenSource();
            // Captured locally, so the loop keeps using its own token even after StopMasterMonitor
            // replaces or disposes the field.
            var monitorCts = masterMonitorCts;
            masterMonitorTask = Task.Run(async () =>
            {
                // The protocol is chosen once per monitor run, matching how the server was
                // registered.
                var isWebDirectory = IsWebDirectoryEndpoint(resolvedMasterHost);
                ServerDirectoryClient? tcpDirectory = isWebDirectory ? null : new ServerDirectoryClient(resolvedMasterHost, directoryPort);
                using WebServerDirectoryClient? httpDirectory = isWebDirectory ? new WebServerDirectoryClient(resolvedMasterHost, "YOUR_DIRECTORY_TOKEN", null) : null;
                // Counts consecutive failures; any success resets it to zero.
                var failures = 0;
                // The loop also ends once `registeredServerId` is cleared, which
                // UnregisterFromDirectory does before unregistering.
                while (!monitorCts.IsCancellationRequested && registeredServerId != null)
                {
                    try
                    {
                        using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(monitorCts.Token);
                        // Each call gets 1.3 s before its token cancels, which counts as a failure
                        // rather than ending the loop.
                        pingCts.CancelAfter(1300);
                        // The ping branch runs only if the id was cleared between the loop check
                        // and this line.
                        if (registeredServerId != null)
                        {
                            // Web heartbeats repeat the port, lobby name and address; TCP
                            // heartbeats send only the id, count, mode and version.
                            if (isWebDirectory)
                            {
                                await httpDirectory!.HeartbeatAsync(
                                    registeredServerId,
                                    Math.Max(0, server.ConnectedClients),
                                    pingCts.Token,
                                    GetAdvertisedDirectoryMode(),
                                    port,
                                    lobbyName,
                                    advertiseAddress,
                                    AbsorbRuntimeVersion.CurrentVersion,
                                    allowMasterRedirect: false);
                            }
                            else
                            {
                                await tcpDirectory!.HeartbeatAsync(
                                    registeredServerId,
                                    Math.Max(0, server.ConnectedClients),
                                    pingCts.Token,
                                    GetAdvertisedDirectoryMode(),
                                    AbsorbRuntimeVersion.CurrentVersion,
                                    allowMasterRedirect: false);
                            }
                        }
                        else
                        {
                            // A plain reachability check with no listing data.
                            if (isWebDirectory)
                            {
                                await httpDirectory!.PingAsync(pingCts.Token);
                            }
                            else
                            {
                                await tcpDirectory!.PingAsync(pingCts.Token);
                            }
                        }
                        // Reached only after a successful call, so failures must be consecutive to
                        // count toward the limit.
                        failures = 0;
                    }
                    catch (OperationCanceledException) when (monitorCts.IsCancellationRequested)
                    {
                        // Cancellation from StopMasterMonitor ends the loop quietly instead of
                        // counting as a failure.
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // A timeout of the 1.3 s ping token alone counts as a failure.
                        failures++;
                    }
                    catch
                    {
                        failures++;
                    }

                    // Three failures in a row, with 1.5 s between attempts, make the loop report
                    // the directory as gone and exit. Update then closes the hosted server.
                    if (failures >= 3)
                    {
                        masterConnectionMessage = isWebDirectory
                            ? "Web directory went offline. Hosted server closed."
                            : "Directory endpoint went offline. Hosted server closed.";
                        // Written after the message, so Update reads the matching text when it
                        // sees the flag.
                        masterConnectionLost = true;
                        break;
                    }

                    // Cancellation during this delay ends the task with a cancellation outside the
                    // try. StopMasterMonitor's wait ignores that.
                    await Task.Delay(1500, monitorCts.Token);
                }
            }, monitorCts.Token);
        }

        /// <summary>
        /// Cancels the heartbeat loop and waits up to 120 ms for it. Safe to call when no monitor
        /// is running.
        /// </summary>
        private void StopMasterMonitor()
        {
            if (masterMonitorCts == null)
            {
                return;
            }

            masterMonitorCts.Cancel();
            try
            {
                // The wait is bounded and any exception, including the task's cancellation, is
                // swallowed.
                masterMonitorTask?.Wait(TimeSpan.FromMilliseconds(120));
            }
            catch
            {
                // ignored
            }

            masterMonitorCts.Dispose();
            masterMonitorCts = null;
            masterMonitorTask = null;
        }

        /// <summary>
        /// Removes this server's directory entry and blocks the calling thread until the request
        /// ends or the 900 ms token cancels it. Errors are ignored, because the directory may
        /// already be gone.
        /// </summary>
        private void UnregisterFromDirectory()
        {
            if (string.IsNullOrWhiteSpace(registeredServerId))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(resolvedMasterHost))
            {
                return;
            }

            // The id is copied and cleared first. The monitor loop sees null and stops, and a
            // second call returns early instead of sending another unregister.
            var serverId = registeredServerId;
            // After this, StartMasterMonitor refuses to start until a new registration stores a
            // new id.
            registeredServerId = null;

            try
            {
                // Both directory kinds get the same 900 ms timeout token.
                using var timeoutCts = new CancellationTokenSource(900);
                if (IsWebDirectoryEndpoint(resolvedMasterHost))
                {
                    using var webDirectory = new WebServerDirectoryClient(resolvedMasterHost, "YOUR_DIRECTORY_TOKEN", null);
                    // The async call is waited on synchronously, because this method runs from
                    // synchronous teardown paths such as Unload and the popup handlers.
                    webDirectory.UnregisterServerAsync(serverId, timeoutCts.Token).GetAwaiter().GetResult();
                }
                else
                {
                    var directoryClient = new ServerDirectoryClient(resolvedMasterHost, directoryPort);
                    directoryClient.UnregisterServerAsync(serverId, timeoutCts.Token).GetAwaiter().GetResult();
                }
            }
            catch
            {
                // Directory may be offline.
            }
        }

        /// <summary>
        /// Chooses the directory host. A configured web endpoint is used as-is; otherwise
        /// candidates are collected in priority order and the first TCP directory that answers a
        /// ping on `directoryPort` wins. Returns null when none answers.
        /// </summary>
        private async Task<string?> ResolveMasterHostAsync(CancellationToken cancellationToken)
        {
            var candidates = new List<string>();
            // The configured host goes first. The web check below applies only to this value.
            AddCandidate(directoryHost);

            // Web endpoints skip discovery and pinging. Reachability shows up later, at
            // registration.
            if (!string.IsNullOrWhiteSpace(directoryHost) && IsWebDirectoryEndpoint(directoryHost))
            {
                return directoryHost.Trim();
            }

            // Order after the configured host: default endpoint, LAN-discovered hosts, advertise
            // address, join host, then loopback under both names.
            AddCandidate(MasterServerDefaults.GetDirectoryEndpoint());
            var discovery = new MasterServerDiscovery();
            // LAN discovery gets 900 ms on the directory port. Its results sit between the default
            // endpoint and the local fallbacks.
            var discovered = await discovery.DiscoverAsync(directoryPort, timeoutMs: 900, cancellationToken);
            foreach (var endpoint in discovered)
            {
                AddCandidate(endpoint.Host);
            }

            // The host's own addresses come last, so a directory on the same machine or network is
            // still found.
            AddCandidate(advertiseAddress);
            AddCandidate(host);
            AddCandidate("127.0.0.1");
            AddCandidate("localhost");

            // Candidates are tried one by one, so the worst case is roughly 1.2 s per unreachable
            // candidate.
            foreach (var candidate in candidates)
            {
                try
                {
                    var directory = new ServerDirectoryClient(candidate, directoryPort);
                    using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Each ping has its own 1.2 s limit, still linked to the outer token, so
                    // Unload can cancel the whole search.
                    pingCts.CancelAfter(1200);
                    await directory.PingAsync(pingCts.Token);
                    // The first responder wins even if a later candidate would also answer.
                    return candidate;
                }
                catch
                {
                    // Try next candidate.
                }
            }

            // No directory answered on any candidate.
            return null;

            // Adds a trimmed, non-blank host once. Comparison ignores case, so "LOCALHOST" and
            // "localhost" count as one entry.
            void AddCandidate(string? hostValue)
            {
                if (string.IsNullOrWhiteSpace(hostValue))
                {
                    return;
                }

                var trimmed = hostValue.Trim();
                // Linear duplicate check. The list holds at most a handful of hosts plus discovery
                // results.
                if (candidates.Any(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                candidates.Add(trimmed);
            }
        }

        /// <summary>
        /// Delegates the web-endpoint test to DirectoryEndpointUtil, so registration, heartbeats
        /// and unregistration all decide the same way.
        /// </summary>
        private static bool IsWebDirectoryEndpoint(string? endpoint)
        {
            return DirectoryEndpointUtil.IsWebDirectoryEndpoint(endpoint);
        }

        /// <summary>
        /// Turns a connect or host failure into a short message. Server rejections are matched by
        /// message text, known socket codes are matched next, and anything else becomes "Connection
        /// failed: …".
        /// </summary>
        private string BuildConnectionError(Exception ex)
        {
            // Names the last target tried, falling back to the requested host when none was
            // recorded.
            var target = string.IsNullOrWhiteSpace(currentConnectTarget) ? host : currentConnectTarget;
            // Unwraps aggregate and inner exceptions, so errors rethrown from the task are matched
            // on their root cause.
            var baseEx = ex.GetBaseException();

            // Server-side rejections arrive as InvalidOperationException whose message is matched
            // case-insensitively.
            if (baseEx is InvalidOperationException invalidOp)
            {
                var message = invalidOp.Message;
                if (message.Contains("server is full", StringComparison.OrdinalIgnoreCase))
                {
                    return "Server is full. Wait for a free slot and try again.";
                }

                if (message.Contains("round is restarting", StringComparison.OrdinalIgnoreCase))
                {
                    return "This match is restarting. Try joining again in a few seconds.";
                }

                if (message.Contains("unauthorized token", StringComparison.OrdinalIgnoreCase))
                {
                    return "Unauthorized token for directory registration.";
                }

                if (message.Contains("incompatible version", StringComparison.OrdinalIgnoreCase))
                {
                    return "Version mismatch. Required: 1.2.2.0+.";
                }
            }

            // Socket errors are matched by code rather than by message, so the result does not
            // depend on the OS language.
            if (baseEx is SocketException socketEx)
            {
                if (socketEx.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    return $"Connection refused to {target}:{port}. Start Absorb.Server or host a game first.";
                }

                if (socketEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    return $"Port {port} is already in use. Close other server instances and retry.";
                }
            }

            // The fallback includes the word "failed", so Update's keyword check still opens the
            // failure popup.
            return $"Connection failed: {baseEx.Message}";
        }

        private async Task<List<string>> BuildJoinTargetsAsync(string requestedHost, int requestedPort, CancellationToken cancellationToken)
        {
            var targets = new List<string>();
            // Case-insensitive set, so "LocalHost" and "localhost" are not both tried.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddTarget(requestedHost);

            // A host joins its own server at the address it was given and never tries fallbacks.
            if (isHost)
            {
                return targets;
            }

            // If public route fails, opportunistically try local fallbacks.
            if (!IsPublicIPv4(requestedHost))
            {
                return targets;
            }

            // A 220 ms local probe. Only if a server is listening locally on this port (for
            // example, the player's own server behind their public address) are local names added.
            if (!await CanConnectQuickAsync("127.0.0.1", requestedPort, cancellationToken))
            {
                return targets;
            }

            // The fallbacks are loopback by IP, loopback by name, then the machine's first LAN
            // IPv4, with duplicates skipped.
            AddTarget("127.0.0.1");
            AddTarget("localhost");
            AddTarget(GetLocalIPv4());

            return targets;

            void AddTarget(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                var trimmed = value.Trim();
                if (seen.Add(trimmed))
                {
                    targets.Add(trimmed);
                }
            }
        }

        /// <summary>
        /// Decides whether a join error should move on to the next target. Only reachability-type
        /// socket errors do.
        /// </summary>
        private static bool ShouldTryAnotherJoinTarget(Exception ex)
        {
            var baseEx = ex.GetBaseException();
            // Cancellation means the user or Unload stopped the attempt, so no further targets are
            // tried.
            if (baseEx is OperationCanceledException)
            {
                return false;
            }

            // Refused, timed out, network or host unreachable, host not found and try-again all
            // suggest the next address may work.
            if (baseEx is SocketException socketEx)
            {
                return socketEx.SocketErrorCode is
                    SocketError.ConnectionRefused or
                    SocketError.TimedOut or
                    SocketError.NetworkUnreachable or
                    SocketError.HostUnreachable or
                    SocketError.HostNotFound or
                    SocketError.TryAgain;
            }

            return false;
        }

        private static bool IsPublicIPv4(string? hostValue)
        {
            if (string.IsNullOrWhiteSpace(hostValue))
            {
                return false;
            }

            // Host names are not resolved here, so "example.org" counts as not public and gets no
            // local fallbacks.
            if (!IPAddress.TryParse(hostValue.Trim(), out var ip))
            {
                return false;
            }

            // IPv6 and 127.x addresses are excluded.
            if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip))
            {
                return false;
            }

            var octets = ip.GetAddressBytes();
            // An InterNetwork address yields 4 bytes; this guard just protects the indexing below.
            if (octets.Length != 4)
            {
                return false;
            }

            if (octets[0] == 10)
            {
                return false;
            }

            if (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
            {
                return false;
            }

            if (octets[0] == 192 && octets[1] == 168)
            {
                return false;
            }

            if (octets[0] == 169 && octets[1] == 254)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Quick TCP reachability probe. Any error, including the 220 ms timeout, returns false.
        /// </summary>
        private static async Task<bool> CanConnectQuickAsync(string targetHost, int targetPort, CancellationToken cancellationToken)
        {
            try
            {
                using var probe = new TcpClient();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // 220 ms is enough for a local listener to answer without slowing the join
                // noticeably.
                timeout.CancelAfter(220);
                await probe.ConnectAsync(targetHost, targetPort, timeout.Token);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string GetLocalIPv4()
        {
            try
            {
                // Resolves this machine's own host name. The order of the returned addresses
                // decides which interface is picked.
                var addresses = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var address in addresses)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                    {
                        return address.ToString();
                    }
                }
            }
            catch
            {
                // ignored
            }

            return "127.0.0.1";
        }

        /// <summary>
        /// Ends the session on the scene thread. It closes the client, clears snapshot and debug
        /// state, optionally shuts down the host, switches to the multiplayer menu and shows a
        /// popup. A second call while the popup is pending does nothing.
        /// </summary>
        private void OpenConnectionPopup(string title, string message, bool shutdownHost)
        {
            // The guard matters because Update can hit several loss conditions on successive
            // frames before the scene change completes.
            if (connectionPopupOpen)
            {
                return;
            }

            connectionPopupOpen = true;
            var popupTitle = string.IsNullOrWhiteSpace(title) ? "Connection Lost" : title;
            var normalizedMessage = NormalizeConnectionMessage(message);
            // Messages mentioning "banned" or "cheat" get the "Account Banned" title and are also
            // passed to the game's ban handling below.
            if (IsBanMessage(normalizedMessage))
            {
                popupTitle = "Account Banned";
            }
            status = normalizedMessage;

            // Cleared before the client is disposed, so any later Update on this scene stays out
            // of the connected branch.
            connected = false;
            try
            {
                client?.Disconnect();
                client?.Dispose();
            }
            catch
            {
                // ignored
            }
            // Dropping both snapshots makes Draw fall back to the connecting path, which returns
            // early while the popup flag is set.
            client = null;
            latestSnapshot = null;
            smoothedSnapshot = null;
            clientInputSendAccumulator = ClientInputSendIntervalSeconds;
            interpolationAccumulator = 0f;
            debugPendingSnapshots = 0;
            debugConsumedSnapshots = 0;
            debugInterpolationSteps = 0;
            debugFrameDtMs = 0f;
            debugMaxFrameDtMs = 0f;
            debugHardCatchupCountWindow = 0;
            debugSpikeFrameCountWindow = 0;
            debugNoSnapshotCountWindow = 0;
            debugWindowSeconds = 0f;
            debugHardCatchupPerSecond = 0;
            debugSpikeFramesPerSecond = 0;
            debugNoSnapshotPerSecond = 0;

            // Callers pass true for hosts and for master loss, so a host's players are
            // disconnected along with it.
            if (shutdownHost)
            {
                ShutdownHostedServer();
            }

            // Ban handling runs before the scene change, so the menu scene can reflect the ban.
            if (IsBanMessage(normalizedMessage))
            {
                GameApp.HandleServerBanDisconnect(normalizedMessage);
            }

            // The menu replaces this scene. The popup goes on top, and its close callback only
            // resets the flag on this scene.
            GameApp.ChangeScene(new MultiplayerMenuScreen(GameApp));
            // The popup shows the normalized message. For a ban, the title was changed to "Account
            // Banned" above.
            GameApp.ShowPopup(new ConnectionStatusPopupScene(
                GameApp,
                popupTitle,
                normalizedMessage,
                onClosed: () => connectionPopupOpen = false));
        }

        /// <summary>
        /// Opens the yes/no leave popup unless it or a connection popup is already open. Nothing is
        /// torn down until "yes" is chosen.
        /// </summary>
        private void RequestLeaveServerConfirmation()
        {
            // Prevents stacking popups when Back is pressed repeatedly or while a connection popup
            // is pending.
            if (leaveConfirmPopupOpen || connectionPopupOpen)
            {
                return;
            }

            // Set before showing, so NeedsBlurBackdrop and repeated Back presses see it at once.
            leaveConfirmPopupOpen = true;
            GameApp.ShowPopup(new LeaveServerConfirmPopupScene(
                GameApp,
                onYes: () =>
                {
                    leaveConfirmPopupOpen = false;
                    LeaveServerAndReturnToHub();
                },
                onNo: () => leaveConfirmPopupOpen = false));
        }

        /// <summary>
        /// Voluntary leave: closes the client, clears state, shuts down the host when hosting, and
        /// returns to the multiplayer menu without a popup.
        /// </summary>
        private void LeaveServerAndReturnToHub()
        {
            connected = false;
            status = "Leaving server...";

            try
            {
                client?.Disconnect();
                client?.Dispose();
            }
            catch
            {
                // ignored
            }

            client = null;
            latestSnapshot = null;
            smoothedSnapshot = null;
            clientInputSendAccumulator = ClientInputSendIntervalSeconds;
            interpolationAccumulator = 0f;
            debugPendingSnapshots = 0;
            debugConsumedSnapshots = 0;
            debugInterpolationSteps = 0;
            debugFrameDtMs = 0f;
            debugMaxFrameDtMs = 0f;
            debugHardCatchupCountWindow = 0;
            debugSpikeFrameCountWindow = 0;
            debugNoSnapshotCountWindow = 0;
            debugWindowSeconds = 0f;
            debugHardCatchupPerSecond = 0;
            debugSpikeFramesPerSecond = 0;
            debugNoSnapshotPerSecond = 0;

            // Hosting players take their server and directory entry down with them when they
            // leave.
            if (isHost)
            {
                ShutdownHostedServer();
            }

            // The menu scene replaces this one; Unload then handles the remaining cleanup.
            GameApp.ChangeScene(new MultiplayerMenuScreen(GameApp));
        }

        /// <summary>
        /// Chooses whose view to draw: the local player while they have cells, then in teams mode
        /// the chosen spectate target if it is still a living teammate, then the first alive owner
        /// with cells, and finally the local id.
        /// </summary>
        private int ResolveSpectateOwnerId(WorldSnapshot snapshot, int defaultOwnerId)
        {
            if (HasOwnerCell(snapshot, defaultOwnerId))
            {
                return defaultOwnerId;
            }

            // Outside teams mode, the chosen spectate target is ignored and any alive player with
            // cells may be followed.
            var teamsMode = string.Equals(snapshot.GameMode, "teams", StringComparison.OrdinalIgnoreCase);
            var localTeam = GetTeamIndex(snapshot, defaultOwnerId);
            // The stored target is reused only while it is still on the local team and still has
            // cells, so a target who dies hands off automatically.
            if (teamsMode &&
                spectateOwnerId != 0 &&
                IsPlayerOnTeam(snapshot, spectateOwnerId, localTeam) &&
                HasOwnerCell(snapshot, spectateOwnerId))
            {
                return spectateOwnerId;
            }

            // Zero means nobody qualifies. The local id is returned, and the camera stays on the
            // local player's area.
            var candidate = FindFirstAliveOwnerId(snapshot, teamsMode, localTeam);
            return candidate == 0 ? defaultOwnerId : candidate;
        }

        /// <summary>
        /// Linear scan over all cells. Returns true at the first cell owned by `ownerId`.
        /// </summary>
        private static bool HasOwnerCell(WorldSnapshot snapshot, int ownerId)
        {
            var cells = snapshot.Cells;
            for (var i = 0; i < cells.Count; i++)
            {
                if (cells[i].OwnerId == ownerId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Team of the first status with the owner id, or -1 when the player is not listed.
        /// </summary>
        private static int GetTeamIndex(WorldSnapshot snapshot, int ownerId)
        {
            var statuses = snapshot.PlayerStatuses;
            for (var i = 0; i < statuses.Count; i++)
            {
                var player = statuses[i];
                if (player.OwnerId == ownerId)
                {
                    return player.TeamIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Name from the first matching status, or null when absent. Callers substitute "Player
        /// {id}".
        /// </summary>
        private static string? GetPlayerName(WorldSnapshot snapshot, int ownerId)
        {
            var statuses = snapshot.PlayerStatuses;
            for (var i = 0; i < statuses.Count; i++)
            {
                var player = statuses[i];
                if (player.OwnerId == ownerId)
                {
                    return player.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks team membership. A negative team index (not on any team) always returns false,
        /// even if the player's team is also -1.
        /// </summary>
        private static bool IsPlayerOnTeam(WorldSnapshot snapshot, int ownerId, int teamIndex)
        {
            if (teamIndex < 0)
            {
                return false;
            }

            var statuses = snapshot.PlayerStatuses;
            for (var i = 0; i < statuses.Count; i++)
            {
                var player = statuses[i];
                if (player.OwnerId == ownerId)
                {
                    return player.TeamIndex == teamIndex;
                }
            }

            return false;
        }

        /// <summary>
        /// First alive status, filtered to the team in teams mode, that also has a cell in the
        /// snapshot. Returns 0 if none.
        /// </summary>
        private static int FindFirstAliveOwnerId(WorldSnapshot snapshot, bool teamsMode, int teamIndex)
        {
            var statuses = snapshot.PlayerStatuses;
            for (var i = 0; i < statuses.Count; i++)
            {
                var player = statuses[i];
                if (!player.IsAlive)
                {
                    continue;
                }

                if (teamsMode && player.TeamIndex != teamIndex)
                {
                    continue;
                }

                if (HasOwnerCell(snapshot, player.OwnerId))
                {
                    return player.OwnerId;
                }
            }

            return 0;
        }

        /// <summary>
        /// Fills `output` with alive teammates, excluding the local player, in status order and
        /// without duplicates. A local team of -1 leaves it empty.
        /// </summary>
        private static void BuildSpectateCandidates(WorldSnapshot snapshot, int localOwnerId, int localTeamIndex, List<int> output, HashSet<int> seen)
        {
            output.Clear();
            seen.Clear();
            // A player not on a team has no teammates to spectate.
            if (localTeamIndex < 0)
            {
                return;
            }

            var statuses = snapshot.PlayerStatuses;
            for (var i = 0; i < statuses.Count; i++)
            {
                var player = statuses[i];
                if (!player.IsAlive || player.OwnerId == localOwnerId || player.TeamIndex != localTeamIndex)
                {
                    continue;
                }

                // The HashSet drops repeated owner ids, so a duplicated status row cannot appear
                // twice in the cycle.
                if (!seen.Add(player.OwnerId))
                {
                    continue;
                }

                output.Add(player.OwnerId);
            }
        }

        /// <summary>
        /// Previous is checked first, so pressing both in one frame steps backward.
        /// </summary>
        private int GetSpectateStep()
        {
            if (GameApp.IsControlPressed(AbsorbGame.ControlAction.SpectatePrevious))
            {
                return -1;
            }

            if (GameApp.IsControlPressed(AbsorbGame.ControlAction.SpectateNext))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Host teardown. The monitor stops first so it cannot report a loss during shutdown; the
        /// simulation stops next; then the directory entry is removed and the server disposed. Safe
        /// to call repeatedly.
        /// </summary>
        private void ShutdownHostedServer()
        {
            // Stopping the monitor before unregistering means heartbeats do not race with the
            // unregister request.
            StopMasterMonitor();
            StopHostSimulation();
            // Blocks for up to about 900 ms when a listing exists. Otherwise it returns
            // immediately.
            UnregisterFromDirectory();
            try
            {
                server?.Dispose();
            }
            catch
            {
                // ignored
            }

            // Clearing these lets the event handlers' null checks ignore late events from the
            // disposed server.
            server = null;
            hostSimulation = null;
            hostPendingInputs.Clear();
            hostPendingPowerSelections.Clear();
        }

        /// <summary>
        /// Maps raw disconnect text to short user-facing messages. Blank text becomes a generic
        /// disconnect, ban text is kept verbatim, and long unknown text is cut to 96 characters.
        /// </summary>
        private static string NormalizeConnectionMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Disconnected from server.";
            }

            var normalized = message.Trim();
            // Ban text is kept as-is, so the ban details reach both the popup and the ban handler.
            if (IsBanMessage(normalized))
            {
                return normalized;
            }

            // Socket reset wording (for example "forcibly closed") reads as the server closing the
            // connection.
            if (normalized.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("connection reset", StringComparison.OrdinalIgnoreCase))
            {
                return "The server closed the connection.";
            }

            if (normalized.Contains("actively refused", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("connection refused", StringComparison.OrdinalIgnoreCase))
            {
                return "The server refused the connection.";
            }

            if (normalized.Contains("server is full", StringComparison.OrdinalIgnoreCase))
            {
                return "Server is full. Wait for a free slot and try again.";
            }

            if (normalized.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                return "Connection timed out.";
            }

            if (normalized.Contains("No world updates", StringComparison.OrdinalIgnoreCase))
            {
                return "No world updates were received from the server.";
            }

            // For example, a 120-character message becomes its first 93 characters plus "...", 96
            // in total.
            if (normalized.Length > 96)
            {
                return normalized[..93] + "...";
            }

            return normalized;
        }

        /// <summary>
        /// Ban detection by substring, ignoring case. Any text containing "banned" or "cheat"
        /// counts, including longer words that contain them.
        /// </summary>
        private static bool IsBanMessage(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return text.Contains("banned", StringComparison.OrdinalIgnoreCase)
                || text.Contains("cheat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Canonical mode string: trimmed and lowercase, known aliases mapped, and "rotation:" or
        /// "ranked:" prefixes kept with a sub-mode of ffa or teams. Unknown values pass through
        /// lowercased, and blank gives "ffa".
        /// </summary>
        private static string NormalizeAdvertisedGameMode(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "ffa";
            }

            var mode = value.Trim().ToLowerInvariant();
            // The sub-mode is normalized recursively. For example, "Rotation:Team" becomes
            // "rotation:teams", and "rotation:koth" falls back to "rotation:ffa".
            if (mode.StartsWith("rotation:", StringComparison.Ordinal))
            {
                // The recursion ends after one level, because the suffix is normalized and then
                // restricted to ffa or teams.
                var rotationMode = NormalizeAdvertisedGameMode(mode["rotation:".Length..]);
                if (rotationMode != "ffa" && rotationMode != "teams")
                {
                    rotationMode = "ffa";
                }

                return $"rotation:{rotationMode}";
            }

            if (mode.StartsWith("ranked:", StringComparison.Ordinal))
            {
                var rankedMode = NormalizeAdvertisedGameMode(mode["ranked:".Length..]);
                if (rankedMode != "ffa" && rankedMode != "teams")
                {
                    rankedMode = "ffa";
                }

                return $"ranked:{rankedMode}";
            }

            // Aliases: the free-for-all spellings give "ffa", "team" gives "teams", "rotate" and
            // "rotating" give "rotation"; anything else is returned unchanged.
            return mode switch
            {
                "free_for_all" => "ffa",
                "freeforall" => "ffa",
                "free-for-all" => "ffa",
                "team" => "teams",
                "rotate" => "rotation",
                "rotating" => "rotation",
                "ranked" => "ranked",
                _ => mode
            };
        }

        /// <summary>
        /// Converts an advertised mode into what the simulation runs. Ranked maps to ffa or teams,
        /// while rotation values pass through unchanged.
        /// </summary>
        private static string NormalizeSimulationMode(string value)
        {
            var normalized = NormalizeAdvertisedGameMode(value);
            if (normalized == "ranked")
            {
                return "ffa";
            }

            // For example, "ranked:teams" gives "teams", and "ranked:ffa" or any other suffix
            // gives "ffa".
            if (normalized.StartsWith("ranked:", StringComparison.Ordinal))
            {
                var rankedMode = normalized["ranked:".Length..];
                return rankedMode == "teams" ? "teams" : "ffa";
            }

            return normalized;
        }

        /// <summary>
        /// Mode string for the directory. Ranked and fixed modes report the configured mode, while
        /// rotation lobbies report "rotation:" plus the sub-mode the latest snapshot is playing.
        /// </summary>
        private string BuildDirectoryAdvertisedMode(string currentSnapshotMode)
        {
            var normalizedMode = NormalizeAdvertisedGameMode(gameMode);
            // Ranked lobbies always advertise as ranked, whatever the snapshot says.
            if (normalizedMode == "ranked" || normalizedMode.StartsWith("ranked:", StringComparison.Ordinal))
            {
                return normalizedMode;
            }

            // Only plain "rotation" looks at the snapshot. Anything else, including
            // "rotation:teams", is reported as configured.
            if (!string.Equals(normalizedMode, "rotation", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedMode;
            }

            // For example, a rotation lobby whose snapshot says "teams" advertises
            // "rotation:teams"; a snapshot mode of "rotation" or an unknown mode becomes
            // "rotation:ffa".
            var currentMode = NormalizeSimulationMode(currentSnapshotMode);
            if (currentMode == "rotation")
            {
                currentMode = "ffa";
            }

            if (currentMode != "ffa" && currentMode != "teams")
            {
                currentMode = "ffa";
            }

            return $"rotation:{currentMode}";
        }

        /// <summary>
        /// Reads the volatile advertised mode and normalizes it again for heartbeats and
        /// registration, falling back to the configured mode when it is blank.
        /// </summary>
        private string GetAdvertisedDirectoryMode()
        {
            var normalized = directoryAdvertisedMode;
            // Blank only if nothing has been written, because every writer stores a normalized
            // non-empty string.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = gameMode;
            }

            normalized = normalized.Trim().ToLowerInvariant();
            if (normalized.StartsWith("ranked:", StringComparison.Ordinal))
            {
                var rankedMode = NormalizeAdvertisedGameMode(normalized["ranked:".Length..]);
                if (rankedMode != "ffa" && rankedMode != "teams")
                {
                    rankedMode = "ffa";
                }

                return $"ranked:{rankedMode}";
            }

            if (normalized == "ranked")
            {
                return "ranked";
            }

            if (normalized.StartsWith("rotation:", StringComparison.Ordinal))
            {
                var rotationMode = NormalizeAdvertisedGameMode(normalized["rotation:".Length..]);
                if (rotationMode != "ffa" && rotationMode != "teams")
                {
                    rotationMode = "ffa";
                }

                return $"rotation:{rotationMode}";
            }

            return NormalizeAdvertisedGameMode(normalized);
        }

        /// <summary>
        /// Ages and expires notifications, then compares this snapshot's human and bot lists with
        /// the previous ones to announce joins, leaves and renames. The first call only records who
        /// is present.
        /// </summary>
        private void UpdateJoinNotifications(WorldSnapshot snapshot, int localPlayerId, float dt)
        {
            // Iterates backward so RemoveAt does not skip the next element.
            for (var i = joinNotifications.Count - 1; i >= 0; i--)
            {
                joinNotifications[i].RemainingSeconds -= dt;
                joinNotifications[i].AgeSeconds += dt;
                if (joinNotifications[i].RemainingSeconds <= 0f)
                {
                    joinNotifications.RemoveAt(i);
                }
            }

            // Keyed by owner id. A duplicate id among humans (or among bots) would make
            // ToDictionary throw. Blank names become "Player {id}".
            var currentHumanOwners = snapshot.PlayerStatuses
                .Where(p => !p.IsBot)
                .ToDictionary(p => p.OwnerId, p => string.IsNullOrWhiteSpace(p.Name) ? $"Player {p.OwnerId}" : p.Name);

            var currentBotOwners = snapshot.PlayerStatuses
                .Where(p => p.IsBot)
                .ToDictionary(p => p.OwnerId, p => string.IsNullOrWhiteSpace(p.Name) ? $"Bot {Math.Abs(p.OwnerId)}" : p.Name);

            // Seeding pass: everyone already in the first snapshot is recorded silently, so
            // joining a full server does not produce a burst of "joined" notices.
            if (!ownersInitialized)
            {
                knownOwners.Clear();
                foreach (var pair in currentHumanOwners)
                {
                    knownOwners[pair.Key] = pair.Value;
                }

                knownBotOwners.Clear();
                foreach (var pair in currentBotOwners)
                {
                    knownBotOwners[pair.Key] = pair.Value;
                }
                ownersInitialized = true;
                return;
            }

            // Humans new since the last snapshot, excluding the local player, in ascending id
            // order.
            var added = currentHumanOwners
                .Where(pair => !knownOwners.ContainsKey(pair.Key) && pair.Key != localPlayerId)
                .OrderBy(pair => pair.Key)
                .ToList();
            // Bots gone since the last snapshot, in descending id order. Bot ids may be negative,
            // hence Math.Abs in their default names.
            var removedBots = knownBotOwners
                .Where(pair => !currentBotOwners.ContainsKey(pair.Key))
                .OrderByDescending(pair => pair.Key)
                .Select(pair => string.IsNullOrWhiteSpace(pair.Value) ? $"Bot {Math.Abs(pair.Key)}" : pair.Value)
                .ToList();

            // A human appearing while a bot disappears in the same snapshot is reported as a
            // rename. For example, bot -3 leaving while player 7 joins gives "Bot 3 was renamed to
            // Player 7".
            var pairedChanges = Math.Min(added.Count, removedBots.Count);
            for (var i = 0; i < pairedChanges; i++)
            {
                var previousName = removedBots[i];
                var currentPair = added[i];
                var currentName = string.IsNullOrWhiteSpace(currentPair.Value)
                    ? $"Player {currentPair.Key}"
                    : currentPair.Value;
                AddNotification($"{previousName} was renamed to {currentName}", 5.5f);
            }
            // Humans consumed by a rename pairing are skipped in the "joined" loop below.
            var renamedOwnerIds = added.Take(pairedChanges).Select(pair => pair.Key).ToHashSet();

            // Humans gone since the last snapshot (local player excluded), ascending by id, for
            // the reverse pairing with newly appeared bots.
            var removed = knownOwners
                .Where(pair => !currentHumanOwners.ContainsKey(pair.Key) && pair.Key != localPlayerId)
                .OrderBy(pair => pair.Key)
                .ToList();
            var addedBots = currentBotOwners
                .Where(pair => !knownBotOwners.ContainsKey(pair.Key))
                .OrderByDescending(pair => pair.Key)
                .Select(pair => string.IsNullOrWhiteSpace(pair.Value) ? $"Bot {Math.Abs(pair.Key)}" : pair.Value)
                .ToList();

            // A human leaving while a bot appears is also shown as a rename, from the human's name
            // to the bot's.
            var pairedBotChanges = Math.Min(removed.Count, addedBots.Count);
            var renamedBotOwnerIds = new HashSet<int>();
            for (var i = 0; i < pairedBotChanges; i++)
            {
                var previousPair = removed[i];
                var previousName = string.IsNullOrWhiteSpace(previousPair.Value)
                    ? $"Player {previousPair.Key}"
                    : previousPair.Value;
                var currentName = addedBots[i];
                AddNotification($"{previousName} was renamed to {currentName}", 5.5f);
                renamedBotOwnerIds.Add(previousPair.Key);
            }

            // Any remaining new humans get a plain "joined" notice lasting 5 s.
            foreach (var joined in added)
            {
                if (renamedOwnerIds.Contains(joined.Key))
                {
                    continue;
                }

                var name = string.IsNullOrWhiteSpace(joined.Value) ? $"Player {joined.Key}" : joined.Value;
                AddNotification($"{name} joined", 5f);
            }

            foreach (var left in removed)
            {
                if (renamedBotOwnerIds.Contains(left.Key))
                {
                    continue;
                }

                var name = string.IsNullOrWhiteSpace(left.Value) ? $"Player {left.Key}" : left.Value;
                AddNotification($"{name} left", 5f);
            }

            // The known maps are replaced with the current lists, so the next call compares
            // against this snapshot.
            knownOwners.Clear();
            foreach (var pair in currentHumanOwners)
            {
                knownOwners[pair.Key] = pair.Value;
            }

            knownBotOwners.Clear();
            foreach (var pair in currentBotOwners)
            {
                knownBotOwners[pair.Key] = pair.Value;
            }

            // Keeps only the newest six notices after this update. AddNotification allows up to
            // eight between updates.
            if (joinNotifications.Count > 6)
            {
                joinNotifications.RemoveRange(0, joinNotifications.Count - 6);
            }
        }

        /// <summary>
        /// Turns new kill events into notices, in event-id order. When the local player is the
        /// victim, it also sets the respawn banner.
        /// </summary>
        private void UpdateKillFeedFromSnapshot(WorldSnapshot snapshot, int localPlayerId)
        {
            if (snapshot.KillEvents.Count == 0)
            {
                return;
            }

            // Sorted so that `lastProcessedKillEventId` only grows and events arriving out of
            // order are still shown once.
            var events = snapshot.KillEvents.OrderBy(e => e.EventId);
            foreach (var kill in events)
            {
                // Events already shown are skipped, so snapshots repeating recent kills do not
                // duplicate notices.
                if (kill.EventId <= lastProcessedKillEventId)
                {
                    continue;
                }

                lastProcessedKillEventId = kill.EventId;
                var killerName = string.IsNullOrWhiteSpace(kill.KillerName) ? $"Player {kill.KillerOwnerId}" : kill.KillerName;
                var victimName = string.IsNullOrWhiteSpace(kill.VictimName) ? $"Player {kill.VictimOwnerId}" : kill.VictimName;
                AddNotification($"{victimName} killed by {killerName}", 6.0f);

                // In teams mode a death leads to spectating rather than respawning, so the banner
                // wording differs by mode.
                if (kill.VictimOwnerId == localPlayerId)
                {
                    var teamsMode = string.Equals(snapshot.GameMode, "teams", StringComparison.OrdinalIgnoreCase);
                    respawnInfoText = teamsMode
                        ? "Spectating"
                        : $"Killed by {killerName}. Respawning...";
                    // The banner stays 2.8 s, but teams spectating in Update then overrides it
                    // each frame.
                    respawnInfoSeconds = 2.8f;
                    respawnShowSpectateControls = false;
                }
            }
        }

        /// <summary>
        /// Appends a notice with a fresh age, used for the slide-in animation.
        /// </summary>
        private void AddNotification(string text, float seconds)
        {
            joinNotifications.Add(new JoinNotification
            {
                Text = text,
                RemainingSeconds = seconds,
                AgeSeconds = 0f
            });

            // Caps the list at eight by dropping the oldest entries from the front.
            if (joinNotifications.Count > 8)
            {
                joinNotifications.RemoveRange(0, joinNotifications.Count - 8);
            }
        }

        /// <summary>
        /// Draws notices stacked upward from the bottom-right corner, newest at the bottom, each
        /// sliding in and fading toward a minimum opacity.
        /// </summary>
        private void DrawJoinNotifications(GraphicsDrawer batch)
        {
            if (joinNotifications.Count == 0 || GameApp.UiFont == null)
            {
                return;
            }

            var font = GameApp.MonoFont ?? GameApp.UiFont;
            var textSize = 16;
            var startY = GameApp.ScreenHeight - 28;
            var rightMargin = 18;
            var rowHeight = 30;
            // Iterates newest first, so `rows` is 0 for the newest entry, which sits at the
            // bottom.
            for (var i = joinNotifications.Count - 1; i >= 0; i--)
            {
                var item = joinNotifications[i];
                var rows = joinNotifications.Count - 1 - i;

                // Opacity is 235 while at least 1.1 s remains, then scales down to a floor of 45%.
                // For example, 0.55 s left gives 235 * 0.5 = 117.
                var alpha = (int)(235f * Math.Clamp(item.RemainingSeconds / 1.1f, 0.45f, 1f));
                // Starts 12 px below its slot and slides up over 0.24 s. At age 0.12 s the offset
                // is 6 px.
                var slideOffset = (1f - MathF.Min(1f, item.AgeSeconds / 0.24f)) * 12f;
                var y = (int)(startY - rows * rowHeight + slideOffset);
                var text = item.Text;
                var textWidth = Math.Max(1f, font.MeasureString(text, (uint)textSize).X);
                var textHeight = Math.Max(1f, font.MeasureString(text, (uint)textSize).Y);
                // Width is text plus 22 px, clamped between 140 px and the screen width minus 44
                // px.
                var width = Math.Clamp((int)MathF.Ceiling(textWidth + 22f), 140, GameApp.ScreenWidth - 44);
                var height = Math.Max(22, (int)MathF.Ceiling(textHeight + 8f));
                var x = GameApp.ScreenWidth - rightMargin - width;
                var topY = y - 2;
                // Kill notices are recognized by their "killed by" text and get a pink background
                // instead of blue.
                var bg = text.Contains("killed by", StringComparison.OrdinalIgnoreCase)
                    ? new Color(245, 223, 228, 166)
                    : new Color(222, 233, 246, 162);
                var textColor = new Color(67, 80, 98, alpha);
                var rect = new Rectangle(x, topY, width, height);
                batch.DrawRectangleRounded(rect, 6f, bg.WithAlpha((byte)Math.Min(220, alpha)));
                var textX = rect.X + 10f;
                var textY = rect.Y + (rect.Height - textHeight) * 0.32f;
                batch.DrawString(text, font, textSize, new Vector2(textX, textY), textColor);
            }
        }

        /// <summary>
        /// Draws the top-center respawn or spectate banner while its timer runs, plus previous and
        /// next spectate hints at the bottom when a target exists.
        /// </summary>
        private void DrawRespawnInfo(GraphicsDrawer batch)
        {
            if (respawnInfoSeconds <= 0f || GameApp.UiFont == null || string.IsNullOrWhiteSpace(respawnInfoText))
            {
                return;
            }

            var font = GameApp.UiFont;
            var textSize = 20;
            // Long names are clipped with "...", so the banner never exceeds the screen width
            // minus 72 px.
            var text = FitTextByWidth(font, respawnInfoText, textSize, GameApp.ScreenWidth - 72f);
            var hasSpectateControls = respawnShowSpectateControls;
            var textWidth = Math.Max(1f, font.MeasureString(text, (uint)textSize).X);
            var width = Math.Clamp((int)MathF.Ceiling(textWidth + 34f), 260, GameApp.ScreenWidth - 36);
            var height = 38;
            var x = (GameApp.ScreenWidth - width) / 2;
            var y = 18;
            var rect = new Rectangle(x, y, width, height);
            batch.DrawRectangleRounded(rect, 8f, new Color(236, 243, 252, 186));
            var textX = rect.X + (rect.Width - textWidth) * 0.5f;
            var textY = rect.Y + 7f;
            batch.DrawString(text, font, textSize, new Vector2(textX, textY), new Color(74, 86, 103, 255));

            // Hints appear only while a spectate target is set, showing both the key and the
            // controller binding for each direction.
            if (hasSpectateControls)
            {
                var hintSize = 16;
                var prevLabel = GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.SpectatePrevious);
                var nextLabel = GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.SpectateNext);
                var prevController = GameApp.GetControllerBinding(AbsorbGame.ControlAction.SpectatePrevious);
                var nextController = GameApp.GetControllerBinding(AbsorbGame.ControlAction.SpectateNext);
                var prevAction = "Prev";
                var nextAction = "Next";
                var hintColor = Color.Black;
                var prevWidth = Math.Max(70f, font.MeasureString(prevAction, (uint)hintSize).X + font.MeasureString(prevLabel, (uint)hintSize).X + 52f);
                var nextWidth = Math.Max(70f, font.MeasureString(nextAction, (uint)hintSize).X + font.MeasureString(nextLabel, (uint)hintSize).X + 52f);
                var separatorWidth = 14f;
                var hintsWidth = prevWidth + separatorWidth + nextWidth;
                var hintRectWidth = Math.Clamp((int)MathF.Ceiling(hintsWidth + 24f), 300, GameApp.ScreenWidth - 30);
                var hintRectHeight = 36;
                var hintRectX = (GameApp.ScreenWidth - hintRectWidth) / 2;
                var hintRectY = GameApp.ScreenHeight - hintRectHeight - 16;
                var hintRect = new Rectangle(hintRectX, hintRectY, hintRectWidth, hintRectHeight);
                batch.DrawRectangleRounded(hintRect, 8f, new Color(236, 243, 252, 186));

                var hintX = hintRect.X + (hintRect.Width - hintsWidth) * 0.5f;
                var hintYText = hintRect.Y + 5f;
                // DrawInputHint returns the x after the drawn hint, so the "Next" hint follows
                // "Prev" with a 14 px gap.
                hintX = GameApp.DrawInputHint(batch, font, hintX, hintYText, prevLabel, prevController, prevAction, hintColor, hintSize);
                _ = GameApp.DrawInputHint(batch, font, hintX + separatorWidth, hintYText, nextLabel, nextController, nextAction, hintColor, hintSize);
            }
        }

        /// <summary>
        /// Draws a centered top banner with the display label of the current mode.
        /// </summary>
        private void DrawCurrentModeBanner(GraphicsDrawer batch, string snapshotMode)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            // Ranked lobbies always show "Ranked". Other modes show Free for all or Teams.
            var label = GetModeDisplayLabel(snapshotMode);
            var textSize = 20;
            var font = GameApp.UiFont;
            var textWidth = Math.Max(1f, font.MeasureString(label, (uint)textSize).X);
            var width = Math.Clamp((int)MathF.Ceiling(textWidth + 34f), 240, GameApp.ScreenWidth - 36);
            var height = 38;
            var x = (GameApp.ScreenWidth - width) / 2;
            var y = 20;
            var rect = new Rectangle(x, y, width, height);
            batch.DrawRectangleRounded(rect, 8f, new Color(236, 243, 252, 186));

            var textX = rect.X + (rect.Width - textWidth) * 0.5f;
            var textY = rect.Y + 7f;
            batch.DrawString(label, font, textSize, new Vector2(textX, textY), new Color(74, 86, 103, 255));
        }

        /// <summary>
        /// Human-readable mode. A ranked lobby configuration overrides the snapshot; rotation
        /// prefixes are stripped; anything unrecognized shows as Free for all.
        /// </summary>
        private string GetModeDisplayLabel(string modeValue)
        {
            // Normalization turns ranked snapshot values into ffa or teams, and leaves
            // "rotation:teams" for the prefix strip below.
            var mode = NormalizeSimulationMode(modeValue);
            var advertisedMode = NormalizeAdvertisedGameMode(gameMode);
            // Uses the scene's configured mode, not the snapshot's, since a ranked snapshot may
            // report its underlying mode.
            if (advertisedMode == "ranked" || advertisedMode.StartsWith("ranked:", StringComparison.Ordinal))
            {
                return "Ranked";
            }

            // For example, "rotation:teams" becomes "teams". Plain "rotation" has no suffix and
            // falls to the default label.
            if (mode.StartsWith("rotation:", StringComparison.Ordinal))
            {
                mode = mode["rotation:".Length..];
            }

            // Only "teams" produces "Teams"; every other value, including plain "rotation", reads
            // "Free for all".
            return mode switch
            {
                "ffa" => "Free for all",
                "teams" => "Teams",
                _ => "Free for all"
            };
        }

        /// <summary>
        /// Draws the optional top-left network panel: ping, latency and jitter pills, queue and
        /// timing lines, and a shared-scale graph of recent samples.
        /// </summary>
        private void DrawNetworkStatsOverlay(GraphicsDrawer batch, WorldSnapshot snapshot, int localPlayerId)
        {
            if (!GameApp.ConfiguredNetworkStats || GameApp.UiFont == null)
            {
                return;
            }

            // UI scale relative to 1366x768, clamped to 0.72..1.08. At 1920x1080 the raw 1.405 is
            // clamped to 1.08.
            var ui = Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.08f);
            var font = GameApp.MonoFont ?? GameApp.UiFont;
            if (font == null)
            {
                return;
            }

            // Values read 0 if the client has already gone.
            var ping = client?.PingMs ?? 0f;
            var latency = client?.LatencyMs ?? 0f;
            var jitter = client?.JitterMs ?? 0f;
            var headerSize = Math.Clamp((int)MathF.Round(14f * ui), 12, 14);
            var metricSize = Math.Clamp((int)MathF.Round(13f * ui), 11, 13);
            var header = "NETWORK";
            var pingText = $"Ping {ping:0} ms";
            var latencyText = $"Latency {latency:0} ms";
            var jitterText = $"Jitter {jitter:0.0} ms";
            var queueLine = $"Queue {debugPendingSnapshots}  Consume {debugConsumedSnapshots}  Interp {debugInterpolationSteps}";
            var timingLine = $"dt {debugFrameDtMs:0.0}ms  max {debugMaxFrameDtMs:0.0}ms  HC/s {debugHardCatchupPerSecond}  Spike/s {debugSpikeFramesPerSecond}  NoSnap/s {debugNoSnapshotPerSecond}";
            var metricPad = 8f;
            var metricGap = 8f;
            var metricHeight = MathF.Round(20f * ui);

            var pingPillWidth = Math.Max(78f, font.MeasureString(pingText, (uint)metricSize).X + metricPad * 2f);
            var latencyPillWidth = Math.Max(92f, font.MeasureString(latencyText, (uint)metricSize).X + metricPad * 2f);
            var jitterPillWidth = Math.Max(92f, font.MeasureString(jitterText, (uint)metricSize).X + metricPad * 2f);
            var pillRowWidth = pingPillWidth + latencyPillWidth + jitterPillWidth + metricGap * 2f;

            var detailLineWidth = Math.Max(
                font.MeasureString(queueLine, (uint)metricSize).X,
                font.MeasureString(timingLine, (uint)metricSize).X);
            // Panel width is the widest of the header, the pill row and the two detail lines, plus
            // padding, and at least 320 px.
            var panelWidth = MathF.Max(320f, MathF.Max(font.MeasureString(header, (uint)headerSize).X + 20f, Math.Max(pillRowWidth + 20f, detailLineWidth + 20f)));
            // Height is 166 px scaled and clamped to 144..188, so the graph gets whatever space
            // remains below the text.
            var panelHeight = Math.Clamp((int)MathF.Round(166f * ui), 144, 188);

            var panel = new Rectangle(12, 12, (int)MathF.Ceiling(panelWidth), panelHeight);
            batch.DrawRectangleRounded(panel, 8f, new Color(17, 26, 39, 51));

            var x = panel.X + 10f;
            var y = panel.Y + 6f;
            var dim = new Color(204, 223, 246, 255);
            batch.DrawString(header, font, headerSize, new Vector2(x, y), dim);
            var rowY = y + headerSize + 6f;

            var pingPillX = x;
            var pingPillRect = new Rectangle((int)MathF.Round(pingPillX), (int)MathF.Round(rowY), (int)MathF.Round(pingPillWidth), (int)MathF.Round(metricHeight));
            batch.DrawRectangleRounded(pingPillRect, 6f, new Color(68, 144, 224, 70));
            batch.DrawString(pingText, font, metricSize, new Vector2(pingPillRect.X + metricPad, pingPillRect.Y + 3f), new Color(226, 242, 255, 255));

            var latencyPillX = pingPillX + pingPillWidth + metricGap;
            var latencyPillRect = new Rectangle((int)MathF.Round(latencyPillX), (int)MathF.Round(rowY), (int)MathF.Round(latencyPillWidth), (int)MathF.Round(metricHeight));
            batch.DrawRectangleRounded(latencyPillRect, 6f, new Color(90, 162, 126, 70));
            batch.DrawString(latencyText, font, metricSize, new Vector2(latencyPillRect.X + metricPad, latencyPillRect.Y + 3f), new Color(229, 250, 237, 255));

            var jitterPillX = latencyPillX + latencyPillWidth + metricGap;
            var jitterPillRect = new Rectangle((int)MathF.Round(jitterPillX), (int)MathF.Round(rowY), (int)MathF.Round(jitterPillWidth), (int)MathF.Round(metricHeight));
            batch.DrawRectangleRounded(jitterPillRect, 6f, new Color(174, 124, 210, 70));
            batch.DrawString(jitterText, font, metricSize, new Vector2(jitterPillRect.X + metricPad, jitterPillRect.Y + 3f), new Color(246, 232, 255, 255));

            var queueLineY = rowY + metricHeight + 6f;
            var timingLineY = queueLineY + metricSize + 2f;
            batch.DrawString(queueLine, font, metricSize, new Vector2(x, queueLineY), new Color(203, 222, 244, 255));
            batch.DrawString(timingLine, font, metricSize, new Vector2(x, timingLineY), new Color(178, 205, 232, 255));

            // The graph fills the rest of the panel, at least 120 by 30 px.
            var graphTop = timingLineY + metricSize + 4f;
            // If the text grows past the panel, the 30 px minimum lets the graph run past the
            // panel bottom rather than vanish.
            var graphRect = new Rectangle(panel.X + 10, (int)MathF.Round(graphTop), Math.Max(120, panel.Width - 20), Math.Max(30, panel.Bottom - (int)MathF.Round(graphTop) - 8));
            batch.DrawRectangleRounded(graphRect, 5f, new Color(9, 15, 24, 118));
            // All three lines share one vertical scale, computed inside DrawNetworkGraphLine from
            // all three series.
            DrawNetworkGraphLine(batch, graphRect, pingHistory, new Color(110, 176, 241, 230));
            DrawNetworkGraphLine(batch, graphRect, latencyHistory, new Color(126, 196, 154, 230));
            DrawNetworkGraphLine(batch, graphRect, jitterHistory, new Color(200, 154, 232, 230));
        }

        /// <summary>
        /// Adds at most one sample per call once 0.12 s has gathered, so graph density does not
        /// depend on frame rate.
        /// </summary>
        private void UpdateNetworkGraphHistory(float dt)
        {
            networkGraphSampleAccumulator += Math.Max(0f, dt);
            if (networkGraphSampleAccumulator < NetworkGraphSampleInterval)
            {
                return;
            }

            // Drains every whole interval but records one sample. For example, dt 0.3 s leaves
            // 0.06 s and adds a single point.
            while (networkGraphSampleAccumulator >= NetworkGraphSampleInterval)
            {
                networkGraphSampleAccumulator -= NetworkGraphSampleInterval;
            }

            // Negative readings are floored at zero, so the graph never draws below its baseline.
            var ping = Math.Max(0f, client?.PingMs ?? 0f);
            var latency = Math.Max(0f, client?.LatencyMs ?? 0f);
            var jitter = Math.Max(0f, client?.JitterMs ?? 0f);
            AddNetworkGraphSample(pingHistory, ping);
            AddNetworkGraphSample(latencyHistory, latency);
            AddNetworkGraphSample(jitterHistory, jitter);
        }

        /// <summary>
        /// Moves every cell and virus in place by velocity times dt, with dt clamped to 0..1/60 s
        /// and positions clamped to 0..world size. A world size under 1 is treated as 1.
        /// </summary>
        private static void ApplySnapshotGapFill(WorldSnapshot snapshot, float dt)
        {
            // For example, dt 0.05 s becomes 0.0167 s, so a cell at Vx 300 moves 5 units instead
            // of 15.
            var clampedDt = Math.Clamp(dt, 0f, SnapshotGapFillMaxStepSeconds);
            if (clampedDt <= 0f)
            {
                return;
            }

            // World bounds come from the snapshot itself, so extrapolated cells stay inside the
            // map the server reported.
            var maxX = Math.Max(1f, snapshot.WorldWidth);
            var maxY = Math.Max(1f, snapshot.WorldHeight);
            for (var i = 0; i < snapshot.Cells.Count; i++)
            {
                var cell = snapshot.Cells[i];
                cell.X = Math.Clamp(cell.X + cell.Vx * clampedDt, 0f, maxX);
                cell.Y = Math.Clamp(cell.Y + cell.Vy * clampedDt, 0f, maxY);
                // Each modified element is written back to the list, so the change is visible when
                // the list is read again.
                snapshot.Cells[i] = cell;
            }

            for (var i = 0; i < snapshot.Viruses.Count; i++)
            {
                var virus = snapshot.Viruses[i];
                virus.X = Math.Clamp(virus.X + virus.Vx * clampedDt, 0f, maxX);
                virus.Y = Math.Clamp(virus.Y + virus.Vy * clampedDt, 0f, maxY);
                snapshot.Viruses[i] = virus;
            }
        }

        /// <summary>
        /// Appends a sample and drops the oldest once the series exceeds 70 entries.
        /// </summary>
        private static void AddNetworkGraphSample(List<float> series, float value)
        {
            series.Add(value);
            if (series.Count > NetworkGraphMaxSamples)
            {
                series.RemoveAt(0);
            }
        }

        /// <summary>
        /// Draws one series as a polyline across the rectangle. The vertical scale is shared with
        /// the other two series, so their heights can be compared.
        /// </summary>
        private void DrawNetworkGraphLine(GraphicsDrawer batch, Rectangle rect, IReadOnlyList<float> series, Color color)
        {
            if (series.Count < 2)
            {
                return;
            }

            // The scale starts at 10 ms and grows to the largest value in any series, so a small
            // series is not stretched to full height.
            var maxValue = 10f;
            foreach (var value in pingHistory) maxValue = Math.Max(maxValue, value);
            foreach (var value in latencyHistory) maxValue = Math.Max(maxValue, value);
            foreach (var value in jitterHistory) maxValue = Math.Max(maxValue, value);
            // 12% headroom, clamped to 12..400 ms. For example, a 100 ms peak gives a 112 ms
            // scale; values above 400 are pinned to the top.
            maxValue = Math.Clamp(maxValue * 1.12f, 12f, 400f);

            var left = rect.X + 2f;
            var right = rect.Right - 2f;
            var top = rect.Y + 2f;
            var bottom = rect.Bottom - 2f;
            // Points are evenly spaced, so 70 samples use 69 segments across the width.
            var denominator = Math.Max(1, series.Count - 1);
            for (var i = 1; i < series.Count; i++)
            {
                var ratioPrev = (i - 1) / (float)denominator;
                var ratioCurr = i / (float)denominator;
                var x0 = left + (right - left) * ratioPrev;
                var x1 = left + (right - left) * ratioCurr;

                var v0 = Math.Clamp(series[i - 1] / maxValue, 0f, 1f);
                var v1 = Math.Clamp(series[i] / maxValue, 0f, 1f);
                // Screen y grows downward, so larger values are drawn closer to the top.
                var y0 = bottom - (bottom - top) * v0;
                var y1 = bottom - (bottom - top) * v1;
                batch.DrawLine(new Vector2(x0, y0), new Vector2(x1, y1), color, 1.65f);
            }
        }

        /// <summary>
        /// True when the local human must choose a power: selection is active, the simulation mode
        /// is teams, their team is the selecting team, and they have no power or are flagged as
        /// needing one.
        /// </summary>
        private bool RequiresTeamPowerSelection(WorldSnapshot snapshot, int localOwnerId)
        {
            if (snapshot == null)
            {
                return false;
            }

            if (!snapshot.TeamPowerSelectionActive)
            {
                return false;
            }

            // Normalized, so ranked teams lobbies (for example "ranked:teams") also get the
            // selection popup.
            if (!string.Equals(NormalizeSimulationMode(snapshot.GameMode), "teams", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Bots and players missing from the statuses never get the popup.
            var localPlayer = snapshot.PlayerStatuses.FirstOrDefault(p => p.OwnerId == localOwnerId);
            if (localPlayer == null || localPlayer.IsBot)
            {
                return false;
            }

            // Only the team named by PowerTeamIndex chooses. Members of the other team play on
            // without the popup.
            if (localPlayer.TeamIndex != snapshot.PowerTeamIndex)
            {
                return false;
            }

            // A player who already holds a power is still asked when the server sets
            // NeedsPowerSelection.
            return localPlayer.NeedsPowerSelection || localPlayer.TeamPower == (byte)AbsorbSimulation.TeamPowerKind.None;
        }

        /// <summary>
        /// Builds the popup rows: three claimable powers in fixed order, each marked selectable or
        /// claimed, then a "No Power" row that is always selectable.
        /// </summary>
        private List<TeamPowerOption> BuildTeamPowerOptions(WorldSnapshot snapshot, int localOwnerId)
        {
            var options = new List<TeamPowerOption>(4);
            var orderedPowers = new[]
            {
                AbsorbSimulation.TeamPowerKind.Classic,
                AbsorbSimulation.TeamPowerKind.Cancer,
                AbsorbSimulation.TeamPowerKind.Leech
            };

            foreach (var kind in orderedPowers)
            {
                // Takes the first claim record for each power. With no claim, the owner is 0 and
                // the power is free.
                var claim = snapshot.TeamPowerChoices.FirstOrDefault(c => c.PowerKind == (byte)kind);
                var claimedBy = claim?.OwnerId ?? 0;
                var claimedByName = claim?.OwnerName ?? string.Empty;
                // A power claimed by the local player stays selectable, so re-confirming your own
                // pick is allowed.
                var selectable = claimedBy == 0 || claimedBy == localOwnerId;
                options.Add(new TeamPowerOption(kind, GetTeamPowerLabel(kind), selectable, claimedBy, claimedByName));
            }

            // The final row lets a player start without a power; Back does the same.
            options.Add(new TeamPowerOption(AbsorbSimulation.TeamPowerKind.None, "No Power", true, 0, string.Empty));
            return options;
        }

        /// <summary>
        /// Moves the highlight with vertical navigation and, on confirm, either shows who holds a
        /// claimed power or queues the chosen power to send with the next input packet.
        /// </summary>
        private void HandleTeamPowerSelectionInput(WorldSnapshot snapshot, int localOwnerId)
        {
            var options = BuildTeamPowerOptions(snapshot, localOwnerId);
            if (options.Count == 0)
            {
                return;
            }

            // Clamped in case the option count changed between frames.
            teamPowerSelectedIndex = Math.Clamp(teamPowerSelectedIndex, 0, options.Count - 1);
            // Returns a step only on a new push, using the stored previous stick and POV values.
            var navStep = GameApp.GetUiVerticalNavigationStep(ref teamPowerPrevNavStickY, ref teamPowerPrevNavPovY);
            if (navStep != 0)
            {
                var count = options.Count;
                // Wraps around: with 4 options, moving down from index 3 returns to 0.
                teamPowerSelectedIndex = (teamPowerSelectedIndex + navStep + count) % count;
                GameApp.PlayUiNavigateSound();
            }

            if (!GameApp.UiConfirmPressed())
            {
                return;
            }

            // Confirm is read only after navigation, so a press in the same frame applies to the
            // newly highlighted row.
            var selectedOption = options[teamPowerSelectedIndex];
            // A power held by someone else is refused on the client with a message, and nothing is
            // sent.
            if (!selectedOption.Selectable)
            {
                var ownerDisplayName = string.IsNullOrWhiteSpace(selectedOption.OwnerName)
                    ? $"Player {selectedOption.OwnerId}"
                    : selectedOption.OwnerName;
                teamPowerStatusText = $"{selectedOption.Label} is already used by {ownerDisplayName}.";
                teamPowerStatusSeconds = 2.2f;
                GameApp.PlayUiNavigateSound();
                return;
            }

            // Queued here and sent later in the same Update, because the submit flag forces an
            // immediate input send.
            pendingPowerSelectionToSend = selectedOption.Kind;
            pendingPowerSelectionSubmit = true;
            teamPowerStatusText = selectedOption.Kind == AbsorbSimulation.TeamPowerKind.None
                ? "No power selected."
                : $"{selectedOption.Label} selected.";
            teamPowerStatusSeconds = 1.8f;
            GameApp.PlayUiConfirmSound();
        }

        /// <summary>
        /// Draws the dimmed full-screen power popup: title, one row per option with its status, the
        /// current Rift holder, a transient status line and footer hints.
        /// </summary>
        private void DrawTeamPowerSelectionOverlay(GraphicsDrawer batch, WorldSnapshot snapshot, int localOwnerId)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }
            var options = BuildTeamPowerOptions(snapshot, localOwnerId);
            if (options.Count == 0)
            {
                return;
            }

            // Clamped again, because Draw can run before Update has handled a change in the option
            // list.
            teamPowerSelectedIndex = Math.Clamp(teamPowerSelectedIndex, 0, options.Count - 1);

            // Popup size adapts to the screen within the given minimums and margins.
            var popupRect = BuildResponsivePopupRect(
                640f,
                430f,
                minWidth: 420f,
                minHeight: 300f,
                horizontalMargin: 24f,
                topMargin: 30f,
                bottomReserve: 90f);

            // Dims the whole screen, including the HUD drawn earlier in this batch.
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, 138));
            DrawPopupPanelBackground(batch, popupRect, cornerRadius: 12f, fillAlpha: 200, shadowAlpha: 92);

            var titleSize = 38;
            var subtitleSize = 20;
            batch.DrawString("Team Power Select", GameApp.TitleFont ?? GameApp.UiFont, titleSize, new Vector2(popupRect.X + 24, popupRect.Y + 22), new Color(47, 61, 79, 255));
            batch.DrawString("Only one player per power. Rift is assigned to a random opponent.", GameApp.UiFont, subtitleSize, new Vector2(popupRect.X + 24, popupRect.Y + 74), new Color(89, 103, 122, 255));

            var rowY = popupRect.Y + 118;
            var rowHeight = 54;
            var rowGap = 8;
            var rowWidth = popupRect.Width - 48;
            // Rows are 54 px tall with 8 px gaps, starting 118 px below the popup top.
            for (var i = 0; i < options.Count; i++)
            {
                var option = options[i];
                var isSelected = i == teamPowerSelectedIndex;
                var rowRect = new Rectangle(popupRect.X + 24, rowY + i * (rowHeight + rowGap), rowWidth, rowHeight);
                var backgroundColor = isSelected
                    ? new Color(113, 162, 224, 188)
                    : new Color(232, 239, 248, 222);
                // The claimed style overrides the highlight, so a claimed power looks unavailable
                // even while selected.
                if (!option.Selectable)
                {
                    backgroundColor = new Color(206, 216, 228, 210);
                }

                batch.DrawRectangleRounded(rowRect, 9f, backgroundColor);
                var rowLabel = option.Label;
                var infoText = string.Empty;
                if (!option.Selectable)
                {
                    var ownerDisplayName = string.IsNullOrWhiteSpace(option.OwnerName)
                        ? $"Player {option.OwnerId}"
                        : option.OwnerName;
                    infoText = $"Used by {ownerDisplayName}";
                }
                else if (option.Kind == AbsorbSimulation.TeamPowerKind.None)
                {
                    infoText = "Start without power";
                }
                else
                {
                    infoText = "Available";
                }

                var labelSize = 24;
                batch.DrawString(rowLabel, GameApp.UiFont, labelSize, new Vector2(rowRect.X + 16, rowRect.Y + 13), new Color(43, 57, 77, 255));
                var infoSize = 18;
                var infoWidth = Math.Max(1f, GameApp.UiFont.MeasureString(infoText, (uint)infoSize).X);
                batch.DrawString(infoText, GameApp.UiFont, infoSize, new Vector2(rowRect.Right - infoWidth - 14f, rowRect.Y + 17), new Color(77, 91, 111, 255));
            }

            // Rift has no row; the server assigns it. Its holder is shown only once a claim with a
            // nonzero owner exists.
            var riftClaim = snapshot.TeamPowerChoices.FirstOrDefault(c => c.PowerKind == (byte)AbsorbSimulation.TeamPowerKind.Rift);
            if (riftClaim != null && riftClaim.OwnerId != 0)
            {
                var riftOwner = string.IsNullOrWhiteSpace(riftClaim.OwnerName)
                    ? $"Player {riftClaim.OwnerId}"
                    : riftClaim.OwnerName;
                var riftText = $"Rift power holder: {riftOwner}";
                batch.DrawString(riftText, GameApp.UiFont, 18, new Vector2(popupRect.X + 24, popupRect.Bottom - 72), new Color(83, 97, 115, 255));
            }

            // The status line shows only while its timer, counted down in Update, is still
            // running.
            if (teamPowerStatusSeconds > 0f && !string.IsNullOrWhiteSpace(teamPowerStatusText))
            {
                batch.DrawString(teamPowerStatusText, GameApp.UiFont, 18, new Vector2(popupRect.X + 24, popupRect.Bottom - 48), new Color(54, 84, 130, 255));
            }

            // Footer labels match the input handling: confirm selects, back submits No Power.
            DrawPopupFooterHints(
                batch,
                popupRect,
                confirmLabel: "Select",
                backLabel: "No Power",
                includeNavigationHint: true);
        }

        /// <summary>
        /// Display names for each power; None and any unknown value read "No Power".
        /// </summary>
        private static string GetTeamPowerLabel(AbsorbSimulation.TeamPowerKind kind)
        {
            return kind switch
            {
                AbsorbSimulation.TeamPowerKind.Classic => "Classic Pulse",
                AbsorbSimulation.TeamPowerKind.Cancer => "Cancer Burst",
                AbsorbSimulation.TeamPowerKind.Leech => "Leech Drain",
                AbsorbSimulation.TeamPowerKind.Rift => "Rift Warp",
                _ => "No Power"
            };
        }

        /// <summary>
        /// When the round has ended, draws a centered card with the winner text and a restart
        /// countdown including the mode label.
        /// </summary>
        private void DrawRoundEndOverlay(GraphicsDrawer batch, WorldSnapshot snapshot)
        {
            if (!snapshot.RoundEnded || GameApp.UiFont == null)
            {
                return;
            }

            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(8, 12, 18, 72));
            // The card is a fixed 520x170 px, centered on the screen.
            var card = new Rectangle((GameApp.ScreenWidth - 520) / 2, (GameApp.ScreenHeight - 170) / 2, 520, 170);
            batch.DrawRectangleRounded(card, 10f, new Color(236, 243, 252, 228));
            batch.DrawRectangleRounded(card, 10f, new Color(168, 183, 202, 210), false, 2f);

            var title = string.IsNullOrWhiteSpace(snapshot.RoundWinnerText) ? "Round Complete" : snapshot.RoundWinnerText;
            // Rounded up, so 2.1 s shows as "3s". Negative values show "0s".
            var countdown = $"Restarting in {Math.Max(0, (int)MathF.Ceiling(snapshot.RoundRestartSecondsRemaining))}s";
            var modeLabel = GetModeDisplayLabel(snapshot.GameMode);
            countdown = $"{countdown} - Mode: {modeLabel}";
            countdown = FitTextByWidth(GameApp.UiFont, countdown, 20, card.Width - 52f);
            batch.DrawString(title, GameApp.TitleFont ?? GameApp.UiFont, 34, new Vector2(card.X + 26, card.Y + 30), new Color(60, 74, 92, 255));
            batch.DrawString(countdown, GameApp.UiFont, 20, new Vector2(card.X + 26, card.Y + 88), new Color(88, 101, 118, 255));
        }

        /// <summary>
        /// Grants the ranked reward once per round, on the first snapshot that shows the round
        /// ended. Rounds are tracked by RoundNumber, and results come from per-owner cell mass.
        /// </summary>
        private void HandleRankedRoundOutcome(WorldSnapshot snapshot, int localOwnerId)
        {
            // Ignored for non-ranked lobbies and for invalid local ids (0 or below).
            if (snapshot == null || localOwnerId <= 0 || !IsRankedMatch())
            {
                return;
            }

            // A new round number re-arms processing, so each round can give one reward.
            if (lastRankedRoundNumber != snapshot.RoundNumber)
            {
                lastRankedRoundNumber = snapshot.RoundNumber;
                lastRankedRoundProcessed = false;
            }

            // Nothing happens until the round ends, and nothing more after the reward has been
            // applied.
            if (!snapshot.RoundEnded || lastRankedRoundProcessed)
            {
                return;
            }

            if (!TryGetRankedWinner(snapshot, localOwnerId, out var won, out var draw))
            {
                return;
            }

            // The game applies the reward and returns the coin change, shown as +N for a win and
            // as-is for a loss.
            var reward = GameApp.ApplyRankedMatchResult(won, draw);
            var message = draw
                ? "Match result: Draw (no coin change)"
                : won
                    ? $"Match result: Victory (+{reward} coins)"
                    : $"Match result: Defeat ({reward} coins)";
            GameApp.NotifyInfo("Ranked", message, 4.8f, NotificationAnchor.TopCenter, NotificationAnimationStyle.Slide);
            // Set only after a reward; a round with no cells can be retried on later snapshots.
            lastRankedRoundProcessed = true;
        }

        /// <summary>
        /// Decides the result from total cell mass per owner at round end. Leaders within 0.01 mass
        /// are a draw; otherwise the local player wins only as the single leader. Returns false
        /// when there are no cells.
        /// </summary>
        private static bool TryGetRankedWinner(WorldSnapshot snapshot, int localOwnerId, out bool won, out bool draw)
        {
            won = false;
            draw = false;

            if (snapshot.Cells.Count == 0)
            {
                return false;
            }

            // Sums mass over every owner, bots included. For example, cells of 120 and 80 for
            // owner 4 give 200.
            var massByOwner = snapshot.Cells
                .GroupBy(c => c.OwnerId)
                .ToDictionary(g => g.Key, g => g.Sum(c => c.Mass));

            if (massByOwner.Count == 0)
            {
                return false;
            }

            var maxMass = massByOwner.Values.Max();
            // Owners within 0.01 of the top mass all count as leaders, so 500.004 and 500.0 tie.
            var leaders = massByOwner
                .Where(pair => Math.Abs(pair.Value - maxMass) < 0.01f)
                .Select(pair => pair.Key)
                .ToList();

            // Any tie for first is a draw for everyone, including players who were not among the
            // leaders.
            if (leaders.Count > 1)
            {
                draw = true;
                return true;
            }

            // Won only when the local owner alone holds the top mass.
            won = leaders.Count == 1 && leaders[0] == localOwnerId;
            return true;
        }

        /// <summary>
        /// Ranked is decided by the configured lobby mode, in both plain "ranked" and
        /// "ranked:&lt;sub&gt;" forms.
        /// </summary>
        private bool IsRankedMatch()
        {
            var mode = NormalizeAdvertisedGameMode(gameMode);
            return mode == "ranked" || mode.StartsWith("ranked:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Draws a two-column scoreboard for teams 0 and 1, listing players by alive state, then
        /// mass, then name. The row count is capped at 10 and at what fits on screen.
        /// </summary>
        private void DrawTeamScoreboardOverlay(GraphicsDrawer batch, WorldSnapshot snapshot, int localPlayerId)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }
            if (!string.Equals(snapshot.GameMode, "teams", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Both team status rows must be present. Otherwise the overlay is skipped entirely.
            var teamA = snapshot.TeamStatuses.FirstOrDefault(t => t.TeamIndex == 0);
            var teamB = snapshot.TeamStatuses.FirstOrDefault(t => t.TeamIndex == 1);
            if (teamA == null || teamB == null)
            {
                return;
            }

            // Sorted once, then split by team, so both columns share the ordering: alive first,
            // heavier first, names alphabetical ignoring case.
            var playersByTeam = snapshot.PlayerStatuses
                .Where(p => p.TeamIndex >= 0)
                .OrderByDescending(p => p.IsAlive)
                .ThenByDescending(p => p.Mass)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var teamAPlayers = playersByTeam.Where(p => p.TeamIndex == 0).ToList();
            var teamBPlayers = playersByTeam.Where(p => p.TeamIndex == 1).ToList();

            // Scaled against 1366x768 and clamped to 0.7..1.1. Each size below is rounded and
            // clamped separately.
            var ui = Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.7f, 1.1f);
            var sidePadding = Math.Clamp((int)MathF.Round(18f * ui), 10, 24);
            var panelWidth = Math.Min(920, Math.Max(460, GameApp.ScreenWidth - sidePadding * 2));
            var panelPadding = Math.Clamp((int)MathF.Round(18f * ui), 10, 20);
            var titleText = "Team Scoreboard";
            var titleSize = Math.Clamp((int)MathF.Round(30f * ui), 20, 30);
            var headerHeight = Math.Clamp((int)MathF.Round(34f * ui), 26, 36);
            var lineHeight = Math.Clamp((int)MathF.Round(32f * ui), 24, 34);
            var rowHeight = Math.Clamp((int)MathF.Round(30f * ui), 22, 32);
            var teamGap = Math.Clamp((int)MathF.Round(18f * ui), 10, 20);
            // At scale 1 this is 18 + 34 + 8 + 32 + 8 = 100 px above the first row.
            var teamHeaderHeight = panelPadding + headerHeight + 8 + lineHeight + 8;
            var maxPanelHeight = Math.Max(220, GameApp.ScreenHeight - sidePadding * 2);
            // At 768 px height: (732 - 100 - 18) / 30 = 20 rows fit, so the cap of 10 applies.
            var maxRows = Math.Max(1, (maxPanelHeight - teamHeaderHeight - panelPadding) / Math.Max(1, rowHeight));
            // Sized to the larger team, at least one row even when both teams are empty.
            var visibleRows = Math.Clamp(Math.Max(teamAPlayers.Count, teamBPlayers.Count), 1, Math.Min(10, maxRows));
            var panelHeight = teamHeaderHeight + visibleRows * rowHeight + panelPadding;
            var panel = new Rectangle((GameApp.ScreenWidth - panelWidth) / 2, (GameApp.ScreenHeight - panelHeight) / 2, panelWidth, panelHeight);

            batch.DrawRectangleRounded(panel, 12f, new Color(19, 27, 40, 128));
            batch.DrawString(titleText, GameApp.TitleFont ?? GameApp.UiFont, titleSize, new Vector2(panel.X + panelPadding, panel.Y + panelPadding), Color.White);

            var columnsWidth = panel.Width - panelPadding * 2;
            // Columns are at least 180 px wide, so on narrow panels they can extend past the
            // panel's right padding.
            var columnWidth = Math.Max(180, (columnsWidth - teamGap) / 2);
            var headerY = panel.Y + panelPadding + headerHeight + 8;
            var teamARect = new Rectangle(panel.X + panelPadding, headerY, columnWidth, lineHeight);
            var teamBRect = new Rectangle(teamARect.Right + teamGap, headerY, columnWidth, lineHeight);
            DrawTeamHeader(batch, teamARect, teamA);
            DrawTeamHeader(batch, teamBRect, teamB);

            var rowsTop = headerY + lineHeight + 8;
            // Rows are drawn side by side, and a team with fewer players leaves blank slots.
            for (var row = 0; row < visibleRows; row++)
            {
                var leftRect = new Rectangle(teamARect.X, rowsTop + row * rowHeight, teamARect.Width, Math.Max(20, rowHeight - 4));
                var rightRect = new Rectangle(teamBRect.X, rowsTop + row * rowHeight, teamBRect.Width, Math.Max(20, rowHeight - 4));

                if (row < teamAPlayers.Count)
                {
                    DrawTeamPlayerRow(batch, leftRect, teamAPlayers[row], localPlayerId);
                }

                if (row < teamBPlayers.Count)
                {
                    DrawTeamPlayerRow(batch, rightRect, teamBPlayers[row], localPlayerId);
                }
            }
        }

        /// <summary>
        /// Draws a team name in its accent color, plus centered "Elims" and "Mass" labels over
        /// columns that line up with DrawTeamPlayerRow's.
        /// </summary>
        private void DrawTeamHeader(GraphicsDrawer batch, Rectangle rect, TeamStatusSnapshot team)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }
            var teamName = string.IsNullOrWhiteSpace(team.TeamName) ? $"Team {team.TeamIndex + 1}" : team.TeamName;
            var teamColor = GetTeamAccentColor(team.TeamIndex);
            var headerFont = Math.Clamp((int)MathF.Round(rect.Height * 0.6f), 13, 20);
            var columnFont = Math.Clamp(headerFont - 2, 12, 18);
            var columnY = rect.Y + MathF.Max(2f, (rect.Height - columnFont) * 0.28f);
            var killsLabel = "Elims";
            var massLabel = "Mass";
            // The 56 px columns with an 18 px gap and 10 px right padding match DrawTeamPlayerRow,
            // so labels sit over their numbers.
            var massColumnWidth = 56f;
            var killsColumnWidth = 56f;
            var massX = rect.Right - 10f - massColumnWidth;
            var killsX = massX - 18f - killsColumnWidth;
            var massWidth = Math.Max(1f, GameApp.UiFont.MeasureString(massLabel, (uint)columnFont).X);
            var killsWidth = Math.Max(1f, GameApp.UiFont.MeasureString(killsLabel, (uint)columnFont).X);
            var massDrawX = massX + (massColumnWidth - massWidth) * 0.5f;
            var killsDrawX = killsX + (killsColumnWidth - killsWidth) * 0.5f;
            batch.DrawString(
                TruncateNameToWidth(teamName, Math.Max(70f, killsX - rect.X - 14f), headerFont),
                GameApp.UiFont,
                headerFont,
                new Vector2(rect.X + 8, rect.Y + 3),
                teamColor);
            batch.DrawString(killsLabel, GameApp.UiFont, columnFont, new Vector2(killsDrawX, columnY), new Color(241, 248, 255, 255));
            batch.DrawString(massLabel, GameApp.UiFont, columnFont, new Vector2(massDrawX, columnY), new Color(241, 248, 255, 255));
        }

        /// <summary>
        /// Draws one player row: a highlight for the local player, a truncated name, a DEAD badge
        /// when not alive, and right-aligned elimination and mass numbers.
        /// </summary>
        private void DrawTeamPlayerRow(GraphicsDrawer batch, Rectangle rect, PlayerStatusSnapshot player, int localPlayerId)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            if (player.OwnerId == localPlayerId)
            {
                batch.DrawRectangleRounded(rect, 6f, new Color(76, 129, 196, 126));
            }
            // Font size is 62% of the row height, clamped to 12..17.
            var fontSize = Math.Clamp((int)MathF.Round(rect.Height * 0.62f), 12, 17);
            var textY = rect.Y + MathF.Max(2f, (rect.Height - fontSize) * 0.35f);
            var rightPadding = 10f;
            var columnWidth = 56f;
            var columnGap = 18f;
            var massColumnX = rect.Right - rightPadding - columnWidth;
            var killsColumnX = massColumnX - columnGap - columnWidth;
            // Mass is shown rounded to a whole number.
            var massText = $"{player.Mass:0}";
            var killsText = $"{player.Eliminations}";
            var massWidth = Math.Max(1f, GameApp.UiFont.MeasureString(massText, (uint)fontSize).X);
            var killsWidth = Math.Max(1f, GameApp.UiFont.MeasureString(killsText, (uint)fontSize).X);
            // Right-aligned inside each 56 px column, so numbers of different lengths line up on
            // their last digit.
            var massDrawX = massColumnX + columnWidth - massWidth;
            var killsDrawX = killsColumnX + columnWidth - killsWidth;
            // The name stops 8 px before the elims column, but never ends before 60 px into the
            // row.
            var nameMaxRight = Math.Max(rect.X + 60f, killsColumnX - 8f);
            var displayName = TruncateNameToWidth(player.Name, nameMaxRight - (rect.X + 8f), fontSize);
            batch.DrawString(displayName, GameApp.UiFont, fontSize, new Vector2(rect.X + 8, textY), new Color(236, 244, 252, 255));
            if (!player.IsAlive)
            {
                // The badge is 16% of the row width, clamped to 44..60 px.
                var deadBadgeWidth = Math.Clamp((int)MathF.Round(rect.Width * 0.16f), 44, 60);
                var deadBadgeHeight = Math.Clamp(rect.Height - 4, 16, 22);
                // Centered in the row unless that would overlap the name area; the smaller of the
                // two x positions is used.
                var deadBadgeRect = new Rectangle(
                    (int)MathF.Min(nameMaxRight - deadBadgeWidth - 4f, rect.X + rect.Width * 0.5f - deadBadgeWidth * 0.5f),
                    rect.Y + 2,
                    deadBadgeWidth,
                    deadBadgeHeight);

                batch.DrawRectangleRounded(deadBadgeRect, 5f, new Color(194, 86, 90, 214));
                batch.DrawRectangleRounded(deadBadgeRect, 5f, new Color(240, 210, 213, 180), false, 1f);

                var deadFontSize = Math.Clamp(fontSize - 3, 10, 13);
                const string deadText = "DEAD";
                var deadTextWidth = Math.Max(1f, GameApp.UiFont.MeasureString(deadText, (uint)deadFontSize).X);
                var deadTextX = deadBadgeRect.X + (deadBadgeRect.Width - deadTextWidth) * 0.5f;
                var deadTextY = deadBadgeRect.Y + MathF.Max(1f, (deadBadgeRect.Height - deadFontSize) * 0.22f);
                batch.DrawString(deadText, GameApp.UiFont, deadFontSize, new Vector2(deadTextX, deadTextY), Color.White);
            }
            batch.DrawString(killsText, GameApp.UiFont, fontSize, new Vector2(killsDrawX, textY), new Color(236, 244, 252, 255));
            batch.DrawString(massText, GameApp.UiFont, fontSize, new Vector2(massDrawX, textY), new Color(236, 244, 252, 255));
        }

        /// <summary>
        /// Shortens a name until it plus "." fits `maxWidth`. Blank names read "Unknown", widths of
        /// 12 px or less keep only the first character, and if nothing fits the result is ".".
        /// </summary>
        private string TruncateNameToWidth(string name, float maxWidth, int fontSize)
        {
            if (GameApp.UiFont == null)
            {
                return string.IsNullOrWhiteSpace(name) ? "Unknown" : name;
            }
            var value = string.IsNullOrWhiteSpace(name) ? "Unknown" : name;
            // Very narrow slots skip measuring and show the first character alone.
            if (maxWidth <= 12)
            {
                return value.Length > 1 ? value[..1] : value;
            }

            var fullSize = GameApp.UiFont.MeasureString(value, (uint)fontSize);
            if (fullSize.X <= maxWidth)
            {
                return value;
            }

            // Removes one character per pass and measures each candidate, so cost grows with name
            // length.
            while (value.Length > 1)
            {
                value = value[..^1];
                var candidate = value + ".";
                var candidateSize = GameApp.UiFont.MeasureString(candidate, (uint)fontSize);
                if (candidateSize.X <= maxWidth)
                {
                    return candidate;
                }
            }

            // Reached only when even one character plus "." is too wide.
            return ".";
        }

        /// <summary>
        /// Team 0 is red and every other index is blue.
        /// </summary>
        private static Color GetTeamAccentColor(int teamIndex)
        {
            return teamIndex == 0
                ? new Color(244, 144, 146, 255)
                : new Color(146, 186, 255, 255);
        }

        /// <summary>
        /// Draws the centered "Hosting Game..." or "Joining Game..." card with the current status
        /// and Retry/Back hints. It opens and closes its own batch, because Draw returns before its
        /// own Begin.
        /// </summary>
        private void DrawConnectingOverlay(GraphicsDrawer batch)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            // Same 1366x768-relative scale as the network panel, clamped to 0.72..1.08.
            var ui = Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.08f);
            var popupWidth = Math.Clamp((int)MathF.Round(760f * ui), 440, Math.Max(440, GameApp.ScreenWidth - 36));
            var popupHeight = Math.Clamp((int)MathF.Round(258f * ui), 210, Math.Max(210, GameApp.ScreenHeight - 36));
            var popupX = (GameApp.ScreenWidth - popupWidth) / 2;
            var popupY = (GameApp.ScreenHeight - popupHeight) / 2;
            var popupRect = new Rectangle(popupX, popupY, popupWidth, popupHeight);

            // This path never reaches the batch.Begin in Draw, so it needs its own Begin/End pair.
            batch.Begin();
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(7, 12, 19, 122));
            if (ShadowsEnabled)
            {
                batch.DrawRectangleRounded(new Rectangle(popupRect.X + 4, popupRect.Y + 6, popupRect.Width, popupRect.Height), 12f, new Color(6, 9, 15, 95));
            }

            batch.DrawRectangleRounded(popupRect, 12f, new Color(242, 246, 252, 246));
            batch.DrawRectangleRounded(popupRect, 12f, new Color(161, 175, 195, 220), false, 2f);

            var titleFont = GameApp.TitleFont ?? GameApp.UiFont;
            var titleSize = Math.Clamp((int)MathF.Round(40f * ui), 24, 40);
            var statusSize = Math.Clamp((int)MathF.Round(22f * ui), 14, 22);
            var title = isHost ? "Hosting Game..." : "Joining Game...";
            // Status text is clipped with "..." to fit the card, 58 px narrower than the popup.
            var statusText = FitTextByWidth(GameApp.UiFont, status, statusSize, popupRect.Width - 58f);
            batch.DrawString(title, titleFont, titleSize, new Vector2(popupRect.X + 28, popupRect.Y + 26f * ui), new Color(45, 58, 75, 255));
            batch.DrawString(statusText, GameApp.UiFont, statusSize, new Vector2(popupRect.X + 30, popupRect.Y + 94f * ui), new Color(82, 94, 109, 255));
            DrawConnectingHintsBottomLeft(batch, "Retry", "Back");
            batch.End();
        }

        /// <summary>
        /// Draws Enter/Esc hints at the bottom left, each with its controller equivalent, for the
        /// connecting overlay.
        /// </summary>
        private void DrawConnectingHintsBottomLeft(GraphicsDrawer batch, string confirmLabel, string backLabel)
        {
            if (GameApp.UiFont == null)
            {
                return;
            }

            var hintFont = GameApp.MonoFont ?? GameApp.UiFont;
            if (hintFont == null)
            {
                return;
            }

            var hintSize = 15;
            var hintColor = new Color(30, 44, 62, 255);
            var baselineY = GameApp.ScreenHeight - 34f;
            var cursorX = 14f;
            // The confirm hint is fixed to Enter and the A button; each call returns the x where
            // the next hint starts.
            cursorX = GameApp.DrawInputHint(batch, hintFont, cursorX, baselineY, "Enter", ControllerButton.A, confirmLabel, hintColor, hintSize, false, false, true);
            // The back hint uses the bound controller button for UiBack, or B when none is bound.
            GameApp.DrawInputHint(batch, hintFont, cursorX, baselineY, "Esc", GameApp.GetControllerBinding(AbsorbGame.ControlAction.UiBack) ?? ControllerButton.B, backLabel, hintColor, hintSize, false, false, true);
        }

        /// <summary>
        /// Clips text with "..." until it fits `maxWidth`. Blank text returns empty, text that
        /// already fits is returned unchanged, and "..." alone is the last resort.
        /// </summary>
        private static string FitTextByWidth(Font font, string text, int size, float maxWidth)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            if (font.MeasureString(text, (uint)size).X <= maxWidth)
            {
                return text;
            }

            // Removes one character at a time and measures each candidate.
            var clipped = text;
            while (clipped.Length > 1)
            {
                clipped = clipped.Substring(0, clipped.Length - 1);
                var candidate = clipped + "...";
                if (font.MeasureString(candidate, (uint)size).X <= maxWidth)
                {
                    return candidate;
                }
            }

            // Reached only when even a single character plus "..." does not fit.
            return "...";
        }

        /// <summary>
        /// A class rather than a struct, so list entries can be updated in place through the
        /// indexer in UpdateJoinNotifications.
        /// </summary>
        private sealed class JoinNotification
        {
            public string Text { get; set; } = string.Empty;
            public float RemainingSeconds { get; set; }
            public float AgeSeconds { get; set; }
        }

        /// <summary>
        /// Immutable row model for the power popup. OwnerId and OwnerName identify who holds a
        /// claimed power, and OwnerId is 0 when it is unclaimed.
        /// </summary>
        private readonly struct TeamPowerOption
        {
            public TeamPowerOption(AbsorbSimulation.TeamPowerKind kind, string label, bool selectable, int ownerId, string ownerName)
            {
                Kind = kind;
                Label = label;
                Selectable = selectable;
                OwnerId = ownerId;
                // A null owner name is stored as empty, so the drawing code only needs a blank
                // check.
                OwnerName = ownerName ?? string.Empty;
            }

            public AbsorbSimulation.TeamPowerKind Kind { get; }
            public string Label { get; }
            public bool Selectable { get; }
            public int OwnerId { get; }
            public string OwnerName { get; }
        }
    }
}
