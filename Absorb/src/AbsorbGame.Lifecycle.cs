using System.Diagnostics;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Scene.UI;

namespace Absorb;

public sealed partial class AbsorbGame : Game
{
    private static readonly IReadOnlyList<(int Width, int Height)> SupportedResolutions =
    [
        (800, 600), (1024, 768), (1280, 720), (1280, 800), (1366, 768), (1440, 900),
        (1600, 900), (1680, 1050), (1920, 1080), (2560, 1440), (3840, 2160)
    ];

    private readonly AbsorbClientSettings clientSettings;
    private readonly string settingsPath;
    private readonly string legacySettingsJsonPath;
    private readonly string accountStatePath;
    private readonly Dictionary<AbsorbSimulation.VirusKind, Virus> renderViruses = new();
    private GraphicsDrawer? overlayBatch;
    private int shutdownDone;

    public Font? UiFont { get; private set; }
    public Font? TitleFont { get; private set; }
    public Font? MonoFont { get; private set; }
    public Font? HudFont { get; private set; }
    public NotificationComponent Notifications { get; private set; } = null!;

    public AbsorbGame()
    {
        var directory = Environment.CurrentDirectory;
        settingsPath = Path.Combine(directory, "absorb_client.ini");
        legacySettingsJsonPath = Path.Combine(directory, "absorb_client.json");
        accountStatePath = Path.Combine(directory, "absorb_account.json");
        // The legacy JSON path is handed to the loader here, and the legacy cleanup only runs
        // after it.
        clientSettings = AbsorbClientSettings.LoadOrCreate(settingsPath, legacySettingsJsonPath);
        LoadAccountStateStore();
        CleanupLegacySettingsFile();
        InitializeAccountSession();
        // Bindings are read from the settings just loaded, before any input is polled.
        LoadBindings();
        // Window properties come from saved settings, before Initialize runs.
        Properties.Width = ConfiguredWidth;
        Properties.Height = ConfiguredHeight;
        Properties.ResolutionMode = ConfiguredWindowMode;
        Properties.VSyncronization = ConfiguredVSync;
        Properties.Settings.Antialising = GetAntiAliasingMode(clientSettings.EnableFxaa, clientSettings.FxaaAmount);
        // Runs last so pendingTopMassToSubmit starts from the AccountTopMass just loaded.
        ResetAccountSessionStats();
    }

    public int ConfiguredWidth => clientSettings.Width;
    public int ConfiguredHeight => clientSettings.Height;
    /// <summary>
    /// A WindowMode string that doesn't parse (case-insensitively) falls back to the Fullscreen
    /// flag.
    /// </summary>
    public ResulotionMode ConfiguredWindowMode => Enum.TryParse<ResulotionMode>(clientSettings.WindowMode, true, out var mode)
        ? mode
        : clientSettings.Fullscreen ? ResulotionMode.Fullscreen : ResulotionMode.Windowed;
    public bool ConfiguredVSync => clientSettings.EnableVSync;
    public float ConfiguredMsaaAmount => clientSettings.FxaaAmount;
    public bool ConfiguredEntityShadows => clientSettings.EnableEntityShadows;
    public bool ConfiguredEntityBorders => clientSettings.EnableEntityBorders;
    public bool ConfiguredWaveMotion => clientSettings.EnableWaveMotion;
    public bool ConfiguredMiniMap => clientSettings.EnableMiniMap;
    public bool ConfiguredNetworkStats => clientSettings.EnableNetworkStatsOverlay;
    public bool ConfiguredFpsStats => clientSettings.EnableFpsStatsOverlay;
    public AnimationSmoothingMode ConfiguredAnimationSmoothing => clientSettings.AnimationSmoothing;
    /// <summary>
    /// Volumes are held to 0–1 whatever the settings file holds.
    /// </summary>
    public float ConfiguredMasterVolume => Math.Clamp(clientSettings.MasterVolume, 0f, 1f);
    public float ConfiguredSfxVolume => Math.Clamp(clientSettings.SfxVolume, 0f, 1f);
    public bool ConfiguredBackgroundSongs => clientSettings.EnableBackgroundSongs;

    private static uint GetAntiAliasingMode(bool enabled, float amount)
    {
        // Gives 2, 4, 6 or 8 samples, or 0 when off: 0.5 gives round(2) × 2 = 4; 0.1 rounds to 0
        // and is lifted to 1, giving 2; anything above 1 gives 8.
        return enabled && amount > 0.001f ? (uint)(Math.Clamp((int)MathF.Round(amount * 4f), 1, 4) * 2) : 0u;
    }

    public override void Initialize()
    {
        base.Initialize();
        Notifications = new NotificationComponent(this);
        // Shutdown also runs from UnloadContent; its guard lets only the first call do the work.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
        SetCameraModeSetting(clientSettings.CameraMode);
        // Must run before the saved-session check below, which skips itself without internet. Both
        // block startup on network calls.
        RefreshConnectivityStateAtStartup();
        ValidateSavedAccountSessionOnStartup();
    }

    public override void LoadContent()
    {
        base.LoadContent();
        UiFont = Content.LoadFont("Fonts/DejaVuSans.ttf");
        TitleFont = Content.LoadFont("Fonts/DejaVuSans-Bold.ttf");
        MonoFont = Content.LoadFont("Fonts/DejaVuSansMono.ttf");
        // The HUD shares the bold title font.
        HudFont = TitleFont;
        Notifications.Font = UiFont;
        overlayBatch = new GraphicsDrawer(GraphicsDevice);
        LoadAudio();
        foreach (var virus in new Virus[] { new RegularVirus(), new ClassicVirus(), new CancerVirus(), new SplitVirus(), new RiftVirus(), new LeechVirus() })
        {
            virus.LoadContent(Content);
            // Keyed by Kind; a second virus of the same Kind would replace the first.
            renderViruses[virus.Kind] = virus;
        }

        ChangeScene(new StartupWarningScreen(this));
        CheckForUpdatesAtStartup();
    }

    public override void UnloadContent()
    {
        // Saves settings and sends offline presence before scenes and content are torn down.
        Shutdown();
        SceneSystem.ClearScenes();
        foreach (var virus in renderViruses.Values)
        {
            virus.UnloadContent();
        }

        foreach (var song in backgroundSongs)
        {
            song.Stop();
        }

        overlayBatch?.Dispose();
        base.UnloadContent();
    }

    public override void Update(GameTime gameTime)
    {
        // Sampled first so scenes updated in base.Update see this frame's pad presses and wheel
        // delta.
        SampleInputState();
        Notifications.Update(gameTime);
        base.Update(gameTime);
        UpdateAccountPresenceAndOnlineCount(gameTime.UnscaledDelta);
        UpdateMusicKeys();
        // Runs right after the music keys so a play, stop or skip takes effect in the same frame.
        UpdateBackgroundSongPlayback();
    }

    public override void Draw(GameTime gameTime)
    {
        base.Draw(gameTime);
        Notifications.Draw(gameTime);
        if (ConfiguredFpsStats && overlayBatch != null)
        {
            DrawFpsOverlay(overlayBatch);
        }
    }

    internal void ChangeScene(AbsorbScene scene)
    {
        // Replaces the whole scene stack; ShowPopup pushes onto it instead.
        SceneSystem.ClearScenes();
        SceneSystem.AddScene(scene);
    }

    internal void ShowPopup(AbsorbScene popup) => SceneSystem.AddScene(popup);

    internal void ClosePopup(AbsorbScene popup) => SceneSystem.RemoveScene(popup);

    public void RestartApplication()
    {
        SaveClientSettings();
        try
        {
            var executable = Environment.ProcessPath ?? "dotnet";
            var start = new ProcessStartInfo(executable) { WorkingDirectory = Environment.CurrentDirectory };
            // Under the dotnet host, ProcessPath is the host itself, so the game assembly must be
            // passed as its argument.
            if (Path.GetFileNameWithoutExtension(executable) == "dotnet")
            {
                start.ArgumentList.Add(typeof(AbsorbGame).Assembly.Location);
            }

            Process.Start(start);
        }
        catch
        {
            // Fall through to exit; the player can start the game again.
        }

        // Runs whether or not the new process started; Environment.Exit raises ProcessExit, which
        // calls Shutdown.
        Environment.Exit(0);
    }

    private void Shutdown()
    {
        // Interlocked so the UnloadContent and ProcessExit paths, possibly on different threads,
        // can't both run the body.
        if (Interlocked.Exchange(ref shutdownDone, 1) == 1)
        {
            return;
        }

        SendOfflinePresenceBestEffort();
        SaveClientSettings();
        accountClient?.Dispose();
    }

    public void NotifyInfo(string title, string message, float durationSeconds = 4f, NotificationAnchor anchor = NotificationAnchor.BottomRight, NotificationAnimationStyle style = NotificationAnimationStyle.Slide, bool unique = false)
        => Notify(NotificationIconType.Info, title, message, durationSeconds, anchor, style, unique);

    public void NotifySuccess(string title, string message, float durationSeconds = 4f, NotificationAnchor anchor = NotificationAnchor.BottomRight, NotificationAnimationStyle style = NotificationAnimationStyle.Slide, bool unique = false)
        => Notify(NotificationIconType.Success, title, message, durationSeconds, anchor, style, unique);

    public void NotifyWarning(string title, string message, float durationSeconds = 4f, NotificationAnchor anchor = NotificationAnchor.BottomRight, NotificationAnimationStyle style = NotificationAnimationStyle.Slide, bool unique = false)
        => Notify(NotificationIconType.Warning, title, message, durationSeconds, anchor, style, unique);

    public void NotifyError(string title, string message, float durationSeconds = 4f, NotificationAnchor anchor = NotificationAnchor.BottomRight, NotificationAnimationStyle style = NotificationAnimationStyle.Slide, bool unique = false)
        => Notify(NotificationIconType.Error, title, message, durationSeconds, anchor, style, unique);

    private void Notify(NotificationIconType icon, string title, string message, float durationSeconds, NotificationAnchor anchor, NotificationAnimationStyle style, bool unique)
    {
        // With unique set, a notice whose title and message match one already listed is not added
        // again.
        if (unique && Notifications.Notifications.Any(n => n.Title == title && n.Message == message))
        {
            return;
        }

        Notifications.Show(title, message, icon, anchor, style, durationSeconds);
    }
}
