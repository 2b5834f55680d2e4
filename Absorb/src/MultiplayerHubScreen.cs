/*
 * Runs a server-browser popup that collects game servers in the background and lets the player
 * join one, join a typed address, or host a game. RequestRefresh starts one background task that
 * gathers directory endpoints from LAN discovery, fixed seeds and a configured endpoint. The task
 * asks each directory for its servers, merges duplicates, then pings and probes every server and
 * drops incompatible versions. Update checks that task each frame, copies a finished result into
 * the shared servers list, and then turns mouse, controller or keyboard input into selection
 * changes and actions. Joining, hosting and going back all call BeginClose, which stores an action
 * that Update runs only once the close animation has finished.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using SFML.Audio;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Scene;
using SFML.Game.Framework.Scene.UI;
using SFML.Game.Framework.Networking;
using SFML.Window;

namespace Absorb;

internal sealed class MultiplayerHubScreen : AbsorbScene
{
    /// <summary>
    /// Sets the starting port of the direct-join popup; MasterServerPort is used for discovery, for
    /// seed directory endpoints and as the directory port handed to every joined game.
    /// </summary>
    private const int GameServerPort = 7777;
    private const int MasterServerPort = 7778;
    private const int PanelPadding = 16;
    /// <summary>
    /// Caps the table height and the number of rows drawn, whatever the window size.
    /// </summary>
    private const int MaxVisibleRows = 5;
    private readonly List<ServerDirectoryInfo> servers = [];
    /// <summary>
    /// -1 means nothing is selected; after each consumed refresh it is either -1 (empty list) or a
    /// valid index.
    /// </summary>
    private int selectedServerIndex = -1;
    private string advertiseAddress;
    private HostServerSettings hostSettings;
    private bool hostPopupOpen;
    /// <summary>
    /// Read once when the screen is built, so a later change to the environment variable is not
    /// seen by this instance.
    /// </summary>
    private readonly string configuredDirectoryEndpoint = GetConfiguredDirectoryEndpoint();
    private string joinAddress = "127.0.0.1";
    private int joinPort = GameServerPort;
    /// <summary>
    /// Holds the source of the first directory that returned entries in the last refresh; it is
    /// tried again as a seed and is the first choice in ResolveDirectoryEndpoint.
    /// </summary>
    private string activeMasterHost = string.Empty;
    private int activeMasterCount;
    /// <summary>
    /// Index in servers of the first drawn row; EnsureSelectedServerVisible keeps it between 0 and
    /// servers.Count minus the visible row count.
    /// </summary>
    private int listScrollOffset;
    /// <summary>
    /// Stays non-null from RequestRefresh until Update consumes the finished task, so a completed
    /// but unread result still blocks nothing and is read on the next focused frame.
    /// </summary>
    private Task<RefreshResult>? pendingRefresh;
    /// <summary>
    /// Popup animation progress; DashboardRect and the overlay alphas both depend on it, so the
    /// whole layout moves with the animation.
    /// </summary>
    private float panelAnim;
    private bool closing;
    /// <summary>
    /// This field and previousPovY carry controller axis values between frames and are passed by
    /// reference to GetUiVerticalNavigationStep.
    /// </summary>
    private float previousStickY;
    private float previousPovY;
    /// <summary>
    /// Set by BeginClose and cleared right before it runs, so it fires at most once per close.
    /// </summary>
    private Action? pendingCloseAction;
    private readonly Action? closedCallback;
    private readonly Spinner refreshSpinner;

    private bool IsRefreshing => pendingRefresh != null && !pendingRefresh.IsCompleted;
    /// <summary>
    /// Scales against a 1366x768 reference using the tighter axis; for example 1024x600 gives
    /// min(0.75, 0.78) = 0.75, while 1920x1080 gives about 1.41, which is clamped to 1.08.
    /// </summary>
    private float UiScale => Math.Clamp(MathF.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.08f);
    public override bool NeedsBlurBackdrop => true;
    private int ListHeaderHeight => Math.Clamp((int)MathF.Round(40f * UiScale), 38, 50);
    /// <summary>
    /// At scale 1 this is 42 + 5 = 47 pixels, so one row plus its gap (RowStep) is 52.
    /// </summary>
    private int RowHeight => Math.Clamp((int)MathF.Round(42f * UiScale + 5f), 43, 57);
    private int RowGap => 5;
    private int RowStep => RowHeight + RowGap;
    /// <summary>
    /// Reserves room for at least one row even when the list is empty, so the empty-state message
    /// has space, and never more than MaxVisibleRows.
    /// </summary>
    private int DesiredVisibleRows => Math.Clamp(Math.Max(servers.Count, 1), 1, MaxVisibleRows);
    /// <summary>
    /// At scale 1 with three servers: 40 header + 8 + 3*47 rows + 2*5 gaps + 8 = 207 pixels.
    /// </summary>
    private int DesiredListHeight => ListHeaderHeight + 8 + (DesiredVisibleRows * RowHeight) + (Math.Max(0, DesiredVisibleRows - 1) * RowGap) + 8;
    private Rectangle DashboardRect
    {
        get
        {
            int width = Math.Min(1080, GameApp.ScreenWidth - 40);
            // Continuing the example, 16 + 207 + 16 = 239, which the clamp raises to 240; the
            // upper bound keeps 70 pixels of screen free, part of which holds the footer hints
            // drawn below the panel.
            int height = Math.Clamp(PanelPadding + DesiredListHeight + PanelPadding, 240, GameApp.ScreenHeight - 70);
            int x = (GameApp.ScreenWidth - width) / 2;
            int y = Math.Max(18, (GameApp.ScreenHeight - height) / 2);
            // Every property below reads this getter again, so each access recomputes the animated
            // rectangle from the current panelAnim.
            return ApplyPopupAnimation(new Rectangle(x, y, width, height), panelAnim, closing);
        }
    }
    private int ContentTop => DashboardRect.Y + PanelPadding;
    private Rectangle ServerListRect
    {
        get
        {
            int x = DashboardRect.X + PanelPadding;
            int width = DashboardRect.Width - (PanelPadding * 2);
            int minBottomMargin = PanelPadding;
            // ContentTop minus DashboardRect.Y is PanelPadding, so this is the panel height less
            // padding on both sides.
            int availableHeight = DashboardRect.Height - (ContentTop - DashboardRect.Y) - minBottomMargin;
            // Never shorter than the header plus a single row, even when the clamped panel is
            // squeezed.
            int height = Math.Max(ListHeaderHeight + 8 + RowHeight + 8, availableHeight);
            return new Rectangle(x, ContentTop, width, height);
        }
    }
    /// <summary>
    /// The 8-pixel gap below the header matches the one added in DesiredListHeight, so layout and
    /// hit-testing agree on where row 0 starts.
    /// </summary>
    private int ServerRowStartY => ServerListRect.Y + ListHeaderHeight + 8;
    private static readonly Color ControlBorder = new(164, 182, 206, 224);
    private static readonly Color ControlAccentFill = new(93, 128, 170, 244);
    private static readonly Color ControlAccentBorder = new(70, 108, 155, 244);
    private static readonly Color ControlText = new(50, 62, 79, 244);
    private static readonly Color ControlTextOnAccent = new(246, 252, 255, 248);

    /// <summary>
    /// Takes a copy of the saved host settings so the host popup opens with the last values, and
    /// marks itself as a popup so back closes it instead of changing scene.
    /// </summary>
    public MultiplayerHubScreen(AbsorbGame game, Action? onClosed = null)
        : base(game, "MultiplayerHub")
    {
        closedCallback = onClosed;
        hostSettings = game.GetHostServerSettings();
        advertiseAddress = hostSettings.AdvertiseAddress;
        refreshSpinner = CreatePopupSpinner();
        IsPopup = true;
    }

    /// <summary>
    /// Resets close state so a reused instance animates in again, and starts a refresh at once so
    /// the list fills without a key press.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();
        closing = false;
        pendingCloseAction = null;
        panelAnim = 0f;
        RequestRefresh();
    }

    /// <summary>
    /// The animation and spinner keep running while closing; after that, all input and result
    /// handling are skipped until the stored close action has run.
    /// </summary>
    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        float dt = ClampDt(frameTime);
        panelAnim = UpdatePopupAnimation(panelAnim, dt, closing);
        refreshSpinner.Update(frameTime);
        if (closing)
        {
            // The close action waits for ShouldFinalizePopupClose so the scene change happens
            // after the panel has animated out; clearing the field first stops it from running
            // twice.
            if (ShouldFinalizePopupClose(DashboardRect, panelAnim))
            {
                Action? onClosed = pendingCloseAction;
                pendingCloseAction = null;
                onClosed?.Invoke();
            }
            return;
        }
        // While another popup such as the host or direct-join dialog has focus, the finished
        // refresh result is also left unread until focus returns.
        if (otherScreenHasFocus)
        {
            return;
        }
        if (GameApp.UiBackPressed())
        {
            GameApp.PlayUiBackSound();
            BeginClose(CloseToMenuOrPopupHost);
            return;
        }

        // A faulted task only shows a warning and keeps the current list; a normal result replaces
        // the list and its directory details.
        if (pendingRefresh is { IsCompleted: true })
        {
            if (pendingRefresh.IsFaulted)
            {
                GameApp.NotifyWarning("Server Browser", pendingRefresh.Exception?.GetBaseException().Message ?? "Refresh failed.");
            }
            else
            {
                RefreshResult result = pendingRefresh.Result;
                servers.Clear();
                servers.AddRange(result.Servers);
                activeMasterHost = result.MasterHost;
                activeMasterCount = result.MasterCount;
                // RequestRefresh sets the selection to -1, so a non-empty result selects the first
                // server; with an empty result the second check leaves it at servers.Count - 1 =
                // -1.
                if (selectedServerIndex < 0 && servers.Count > 0)
                {
                    selectedServerIndex = 0;
                }
                if (selectedServerIndex >= servers.Count)
                {
                    selectedServerIndex = servers.Count - 1;
                }
                EnsureSelectedServerVisible();
            }
            // Clearing the task makes IsRefreshing false and lets the next RequestRefresh start a
            // new one.
            pendingRefresh = null;
        }

        // A handled wheel step or row click uses up the frame, so keyboard and controller input
        // are not also applied.
        if (HandleMouseInteractions())
        {
            return;
        }

        // With a controller connected, keyboard shortcuts are skipped entirely, not merged with
        // controller input.
        if (GameApp.ControllerConnected)
        {
            HandleControllerInput();
            return;
        }

        if (GameApp.KeyPressed(Keys.Up) && servers.Count > 0)
        {
            selectedServerIndex = Math.Max(0, selectedServerIndex - 1);
            EnsureSelectedServerVisible();
        }
        if (GameApp.KeyPressed(Keys.Down) && servers.Count > 0)
        {
            selectedServerIndex = Math.Min(servers.Count - 1, selectedServerIndex + 1);
            EnsureSelectedServerVisible();
        }
        if (GameApp.KeyPressed(Keys.J) || GameApp.RawKeyPressed(Keys.Enter))
        {
            JoinSelected();
        }
        if (GameApp.KeyPressed(Keys.D))
        {
            JoinDirect();
        }
        if (GameApp.KeyPressed(Keys.R))
        {
            RequestRefresh();
        }
        if (GameApp.KeyPressed(Keys.H))
        {
            HostGame();
        }
    }

    /// <summary>
    /// Draws the overlay and panel first so the table, hints and spinner sit on top, then the
    /// content fade last over everything.
    /// </summary>
    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        batch.Begin();
        Rectangle popup = DashboardRect;
        if (IsPopup)
        {
            // The overlay alpha follows panelAnim so the backdrop fades with the panel.
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(6, 11, 18, PopupOverlayAlpha(179, panelAnim)));
        }
        else
        {
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(8, 14, 24, 86));
        }
        DrawPopupPanelBackground(batch, popup, 12f, PopupOverlayAlpha(198, panelAnim), PopupOverlayAlpha(95, panelAnim));

        // Without a UI font only the overlay and panel background are drawn.
        if (GameApp.UiFont == null)
        {
            batch.End();
            return;
        }

        Font uiFont = GameApp.UiFont;
        Font valueFont = GameApp.MonoFont ?? uiFont;
        DrawServerList(batch, uiFont, valueFont, uiFont);
        DrawFooterHints(batch, uiFont, popup);

        // A refresh empties the list when it starts, so the spinner sits over the empty table
        // until the result is read.
        if (IsRefreshing)
        {
            Vector2 center = new(ServerListRect.X + (ServerListRect.Width * 0.5f), ServerListRect.Y + (ServerListRect.Height * 0.5f));
            DrawSpinnerCentered(refreshSpinner, frameTime, batch, center);
        }

        DrawPopupContentFade(batch, popup, panelAnim, 12f);
        batch.End();
    }

    /// <summary>
    /// Returns true only when the wheel or a click changed the selection, which tells Update to
    /// skip the other input paths this frame.
    /// </summary>
    private bool HandleMouseInteractions()
    {
        if (Contains(ServerListRect, GameApp.MousePosition()))
        {
            float wheelDelta = GameApp.RawMouseWheelDelta();
            if (MathF.Abs(wheelDelta) > 0.001f && servers.Count > 0)
            {
                // A positive wheel delta moves the selection up; with no selection either
                // direction selects the first server.
                int step = wheelDelta > 0f ? -1 : 1;
                selectedServerIndex = Math.Clamp(selectedServerIndex < 0 ? 0 : selectedServerIndex + step, 0, servers.Count - 1);
                EnsureSelectedServerVisible();
                return true;
            }
        }

        if (!GameApp.RawMouseClickedLeft())
        {
            return false;
        }

        Vector2 mouse = GameApp.MousePosition();
        if (Contains(ServerListRect, mouse))
        {
            // At scale 1 RowStep is 52 and RowHeight 47: rel 60 gives row 1 offset 8 (a hit), rel
            // 100 gives row 1 offset 48 (the gap, ignored).
            int rel = (int)(mouse.Y - ServerRowStartY);
            int row = rel / Math.Max(1, RowStep);
            int rowOffset = rel - (row * RowStep);
            // Integer division rounds toward zero, so a click just above row 0 (rel -10) would
            // give row 0; the rel < 0 check rejects it.
            if (rel < 0 || rowOffset > RowHeight)
            {
                return false;
            }
            // Rows are counted from the scroll offset, and clicks past the last server are ignored
            // by the bounds check.
            int idx = listScrollOffset + row;
            if (row >= 0 && idx >= 0 && idx < servers.Count)
            {
                selectedServerIndex = idx;
                EnsureSelectedServerVisible();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Up and down share one step value; the face buttons follow the footer hints, and confirm
    /// joins the selected server.
    /// </summary>
    private void HandleControllerInput()
    {
        int navigationStep = GetControllerVerticalStep();
        if (navigationStep < 0 && servers.Count > 0)
        {
            selectedServerIndex = Math.Max(0, selectedServerIndex - 1);
            EnsureSelectedServerVisible();
        }
        else if (navigationStep > 0 && servers.Count > 0)
        {
            selectedServerIndex = Math.Min(servers.Count - 1, selectedServerIndex + 1);
            EnsureSelectedServerVisible();
        }
        if (GameApp.ControllerPressed(ControllerButton.Y))
        {
            RequestRefresh();
        }
        if (GameApp.ControllerPressed(ControllerButton.X))
        {
            JoinDirect();
        }
        if (GameApp.ControllerPressed(ControllerButton.Start))
        {
            HostGame();
        }
        if (GameApp.UiConfirmPressed())
        {
            JoinSelected();
        }
    }

    private int GetControllerVerticalStep()
    {
        return GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
    }

    /// <summary>
    /// The flag stops a second host popup from opening; both the confirm and the dismiss callbacks
    /// clear it.
    /// </summary>
    private void HostGame()
    {
        if (hostPopupOpen)
        {
            return;
        }
        hostPopupOpen = true;
        GameApp.ShowPopup(
            new HostServerPopupScene(
                GameApp,
                hostSettings,
                OnHostPopupConfirm,
                () => hostPopupOpen = false
            )
        );
    }

    /// <summary>
    /// The confirmed settings are cloned and saved first, then each value gets a fallback: an empty
    /// directory host uses ResolveDirectoryEndpoint, an empty advertise address uses the local IPv4
    /// address, an empty name becomes the player's server, and an empty mode becomes "ffa".
    /// </summary>
    private void OnHostPopupConfirm(HostServerSettings settings)
    {
        hostPopupOpen = false;
        hostSettings = settings.Clone();
        advertiseAddress = hostSettings.AdvertiseAddress;
        GameApp.SetHostServerSettings(hostSettings, save: true);
        string directoryEndpoint = string.IsNullOrWhiteSpace(hostSettings.DirectoryHost)
            ? ResolveDirectoryEndpoint()
            : hostSettings.DirectoryHost.Trim();
        // Ports are forced into the valid TCP range; for example 0 becomes 1 and 70000 becomes
        // 65535.
        int gamePort = Math.Clamp(hostSettings.GamePort, 1, 65535);
        int directoryPort = Math.Clamp(hostSettings.DirectoryPort, 1, 65535);
        string advertiseHost = string.IsNullOrWhiteSpace(hostSettings.AdvertiseAddress) ? GetLocalIPv4() : hostSettings.AdvertiseAddress.Trim();
        string lobbyName = string.IsNullOrWhiteSpace(hostSettings.ServerName) ? $"{GameApp.DisplayPlayerName}'s Server" : hostSettings.ServerName.Trim();
        string mode = string.IsNullOrWhiteSpace(hostSettings.GameMode) ? "ffa" : hostSettings.GameMode.Trim().ToLowerInvariant();

        // The hosting screen connects to the loopback address while advertising advertiseHost to
        // the directory.
        BeginClose(
            () => GameApp.ChangeScene(
                new MultiplayerScreen(
                    GameApp,
                    isHost: true,
                    host: "127.0.0.1",
                    port: gamePort,
                    lobbyName: lobbyName,
                    directoryHost: directoryEndpoint,
                    directoryPort: directoryPort,
                    advertiseAddress: advertiseHost,
                    gameMode: mode,
                    hostSettings: hostSettings
                )
            )
        );
    }

    /// <summary>
    /// Rejects an empty or out-of-range selection and servers that fail the version check, then
    /// closes into a client game screen.
    /// </summary>
    private void JoinSelected()
    {
        if (selectedServerIndex < 0 || selectedServerIndex >= servers.Count)
        {
            GameApp.NotifyWarning("Server Browser", "Select a server first.");
            return;
        }
        string directoryEndpoint = ResolveDirectoryEndpoint();
        ServerDirectoryInfo server = servers[selectedServerIndex];
        // The list was already version-filtered during refresh; this second check covers entries
        // added by any other path.
        if (!AbsorbRuntimeVersion.IsServerCompatibleForPlay(server.ServerVersion))
        {
            GameApp.NotifyWarning("Incompatible Server", $"Server requires {AbsorbRuntimeVersion.MinCompatibleVersion}+ compatibility.", 6.2f);
            return;
        }
        // The selected entry is captured now, so a refresh that replaces the list during the close
        // animation does not change which server is joined.
        BeginClose(
            () => GameApp.ChangeScene(
                new MultiplayerScreen(
                    GameApp,
                    isHost: false,
                    host: server.Address,
                    port: server.Port,
                    lobbyName: server.Name,
                    directoryHost: directoryEndpoint,
                    directoryPort: MasterServerPort,
                    advertiseAddress: advertiseAddress.Trim(),
                    gameMode: server.IsRanked ? "ranked" : server.GameMode,
                    hostSettings: null
                )
            )
        );
    }

    /// <summary>
    /// When a refresh is already running RequestRefresh returns early and this awaits that same
    /// task; either way pendingRefresh is non-null here. The result is not copied into servers
    /// here, so Update still reads it on a later frame.
    /// </summary>
    internal async Task<MultiplayerScreen?> FindQuickPlayServerAsync(string filter)
    {
        RequestRefresh();
        RefreshResult result = await pendingRefresh!;
        activeMasterHost = result.MasterHost;
        // "any" accepts every compatible server; any other filter is matched case-insensitively
        // against the mode label, so "team" matches "teams" and "rotation:teams", and a blank mode
        // counts as "ffa". The first match in the sorted result wins.
        ServerDirectoryInfo? server = result.Servers.FirstOrDefault(s => AbsorbRuntimeVersion.IsServerCompatibleForPlay(s.ServerVersion) && (filter == "any"
            || (s.IsRanked ? "ranked" : string.IsNullOrWhiteSpace(s.GameMode) ? "ffa" : s.GameMode).Contains(filter, StringComparison.OrdinalIgnoreCase)));
        return server == null ? null : new MultiplayerScreen(GameApp, isHost: false, host: server.Address, port: server.Port, lobbyName: server.Name,
            directoryHost: ResolveDirectoryEndpoint(), directoryPort: MasterServerPort, advertiseAddress: advertiseAddress.Trim(), gameMode: server.IsRanked ? "ranked" : server.GameMode, hostSettings: null);
    }

    /// <summary>
    /// The popup opens with the last direct address and port, and its confirm callback is
    /// TryStartDirectJoin.
    /// </summary>
    private void JoinDirect()
    {
        GameApp.ShowPopup(
            new DirectJoinPopupScene(
                GameApp,
                joinAddress,
                joinPort,
                TryStartDirectJoin
            )
        );
    }

    /// <summary>
    /// The trimmed host and clamped port are kept in joinAddress and joinPort, so they fill the
    /// next popup and are used as the direct fallback and a directory seed in later refreshes.
    /// </summary>
    private void TryStartDirectJoin(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            GameApp.NotifyWarning("Direct Join", "Direct host is empty.");
            return;
        }
        joinAddress = host.Trim();
        joinPort = Math.Clamp(port, 1, 65535);
        string directoryEndpoint = ResolveDirectoryEndpoint();
        BeginClose(
            () => GameApp.ChangeScene(
                new MultiplayerScreen(
                    GameApp,
                    isHost: false,
                    host: joinAddress,
                    port: joinPort,
                    lobbyName: "Direct Join",
                    directoryHost: directoryEndpoint,
                    directoryPort: MasterServerPort,
                    advertiseAddress: advertiseAddress.Trim(),
                    gameMode: "ffa",
                    hostSettings: null
                )
            )
        );
    }

    /// <summary>
    /// The first close request wins; later calls during the animation are ignored, so a queued join
    /// cannot be replaced by a back press or another join.
    /// </summary>
    private void BeginClose(Action onClosed)
    {
        if (closing)
        {
            return;
        }
        closing = true;
        pendingCloseAction = onClosed;
    }

    /// <summary>
    /// As a popup it removes itself and then invokes the optional owner callback; otherwise it
    /// replaces the scene with the multiplayer menu.
    /// </summary>
    private void CloseToMenuOrPopupHost()
    {
        if (IsPopup)
        {
            GameApp.ClosePopup(this);
            closedCallback?.Invoke();
            return;
        }
        GameApp.ChangeScene(new MultiplayerMenuScreen(GameApp));
    }

    /// <summary>
    /// Does nothing while a refresh is running; otherwise it clears the visible state on the UI
    /// thread and starts the whole lookup on a background task.
    /// </summary>
    private void RequestRefresh()
    {
        if (pendingRefresh != null && !pendingRefresh.IsCompleted)
        {
            return;
        }

        // Seeds are taken before the directory found last time is cleared, since it is one of them.
        IEnumerable<string> directorySeeds = GetDirectorySeeds(joinAddress.Trim());
        servers.Clear();
        selectedServerIndex = -1;
        listScrollOffset = 0;
        activeMasterHost = string.Empty;
        activeMasterCount = 0;
        // The direct host and port are copied into locals before the task starts, so the task uses
        // the values from this moment even if the fields change.
        string directHost = joinAddress.Trim();
        int directPort = joinPort;
        pendingRefresh = Task.Run(async () =>
        {
            RefreshResult result = new();
            Dictionary<string, ServerDirectoryInfo> uniqueServers = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, MasterServerEndpoint> directoryCandidates = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> webDirectoryCandidates = new(StringComparer.OrdinalIgnoreCase);
            MasterServerDiscovery discovery = new();
            IReadOnlyList<MasterServerEndpoint> discovered = await discovery.DiscoverAsync(MasterServerPort, 900);

            // Discovered endpoints go in first, so for a host:port key that also comes from a
            // seed, the discovered entry is kept.
            foreach (MasterServerEndpoint endpoint in discovered)
            {
                if (string.IsNullOrWhiteSpace(endpoint.Host))
                {
                    continue;
                }
                string key = $"{endpoint.Host}:{endpoint.Port}";
                if (!directoryCandidates.ContainsKey(key))
                {
                    directoryCandidates[key] = endpoint;
                }
            }

            // Seeds that DirectoryEndpointUtil classes as web directories are stored normalized in
            // their own set; the rest become host:7778 endpoints unless that key already exists,
            // compared case-insensitively.
            foreach (string seed in directorySeeds)
            {
                if (DirectoryEndpointUtil.IsWebDirectoryEndpoint(seed))
                {
                    webDirectoryCandidates.Add(DirectoryEndpointUtil.Normalize(seed));
                    continue;
                }
                string key = $"{seed}:{MasterServerPort}";
                if (!directoryCandidates.ContainsKey(key))
                {
                    directoryCandidates[key] = new MasterServerEndpoint
                    {
                        Host = seed,
                        Port = MasterServerPort
                    };
                }
            }

            // If nothing at all was gathered, the loopback directory is tried so the lookup always
            // has at least one target.
            if (directoryCandidates.Count == 0)
            {
                directoryCandidates[$"127.0.0.1:{MasterServerPort}"] = new MasterServerEndpoint
                {
                    Host = "127.0.0.1",
                    Port = MasterServerPort
                };
            }

            List<MasterServerEndpoint> masters = directoryCandidates.Values.ToList();
            // Counts both kinds of directory that will be queried, not only those that answer.
            result.MasterCount = masters.Count + webDirectoryCandidates.Count;
            List<Task<(bool isWebDirectory, string source, List<ServerDirectoryInfo> entries)>> directoryListTasks = [];
            foreach (string webEndpoint in webDirectoryCandidates)
            {
                // Each web directory is listed in parallel with a 1400 ms cancellation; any
                // exception becomes an empty list, so one bad directory cannot fault the WhenAll
                // below.
                directoryListTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        using WebServerDirectoryClient webDirectory = new(webEndpoint);
                        using CancellationTokenSource listCts = new(millisecondsDelay: 1400);
                        List<ServerDirectoryInfo> entries = await webDirectory.ListServersAsync(listCts.Token);
                        return (isWebDirectory: true, source: webEndpoint, entries);
                    }
                    catch
                    {
                        return (isWebDirectory: true, source: webEndpoint, entries: new List<ServerDirectoryInfo>());
                    }
                }));
            }
            foreach (MasterServerEndpoint master in masters)
            {
                // Regular directories are listed the same way with a 1200 ms limit; the source
                // reported is the host only, without the port.
                directoryListTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        ServerDirectoryClient client = new(master.Host, master.Port);
                        using CancellationTokenSource listCts = new(millisecondsDelay: 1200);
                        List<ServerDirectoryInfo> entries = await client.ListServersAsync(listCts.Token);
                        return (isWebDirectory: false, source: master.Host, entries);
                    }
                    catch
                    {
                        return (isWebDirectory: false, source: master.Host, entries: new List<ServerDirectoryInfo>());
                    }
                }));
            }
            await Task.WhenAll(directoryListTasks);
            // The tasks are read in the order they were added, web directories first: the first
            // source with entries becomes MasterHost, and for duplicate identity keys the entry
            // seen first is kept.
            foreach (Task<(bool isWebDirectory, string source, List<ServerDirectoryInfo> entries)> completedListing in directoryListTasks)
            {
                (_, string source, List<ServerDirectoryInfo> entries) = completedListing.Result;
                if (entries.Count > 0 && string.IsNullOrWhiteSpace(result.MasterHost))
                {
                    result.MasterHost = source;
                }
                foreach (ServerDirectoryInfo entry in entries)
                {
                    string key = BuildServerIdentityKey(entry);
                    if (!uniqueServers.ContainsKey(key))
                    {
                        uniqueServers[key] = entry;
                    }
                }
            }

            // Sorted by name and then address, which is also the order quick play searches in.
            result.Servers.AddRange(uniqueServers.Values.OrderBy(s => s.Name).ThenBy(s => s.Address));
            if (result.Servers.Count > 0)
            {
                List<Task> pingTasks = new(result.Servers.Count);
                foreach (ServerDirectoryInfo entry in result.Servers)
                {
                    // Each server is pinged and probed in parallel and each task changes only its
                    // own entry. The probe fills in only a blank version or mode and can turn
                    // anti-cheat on but never off; a failed probe leaves the entry as the
                    // directory listed it.
                    pingTasks.Add(Task.Run(async () =>
                    {
                        entry.PingMs = await QueryServerPingMsAsync(entry.Address, entry.Port);
                        try
                        {
                            ServerDirectoryProbe probe = new();
                            ServerDirectoryInfo? queried = await probe.QueryAsync(entry.Address, entry.Port, "absorb");
                            if (queried == null)
                            {
                                return;
                            }
                            if (string.IsNullOrWhiteSpace(entry.ServerVersion) && !string.IsNullOrWhiteSpace(queried.ServerVersion))
                            {
                                entry.ServerVersion = queried.ServerVersion.Trim();
                            }
                            if (string.IsNullOrWhiteSpace(entry.GameMode) && !string.IsNullOrWhiteSpace(queried.GameMode))
                            {
                                entry.GameMode = queried.GameMode.Trim();
                            }
                            if (queried.AntiCheatEnabled)
                            {
                                entry.AntiCheatEnabled = true;
                            }
                        }
                        catch
                        {
                        }
                    }));
                }
                await Task.WhenAll(pingTasks);
            }
            // Version filtering comes after probing so a version learned from the probe can let a
            // server through.
            int beforeVersionFilter = result.Servers.Count;
            List<ServerDirectoryInfo> compatibleServers = result.Servers
                .Where(s => AbsorbRuntimeVersion.IsServerCompatibleForPlay(s.ServerVersion))
                .ToList();
            int removedForVersion = beforeVersionFilter - compatibleServers.Count;
            result.Servers.Clear();
            result.Servers.AddRange(compatibleServers);
            // Only when no compatible server remains and a direct host is set, that host is probed
            // and, if compatible, shown alone; probe errors are ignored.
            if (result.Servers.Count == 0 && !string.IsNullOrWhiteSpace(directHost))
            {
                try
                {
                    ServerDirectoryProbe probe = new();
                    ServerDirectoryInfo? direct = await probe.QueryAsync(directHost, directPort, "absorb");
                    if (direct != null)
                    {
                        if (AbsorbRuntimeVersion.IsServerCompatibleForPlay(direct.ServerVersion))
                        {
                            result.Servers.Add(direct);
                            result.Status = "No listed servers found. Showing direct server.";
                        }
                        else
                        {
                            result.Status = "Direct server is incompatible (< 1.2.2.0).";
                        }
                    }
                }
                catch
                {
                }
            }
            // A status set by the direct fallback is kept; the count of hidden servers is appended
            // in either case.
            if (string.IsNullOrWhiteSpace(result.Status))
            {
                result.Status = result.Servers.Count > 0 ? $"Found {result.Servers.Count} server(s)." : "No servers found.";
            }
            if (removedForVersion > 0)
            {
                result.Status = $"{result.Status} Hidden {removedForVersion} incompatible server(s) (< {AbsorbRuntimeVersion.MinCompatibleVersion}).";
            }
            return result;
        });
    }

    /// <summary>
    /// Columns are laid out from the right edge leftward. At 1366x768 with a 1048-pixel header,
    /// Players gets 96, Anti-Cheat 108, Ping 90, Version 114, Ranked 89 and Mode 132, each
    /// separated by a 14-pixel gap. That puts Mode at 699 pixels from the right edge and leaves the
    /// name 313 pixels.
    /// </summary>
    private void DrawServerList(GraphicsDrawer batch, Font uiFont, Font valueFont, Font headerFont)
    {
        if (GameApp.ControllerConnected)
        {
            batch.DrawRectangleRounded(ServerListRect, 10f, ControlAccentBorder, false, 2.2f);
        }
        Rectangle headerRect = new(ServerListRect.X, ServerListRect.Y + 5, ServerListRect.Width, 24);
        batch.DrawRectangleRounded(headerRect, 6f, new Color(214, 229, 246, 246));
        batch.DrawRectangleRounded(headerRect, 6f, ControlBorder, false, 1.1f);
        int headerSize = Math.Clamp((int)MathF.Round(14f * UiScale), 11, 14);
        int nameSize = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16);
        int valueSize = Math.Clamp((int)MathF.Round(15f * UiScale), 11, 15);
        int emptyStateSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
        int nameX = headerRect.X + 20;
        int columnGap = Math.Clamp((int)MathF.Round(14f * UiScale), 10, 20);
        int playersWidth = Math.Clamp((int)MathF.Round(headerRect.Width * 0.105f), 76, 96);
        int pingWidth = Math.Clamp((int)MathF.Round(headerRect.Width * 0.095f), 70, 90);
        int antiCheatWidth = Math.Clamp((int)MathF.Round(headerRect.Width * 0.11f), 84, 108);
        int rankedWidth = Math.Clamp((int)MathF.Round(headerRect.Width * 0.085f), 68, 92);
        int modeWidth = Math.Clamp((int)MathF.Round(headerRect.Width * 0.145f), 94, 132);
        int versionWidth = Math.Clamp((int)MathF.Round(headerRect.Width * 0.12f), 80, 114);
        int playersX = headerRect.Right - playersWidth;
        int antiCheatX = playersX - antiCheatWidth - columnGap;
        int pingX = antiCheatX - pingWidth - columnGap;
        int versionX = pingX - versionWidth - columnGap;
        int rankedX = versionX - rankedWidth - columnGap;
        int modeX = rankedX - modeWidth - columnGap;
        // The name column never drops below 120 pixels, even if that means overlapping Mode on
        // very narrow panels.
        int nameMaxWidth = Math.Max(120, modeX - nameX - PanelPadding);
        Color headerColor = new(56, 74, 98, 230);
        float headerTextY = headerRect.Y + MathF.Max(2f, (headerRect.Height - headerSize) * 0.28f);
        batch.DrawString("Name", headerFont, headerSize, new Vector2(nameX, headerTextY), headerColor);
        batch.DrawString("Mode", headerFont, headerSize, new Vector2(modeX, headerTextY), headerColor);
        batch.DrawString("Ranked", headerFont, headerSize, new Vector2(rankedX, headerTextY), headerColor);
        batch.DrawString("Version", headerFont, headerSize, new Vector2(versionX, headerTextY), headerColor);
        batch.DrawString("Ping", headerFont, headerSize, new Vector2(pingX, headerTextY), headerColor);
        batch.DrawString("Anti-Cheat", headerFont, headerSize, new Vector2(antiCheatX, headerTextY), headerColor);
        batch.DrawString("Players", headerFont, headerSize, new Vector2(playersX, headerTextY), headerColor);
        // Each value is centered under the center of its header label, not within the column
        // width.
        float modeCenterX = modeX + (MathF.Max(1f, headerFont.MeasureString("Mode", (uint)headerSize).X) * 0.5f);
        float rankedCenterX = rankedX + (MathF.Max(1f, headerFont.MeasureString("Ranked", (uint)headerSize).X) * 0.5f);
        float versionCenterX = versionX + (MathF.Max(1f, headerFont.MeasureString("Version", (uint)headerSize).X) * 0.5f);
        float pingCenterX = pingX + (MathF.Max(1f, headerFont.MeasureString("Ping", (uint)headerSize).X) * 0.5f);
        float antiCheatCenterX = antiCheatX + (MathF.Max(1f, headerFont.MeasureString("Anti-Cheat", (uint)headerSize).X) * 0.5f);
        float playersCenterX = playersX + (MathF.Max(1f, headerFont.MeasureString("Players", (uint)headerSize).X) * 0.5f);

        // Rows follow the space the list rectangle has, and the loop stops early once it runs past
        // the last server.
        int rows = GetVisibleRowsForLayout();
        for (int row = 0; row < rows; row++)
        {
            int idx = listScrollOffset + row;
            if (idx < 0 || idx >= servers.Count)
            {
                break;
            }
            ServerDirectoryInfo entry = servers[idx];
            Rectangle rowRect = new(ServerListRect.X, ServerRowStartY + (row * RowStep), ServerListRect.Width, RowHeight);
            bool selected = idx == selectedServerIndex;
            Color fill = selected ? ControlAccentFill : new(214, 228, 246, 72);
            Color border = selected ? ControlAccentBorder : new(170, 189, 213, 142);
            batch.DrawRectangleRounded(rowRect, 6f, fill);
            batch.DrawRectangleRounded(rowRect, 6f, border, false, selected ? 2f : 1.0f);

            Vector2 dot = new(rowRect.X + 10, rowRect.Y + (rowRect.Height * 0.5f));
            batch.DrawCircle(dot, 4f, selected
                ? new Color(228, 241, 255, 255)
                : new Color(119, 146, 180, 164));

            // The name is cut by measured pixel width with an ellipsis; mode and version use their
            // column width minus 8.
            string displayName = FitTextByWidth(uiFont, entry.Name, nameSize, nameMaxWidth);
            string modeText = FitTextByWidth(valueFont, FormatGameModeLabel(entry.IsRanked ? "ranked" : entry.GameMode), valueSize, modeWidth - 8);
            string rankedText = entry.IsRanked ? "Yes" : "No";
            // A missing version is shown as "--" instead of a blank cell.
            string versionText = string.IsNullOrWhiteSpace(entry.ServerVersion) ? "--" : FitTextByWidth(valueFont, entry.ServerVersion, valueSize, versionWidth - 8);
            string pingText = FormatPingLabel(entry.PingMs);
            string antiCheatText = entry.AntiCheatEnabled ? "Yes" : "No";
            string playersText = entry.Players.ToString();
            Color rowText = selected ? ControlTextOnAccent : new Color(56, 78, 105, 230);
            float nameTextY = CenterTextYInRect(uiFont, displayName, nameSize, rowRect);
            float modeTextY = CenterTextYInRect(valueFont, modeText, valueSize, rowRect);
            float rankedTextY = CenterTextYInRect(valueFont, rankedText, valueSize, rowRect);
            float versionTextY = CenterTextYInRect(valueFont, versionText, valueSize, rowRect);
            float pingTextY = CenterTextYInRect(valueFont, pingText, valueSize, rowRect);
            float antiCheatTextY = CenterTextYInRect(valueFont, antiCheatText, valueSize, rowRect);
            float playersTextY = CenterTextYInRect(valueFont, playersText, valueSize, rowRect);
            float modeStartX = modeCenterX - (MathF.Max(1f, valueFont.MeasureString(modeText, (uint)valueSize).X) * 0.5f);
            float rankedStartX = rankedCenterX - (MathF.Max(1f, valueFont.MeasureString(rankedText, (uint)valueSize).X) * 0.5f);
            float versionStartX = versionCenterX - (MathF.Max(1f, valueFont.MeasureString(versionText, (uint)valueSize).X) * 0.5f);
            float pingStartX = pingCenterX - (MathF.Max(1f, valueFont.MeasureString(pingText, (uint)valueSize).X) * 0.5f);
            float antiCheatTextWidth = MathF.Max(1f, valueFont.MeasureString(antiCheatText, (uint)valueSize).X);
            float antiCheatStartX = antiCheatCenterX - (antiCheatTextWidth * 0.5f);
            // The anti-cheat status dot sits 14 pixels left of the centered Yes/No text.
            float antiCheatDotX = antiCheatStartX - 14f;
            float playersStartX = playersCenterX - (MathF.Max(1f, valueFont.MeasureString(playersText, (uint)valueSize).X) * 0.5f);
            batch.DrawString(displayName, uiFont, nameSize, new Vector2(nameX, nameTextY), rowText);
            batch.DrawString(modeText, valueFont, valueSize, new Vector2(modeStartX, modeTextY), rowText);
            batch.DrawString(rankedText, valueFont, valueSize, new Vector2(rankedStartX, rankedTextY), rowText);
            batch.DrawString(versionText, valueFont, valueSize, new Vector2(versionStartX, versionTextY), rowText);
            batch.DrawString(pingText, valueFont, valueSize, new Vector2(pingStartX, pingTextY), rowText);
            batch.DrawCircle(new Vector2(antiCheatDotX, rowRect.Y + (rowRect.Height * 0.5f)), 4f, entry.AntiCheatEnabled
                ? new Color(73, 191, 115, 255)
                : new Color(200, 96, 96, 255));
            batch.DrawString(antiCheatText, valueFont, valueSize, new Vector2(antiCheatStartX, antiCheatTextY), rowText);
            batch.DrawString(playersText, valueFont, valueSize, new Vector2(playersStartX, playersTextY), rowText);
        }

        if (servers.Count == 0)
        {
            batch.DrawString("No servers listed yet. Refresh to discover.", valueFont, emptyStateSize, new Vector2(ServerListRect.X + 14, ServerListRect.Y + 58), new Color(96, 110, 132, 226));
        }

        // The scrollbar appears only when more servers exist than rows fit.
        if (servers.Count > rows)
        {
            DrawListScrollbar(batch, rows);
        }
    }

    /// <summary>
    /// Uses the measured glyph bounds (top offset and height) so the visible ink is centered in the
    /// row, not the font's line box; the height is floored at 1 and the size at 1.
    /// </summary>
    private static float CenterTextYInRect(Font font, string text, int size, Rectangle rect)
    {
        (_, float top, _, float height) = font.MeasureStringBounds(text, (uint)Math.Max(1, size));
        float safeHeight = MathF.Max(1f, height);
        return rect.Y + (rect.Height * 0.5f) - (top + (safeHeight * 0.5f));
    }

    /// <summary>
    /// Sums the width of every hint, takes 18 pixels off once, centers the strip under the panel
    /// with at least 12 pixels of left margin, and then draws each hint at the x that the previous
    /// DrawInputHint returned.
    /// </summary>
    private void DrawFooterHints(GraphicsDrawer batch, Font uiFont, Rectangle popup)
    {
        int size = Math.Clamp((int)MathF.Round(17f * UiScale), 12, 17);
        (string keyboardLabel, ControllerButton? controllerButton, string action)[] hints =
        [
            (GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiNavigateUp) + "/" + GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiNavigateDown), ControllerButton.Dpad, "Navigate"),
            ("Enter", ControllerButton.A, "Join"),
            ("R", ControllerButton.Y, "Refresh"),
            ("H", ControllerButton.Start, "Host"),
            (GameApp.GetKeyBindingLabel(AbsorbGame.ControlAction.UiBack), ControllerButton.B, "Back")
        ];
        float totalWidth = 0f;
        for (int i = 0; i < hints.Length; i++)
        {
            totalWidth += GameApp.MeasureInputHintWidth(uiFont, hints[i].keyboardLabel, hints[i].controllerButton, hints[i].action, size);
        }
        if (hints.Length > 0)
        {
            totalWidth -= 18f;
        }
        float cursorX = popup.X + MathF.Max(12f, (popup.Width - totalWidth) * 0.5f);
        float hintBaselineY = popup.Bottom + 5f;
        for (int i = 0; i < hints.Length; i++)
        {
            cursorX = GameApp.DrawInputHint(batch, uiFont, cursorX, hintBaselineY, hints[i].keyboardLabel, hints[i].controllerButton, hints[i].action, Color.White, size);
        }
    }

    /// <summary>
    /// Moves the scroll offset only as far as needed. With 5 visible rows, offset 0 and selection
    /// 7, the last visible row is 4, so the offset becomes 3; the clamp to servers.Count - 5 then
    /// stops the list from scrolling past its end.
    /// </summary>
    private void EnsureSelectedServerVisible()
    {
        int visibleRows = GetVisibleRowsForLayout();
        if (selectedServerIndex < 0)
        {
            listScrollOffset = 0;
            return;
        }
        if (selectedServerIndex < listScrollOffset)
        {
            listScrollOffset = selectedServerIndex;
        }
        int lastVisible = listScrollOffset + visibleRows - 1;
        if (selectedServerIndex > lastVisible)
        {
            listScrollOffset = selectedServerIndex - visibleRows + 1;
        }
        listScrollOffset = Math.Clamp(listScrollOffset, 0, Math.Max(0, servers.Count - visibleRows));
    }

    /// <summary>
    /// Counts how many rows fit below the header with a 12-pixel bottom margin. At scale 1 with
    /// five servers the list is 311 tall: (311 - 12 - 40 + 5) / 52 = 5 rows. With one server the
    /// panel is raised to 240, leaving room for 3.
    /// </summary>
    private int GetVisibleRowsForLayout()
    {
        int safeBottom = ServerListRect.Height - 12;
        int available = Math.Max(1, safeBottom - ListHeaderHeight);
        return Math.Clamp(Math.Max(1, (available + RowGap) / Math.Max(1, RowStep)), 1, MaxVisibleRows);
    }

    /// <summary>
    /// Cuts by character count: "Absorb Arena" at 8 becomes "Absor...", and limits of 3 or less
    /// return a plain prefix without an ellipsis.
    /// </summary>
    private static string FitText(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length <= maxLength)
        {
            return text;
        }
        if (maxLength <= 3)
        {
            return text[..maxLength];
        }
        return text[..(maxLength - 3)] + "...";
    }

    /// <summary>
    /// Blank text and widths of 16 pixels or less return empty. Otherwise one character at a time
    /// is removed from the end and "..." is added until the result fits, which measures once per
    /// removed character; if even one character plus "..." is too wide, "..." alone is returned.
    /// </summary>
    private static string FitTextByWidth(Font font, string text, int size, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        if (maxWidth <= 16f)
        {
            return string.Empty;
        }
        if (font.MeasureString(text, (uint)size).X <= maxWidth)
        {
            return text;
        }

        string candidate = text;
        while (candidate.Length > 1)
        {
            candidate = candidate[..^1];
            string withEllipsis = candidate + "...";
            if (font.MeasureString(withEllipsis, (uint)size).X <= maxWidth)
            {
                return withEllipsis;
            }
        }
        return "...";
    }

    /// <summary>
    /// Mode keys are trimmed and lowercased first. "rotation:teams" shows as "Rotation (Teams)" and
    /// any other rotation suffix as "Rotation (FFA)". Known aliases map to fixed labels; an unknown
    /// key such as "koth" becomes "Koth", and keys longer than 12 characters stay lowercase as they
    /// are.
    /// </summary>
    private static string FormatGameModeLabel(string gameMode)
    {
        if (string.IsNullOrWhiteSpace(gameMode))
        {
            return "FFA";
        }
        string key = gameMode.Trim().ToLowerInvariant();
        if (key.StartsWith("rotation:", StringComparison.Ordinal))
        {
            string item = key["rotation:".Length..];
            return item switch
            {
                "teams" => "Rotation (Teams)",
                _ => "Rotation (FFA)"
            };
        }
        return key switch
        {
            "ffa" or "freeforall" or "free-for-all" or "free_for_all" => "FFA",
            "teams" or "team" => "Teams",
            "rotation" or "rotate" => "Rotation",
            _ => key.Length > 12 ? key : char.ToUpperInvariant(key[0]) + key[1..]
        };
    }

    /// <summary>
    /// A negative ping (failed or skipped) shows as "--" and anything above 999 as "&gt;999", so
    /// the column width stays bounded.
    /// </summary>
    private static string FormatPingLabel(int pingMs)
    {
        if (pingMs < 0)
        {
            return "--";
        }
        if (pingMs > 999)
        {
            return ">999";
        }
        return pingMs.ToString();
    }

    /// <summary>
    /// A server ID, when present, is the identity on its own. Otherwise address, port, normalized
    /// mode and lowercased name together form the key, so one endpoint listed under two names
    /// counts as two servers.
    /// </summary>
    private static string BuildServerIdentityKey(ServerDirectoryInfo entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.ServerId))
        {
            return "id:" + entry.ServerId.Trim();
        }
        string mode = entry.IsRanked ? "ranked" : entry.GameMode;
        string normalizedMode = string.IsNullOrWhiteSpace(mode)
            ? "ffa"
            : mode.Trim().ToLowerInvariant();
        string normalizedName = string.IsNullOrWhiteSpace(entry.Name)
            ? string.Empty
            : entry.Name.Trim().ToLowerInvariant();
        return $"ep:{entry.Address}:{entry.Port}:{normalizedMode}:{normalizedName}";
    }

    /// <summary>
    /// The thumb height is the visible share of the list, clamped to 20–100% of the track and at
    /// least 24 pixels; its position is offset divided by the maximum offset. For 5 of 20 rows the
    /// thumb is a quarter of the track, and offset 15 puts it at the bottom.
    /// </summary>
    private void DrawListScrollbar(GraphicsDrawer batch, int visibleRows)
    {
        Rectangle track = new(ServerListRect.Right - 13, ServerRowStartY, 6, Math.Max(30, (visibleRows * RowStep) - RowGap - 4));
        batch.DrawRectangle(track, new Color(154, 182, 214, 96));
        batch.DrawRectangle(track, new Color(138, 168, 203, 184), false, 1f);
        int maxScroll = Math.Max(1, servers.Count - visibleRows);
        float t = Math.Clamp((float)listScrollOffset / maxScroll, 0f, 1f);
        int thumbHeight = Math.Max(24, (int)(track.Height * Math.Clamp((float)visibleRows / Math.Max(visibleRows, servers.Count), 0.2f, 1f)));
        int thumbY = track.Y + (int)((track.Height - thumbHeight) * t);
        Rectangle thumb = new(track.X, thumbY, track.Width, thumbHeight);
        batch.DrawRectangle(thumb, ControlAccentFill);
        batch.DrawRectangle(thumb, ControlAccentBorder, false);
    }

    /// <summary>
    /// Returns the first non-loopback IPv4 address found for the machine's host name; a lookup
    /// error or no such address gives the loopback address.
    /// </summary>
    private static string GetLocalIPv4()
    {
        try
        {
            string hostName = Dns.GetHostName();
            foreach (IPAddress address in Dns.GetHostAddresses(hostName))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                {
                    return address.ToString();
                }
            }
        }
        catch
        {
        }
        return "127.0.0.1";
    }

    /// <summary>
    /// Measures the time a TCP connect to the game port takes, with a 450 ms cancellation; invalid
    /// input, a timeout or a refused connection all give -1.
    /// </summary>
    private static async Task<int> QueryServerPingMsAsync(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
        {
            return -1;
        }
        try
        {
            using TcpClient probe = new();
            using CancellationTokenSource timeout = new(millisecondsDelay: 450);
            Stopwatch stopwatch = Stopwatch.StartNew();
            await probe.ConnectAsync(host.Trim(), port, timeout.Token);
            stopwatch.Stop();
            return Math.Max(0, (int)MathF.Round((float)stopwatch.Elapsed.TotalMilliseconds));
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Edges are inclusive, so a point on the right or bottom border still counts as inside.
    /// </summary>
    private static bool Contains(Rectangle rect, Vector2 point)
    {
        return point.X >= rect.X && point.X <= rect.X + rect.Width &&
               point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
    }

    private IEnumerable<string> GetDirectorySeeds(string directHost)
    {
        HashSet<string> seeds = new(StringComparer.OrdinalIgnoreCase)
        {
            "127.0.0.1",
            "localhost",
            GetLocalIPv4()
        };
        if (!string.IsNullOrWhiteSpace(activeMasterHost))
        {
            seeds.Add(activeMasterHost.Trim());
        }
        if (!string.IsNullOrWhiteSpace(configuredDirectoryEndpoint))
        {
            seeds.Add(configuredDirectoryEndpoint.Trim());
        }
        if (!string.IsNullOrWhiteSpace(directHost))
        {
            seeds.Add(directHost.Trim());
        }
        if (!string.IsNullOrWhiteSpace(advertiseAddress))
        {
            seeds.Add(advertiseAddress.Trim());
        }
        return seeds.Where(s => !string.IsNullOrWhiteSpace(s));
    }

    /// <summary>
    /// Prefers the directory that answered in the last refresh, then the configured endpoint, and
    /// finally the last direct-join address.
    /// </summary>
    private string ResolveDirectoryEndpoint()
    {
        if (!string.IsNullOrWhiteSpace(activeMasterHost))
        {
            return activeMasterHost.Trim();
        }
        if (!string.IsNullOrWhiteSpace(configuredDirectoryEndpoint))
        {
            return configuredDirectoryEndpoint.Trim();
        }
        return joinAddress.Trim();
    }

    /// <summary>
    /// A non-blank ABSORB_DIRECTORY_ENDPOINT environment variable overrides MasterServerDefaults.
    /// </summary>
    private static string GetConfiguredDirectoryEndpoint()
    {
        string? env = Environment.GetEnvironmentVariable("ABSORB_DIRECTORY_ENDPOINT");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }
        return MasterServerDefaults.GetDirectoryEndpoint();
    }

    /// <summary>
    /// Filled entirely inside the background refresh task and read on the UI thread only after the
    /// task has completed.
    /// </summary>
    private sealed class RefreshResult
    {
        public string MasterHost { get; set; } = string.Empty;
        public int MasterCount { get; set; }
        public string Status { get; set; } = string.Empty;
        public List<ServerDirectoryInfo> Servers { get; } = [];
    }
}
