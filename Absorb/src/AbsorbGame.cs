/*
 * Keeps the game's client settings in one clientSettings object: the setters clamp or normalize
 * incoming values, mirror some of them into live objects (key fields, window properties, audio
 * listener, camera), and persist only when SaveClientSettings runs. Account identity and the
 * overlay flags go to a separate JSON file at accountStatePath, which is filled once from the
 * legacy settings JSON when that file is missing. Input polling helpers report the first held key
 * or button, for use when rebinding controls. Smoothing presets, cull-bounds math and a
 * virus-renderer lookup support the world drawing code.
 */
using System.Collections.Generic;
using System.Text.Json;
using Absorb.Networking;
using Absorb.Rendering;
using SFML.Audio;
using SFML.Game.Framework;
using SFML.Game.Framework.Animation;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Networking;
using SFML.Graphics;

namespace Absorb;

public sealed partial class AbsorbGame : Game
{
    /// <summary>
    /// Setting save to false lets a caller apply several settings and write the file once at the
    /// end.
    /// </summary>
    internal void SetSinglePlayerGameMode(string mode, bool save = true)
    {
        clientSettings.SinglePlayerGameMode = NormalizeHostGameMode(mode);
        if (save)
        {
            SaveClientSettings();
        }
    }

    /// <summary>
    /// Builds a host configuration from stored settings by applying the same defaults and clamps
    /// that SetHostServerSettings uses, so a stored value that is out of range still comes back
    /// usable. For example, a stored world width of 500 is returned as 1200.
    /// </summary>
    internal HostServerSettings GetHostServerSettings()
    {
        // The directory host and port come from MasterServerDefaults and the fixed 7778, not from
        // the stored HostDirectoryHost and HostDirectoryPort values.
        var directoryHost = MasterServerDefaults.GetDirectoryEndpoint();
        var gameMode = NormalizeHostGameMode(clientSettings.HostGameMode);
        // A blank or whitespace-only name becomes the player's display name followed by "'s
        // Server". Any other name is trimmed.
        var serverName = string.IsNullOrWhiteSpace(clientSettings.HostServerName)
            ? $"{DisplayPlayerName}'s Server"
            : clientSettings.HostServerName.Trim();
        var advertiseAddress = string.IsNullOrWhiteSpace(clientSettings.HostAdvertiseAddress)
            ? "127.0.0.1"
            : clientSettings.HostAdvertiseAddress.Trim();
        return new HostServerSettings
        {
            GamePort = Math.Clamp(clientSettings.HostGamePort, 1, 65535),
            ServerName = serverName,
            AdvertiseAddress = advertiseAddress,
            DirectoryHost = directoryHost,
            DirectoryPort = 7778,
            WorldWidth = Math.Clamp(clientSettings.HostWorldWidth, 1200f, 24000f),
            WorldHeight = Math.Clamp(clientSettings.HostWorldHeight, 1200f, 24000f),
            BotCount = Math.Clamp(clientSettings.HostBotCount, 0, 200),
            PelletCount = Math.Clamp(clientSettings.HostPelletCount, 50, 4000),
            VirusCount = Math.Clamp(clientSettings.HostVirusCount, 0, 500),
            TargetWinMass = Math.Clamp(clientSettings.HostTargetWinMass, 200, 50000),
            GameMode = gameMode
        };
    }

    /// <summary>
    /// Stores a host configuration field by field, clamping each value to the same range
    /// GetHostServerSettings applies. As a result, settings saved and then read back always match.
    /// </summary>
    internal void SetHostServerSettings(HostServerSettings settings, bool save = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Any directory host or port carried in settings is replaced by the default endpoint and
        // port 7778.
        var directoryHost = MasterServerDefaults.GetDirectoryEndpoint();

        clientSettings.HostGamePort = Math.Clamp(settings.GamePort, 1, 65535);
        clientSettings.HostServerName = string.IsNullOrWhiteSpace(settings.ServerName)
            ? $"{DisplayPlayerName}'s Server"
            : settings.ServerName.Trim();
        clientSettings.HostAdvertiseAddress = string.IsNullOrWhiteSpace(settings.AdvertiseAddress)
            ? "127.0.0.1"
            : settings.AdvertiseAddress.Trim();
        clientSettings.HostDirectoryHost = directoryHost;
        clientSettings.HostDirectoryPort = 7778;
        clientSettings.HostWorldWidth = Math.Clamp(settings.WorldWidth, 1200f, 24000f);
        clientSettings.HostWorldHeight = Math.Clamp(settings.WorldHeight, 1200f, 24000f);
        clientSettings.HostBotCount = Math.Clamp(settings.BotCount, 0, 200);
        clientSettings.HostPelletCount = Math.Clamp(settings.PelletCount, 50, 4000);
        clientSettings.HostVirusCount = Math.Clamp(settings.VirusCount, 0, 500);
        clientSettings.HostTargetWinMass = Math.Clamp(settings.TargetWinMass, 200, 50000);
        clientSettings.HostGameMode = NormalizeHostGameMode(settings.GameMode);

        if (save)
        {
            SaveClientSettings();
        }
    }

    /// <summary>
    /// Returns null for blank input and for input left with no allowed characters. Otherwise it
    /// keeps only letters, digits, spaces, hyphens and underscores, trims the result and caps it at
    /// 16 characters. For example, "  Jo!hn  Doe?? " becomes "John  Doe", and the inner double
    /// space is kept.
    /// </summary>
    private static string? NormalizePlayerName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var sanitized = new System.Text.StringBuilder();
        var trimmed = name.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
            {
                sanitized.Append(c);
            }
        }

        // Trimming again is needed because removing disallowed characters can expose spaces at the
        // ends, as in "! Ann" becoming " Ann".
        var result = sanitized.ToString().Trim();
        if (result.Length == 0)
        {
            return null;
        }

        if (result.Length > 16)
        {
            result = result[..16];
        }

        return result;
    }

    public IReadOnlyList<(int Width, int Height)> GetResolutionPresets() => SupportedResolutions;

    /// <summary>
    /// Returns the same list as GetResolutionPresets.
    /// </summary>
    public IReadOnlyList<(int Width, int Height)> GetSupportedResolutions() => SupportedResolutions;

    /// <summary>
    /// Any action not listed falls back to the move-up key rather than throwing.
    /// </summary>
    public Keys GetBinding(ControlAction action) => action switch
    {
        ControlAction.MoveUp => moveUpKey,
        ControlAction.MoveDown => moveDownKey,
        ControlAction.MoveLeft => moveLeftKey,
        ControlAction.MoveRight => moveRightKey,
        ControlAction.Split => splitKey,
        ControlAction.Eject => ejectKey,
        ControlAction.Scoreboard => scoreboardKey,
        ControlAction.SpectatePrevious => spectatePreviousKey,
        ControlAction.SpectateNext => spectateNextKey,
        ControlAction.UiNavigateUp => uiNavigateUpKey,
        ControlAction.UiNavigateDown => uiNavigateDownKey,
        ControlAction.UiNavigateLeft => uiNavigateLeftKey,
        ControlAction.UiNavigateRight => uiNavigateRightKey,
        ControlAction.UiBack => uiBackKey,
        ControlAction.MusicPlay => musicPlayKey,
        ControlAction.MusicStop => musicStopKey,
        ControlAction.MusicPrevious => musicPreviousKey,
        ControlAction.MusicNext => musicNextKey,
        _ => moveUpKey
    };

    /// <summary>
    /// Updates the live key field and its string form in clientSettings together, so input handling
    /// and the next save agree. An action not listed changes nothing, and nothing is written to
    /// disk here.
    /// </summary>
    public void SetBinding(ControlAction action, Keys key)
    {
        switch (action)
        {
            case ControlAction.MoveUp:
                moveUpKey = key;
                clientSettings.MoveUp = key.ToString();
                break;
            case ControlAction.MoveDown:
                moveDownKey = key;
                clientSettings.MoveDown = key.ToString();
                break;
            case ControlAction.MoveLeft:
                moveLeftKey = key;
                clientSettings.MoveLeft = key.ToString();
                break;
            case ControlAction.MoveRight:
                moveRightKey = key;
                clientSettings.MoveRight = key.ToString();
                break;
            case ControlAction.Split:
                splitKey = key;
                clientSettings.Split = key.ToString();
                break;
            case ControlAction.Eject:
                ejectKey = key;
                clientSettings.Eject = key.ToString();
                break;
            case ControlAction.Scoreboard:
                scoreboardKey = key;
                clientSettings.Scoreboard = key.ToString();
                break;
            case ControlAction.SpectatePrevious:
                spectatePreviousKey = key;
                clientSettings.SpectatePrevious = key.ToString();
                break;
            case ControlAction.SpectateNext:
                spectateNextKey = key;
                clientSettings.SpectateNext = key.ToString();
                break;
            case ControlAction.UiNavigateUp:
                uiNavigateUpKey = key;
                clientSettings.UiNavigateUp = key.ToString();
                break;
            case ControlAction.UiNavigateDown:
                uiNavigateDownKey = key;
                clientSettings.UiNavigateDown = key.ToString();
                break;
            case ControlAction.UiNavigateLeft:
                uiNavigateLeftKey = key;
                clientSettings.UiNavigateLeft = key.ToString();
                break;
            case ControlAction.UiNavigateRight:
                uiNavigateRightKey = key;
                clientSettings.UiNavigateRight = key.ToString();
                break;
            case ControlAction.UiBack:
                uiBackKey = key;
                clientSettings.UiBack = key.ToString();
                break;
            case ControlAction.MusicPlay:
                musicPlayKey = key;
                clientSettings.MusicPlay = key.ToString();
                break;
            case ControlAction.MusicStop:
                musicStopKey = key;
                clientSettings.MusicStop = key.ToString();
                break;
            case ControlAction.MusicPrevious:
                musicPreviousKey = key;
                clientSettings.MusicPrevious = key.ToString();
                break;
            case ControlAction.MusicNext:
                musicNextKey = key;
                clientSettings.MusicNext = key.ToString();
                break;
        }
    }

    /// <summary>
    /// Clamps the size to between 800x600 and 7680x4320, so a request for 640x480 is stored as
    /// 800x600. Fullscreen is true only for ResulotionMode.Fullscreen.
    /// </summary>
    public void SetDisplaySettings(int width, int height, ResulotionMode windowMode)
    {
        clientSettings.Width = Math.Clamp(width, 800, 7680);
        clientSettings.Height = Math.Clamp(height, 600, 4320);
        clientSettings.WindowMode = windowMode.ToString();
        clientSettings.Fullscreen = windowMode == ResulotionMode.Fullscreen;
    }

    /// <summary>
    /// Stores the flag and applies it to the window properties at once.
    /// </summary>
    public void SetVSyncSetting(bool enableVSync)
    {
        clientSettings.EnableVSync = enableVSync;
        Properties.VSyncronization = enableVSync;
    }

    public void SetVisualSettings(float msaaAmount, float fidelityFxAmount)
    {
        clientSettings.FxaaAmount = Math.Clamp(msaaAmount, 0f, 1f);
        clientSettings.FidelityFxAmount = 0f;
        // An amount at or below 0.001 counts as off, so a slider left at 0.0005 disables FXAA.
        clientSettings.EnableFxaa = clientSettings.FxaaAmount > 0.001f;
        clientSettings.EnableFidelityFxSharpen = false;
        // The anti-aliasing mode is taken from the stored flag and the clamped amount, after both
        // have been updated.
        Properties.Settings.Antialising = GetAntiAliasingMode(clientSettings.EnableFxaa, clientSettings.FxaaAmount);
    }

    public void SetGameplayVisualSettings(
        bool enableShadows,
        bool enableBorders,
        bool enableWaveMotion,
        bool enableMiniMap,
        AnimationSmoothingMode animationSmoothing)
    {
        clientSettings.EnableEntityShadows = enableShadows;
        clientSettings.EnableEntityBorders = enableBorders;
        clientSettings.EnableWaveMotion = enableWaveMotion;
        clientSettings.EnableMiniMap = enableMiniMap;
        clientSettings.AnimationSmoothing = animationSmoothing;
    }

    /// <summary>
    /// Drops all camera, zoom, flow and per-cell mass smoothing state. The initialized flag is
    /// cleared and the owner id is set to int.MinValue.
    /// </summary>
    public void ResetWorldCameraSmoothing()
    {
        gameplayCameraInitialized = false;
        gameplayCameraOwnerId = int.MinValue;
        gameplayCameraHadTrackedCell = false;
        SceneSystem.AnimationManager.RemoveAnimationChannel(CameraChannel);
        SceneSystem.AnimationManager.RemoveAnimationChannel(ZoomChannel);
        SceneSystem.AnimationManager.RemoveAnimationChannel("absorb.world.flow.origin");
        SceneSystem.AnimationManager.RemoveAnimationChannel("absorb.world.flow.direction");
        SceneSystem.AnimationManager.RemoveAnimationChannel("absorb.world.flow.strength");
        // activeCellMassChannelIds is the only record of which per-cell channel names exist, so it
        // must be walked before it is cleared, or those channels would stay registered.
        if (activeCellMassChannelIds.Count > 0)
        {
            foreach (var id in activeCellMassChannelIds)
            {
                SceneSystem.AnimationManager.RemoveAnimationChannel($"absorb.world.cell.mass.{id}");
            }

            activeCellMassChannelIds.Clear();
        }

        // The scratch and previous-mass maps are keyed by cell id. Clearing them keeps old masses
        // from feeding into smoothing after the reset.
        frameCellMassChannelIds.Clear();
        staleCellMassChannelIds.Clear();
        smoothedCellMassScratch.Clear();
        previousRawCellMassById.Clear();
    }

    public void SetCameraModeSetting(CameraMode2D mode)
    {
        clientSettings.CameraMode = CameraMode2D.TopDown;
        worldCamera.SetMode(CameraMode2D.TopDown);
    }

    public void SetNetworkSettings(bool showNetworkStatsOverlay, bool showFpsStatsOverlay)
    {
        clientSettings.EnableNetworkStatsOverlay = showNetworkStatsOverlay;
        clientSettings.EnableFpsStatsOverlay = showFpsStatsOverlay;
    }

    /// <summary>
    /// Volumes are clamped to 0 to 1 before ApplyAudioSettings scales them. Playback is then
    /// updated so that turning background songs on or off takes effect immediately.
    /// </summary>
    public void SetAudioSettings(float masterVolume, float sfxVolume, bool enableBackgroundSongs)
    {
        clientSettings.MasterVolume = Math.Clamp(masterVolume, 0f, 1f);
        clientSettings.SfxVolume = Math.Clamp(sfxVolume, 0f, 1f);
        clientSettings.EnableBackgroundSongs = enableBackgroundSongs;
        ApplyAudioSettings();
        UpdateBackgroundSongPlayback();
    }

    /// <summary>
    /// The settings file is written first, then the account store. The account store write swallows
    /// its own errors.
    /// </summary>
    public void SaveClientSettings()
    {
        clientSettings.Save(settingsPath);
        SaveAccountStateStore();
    }

    /// <summary>
    /// The legacy JSON is deleted only once the current settings file exists. After deletion,
    /// TryMigrateLegacyAccountStateFromClientFile has no source left to read account fields from.
    /// </summary>
    private void CleanupLegacySettingsFile()
    {
        try
        {
            if (File.Exists(settingsPath) && File.Exists(legacySettingsJsonPath))
            {
                File.Delete(legacySettingsJsonPath);
            }
        }
        catch
        {
            // Keep running even if cleanup fails.
        }
    }

    /// <summary>
    /// When the account file is missing, the legacy migration is tried instead, and that migration
    /// writes the account file so later loads take the normal path. Any read or parse error leaves
    /// the current clientSettings values untouched.
    /// </summary>
    private void LoadAccountStateStore()
    {
        try
        {
            if (!File.Exists(accountStatePath))
            {
                TryMigrateLegacyAccountStateFromClientFile();
                return;
            }

            var json = File.ReadAllText(accountStatePath);
            var state = JsonSerializer.Deserialize<AccountStateStore>(json);
            // A file containing only JSON null deserializes to null, and the current values are
            // kept.
            if (state == null)
            {
                return;
            }

            // Missing strings become empty and are trimmed. Only these five fields are read from
            // the store.
            clientSettings.AccountUsername = (state.AccountUsername ?? string.Empty).Trim();
            clientSettings.AccountToken = (state.AccountToken ?? string.Empty).Trim();
            clientSettings.ClientUniqueId = (state.ClientUniqueId ?? string.Empty).Trim();
            clientSettings.EnableNetworkStatsOverlay = state.EnableNetworkStatsOverlay;
            clientSettings.EnableFpsStatsOverlay = state.EnableFpsStatsOverlay;
        }
        catch
        {
            // Ignore malformed account state and continue with defaults.
        }
    }

    /// <summary>
    /// Copies account fields from the legacy settings JSON into clientSettings, one property at a
    /// time, skipping properties that are absent. Any exception aborts the remaining fields and
    /// skips the save, for example a non-string AccountUsername making GetString throw.
    /// </summary>
    private void TryMigrateLegacyAccountStateFromClientFile()
    {
        try
        {
            if (!File.Exists(legacySettingsJsonPath))
            {
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(legacySettingsJsonPath));
            var root = document.RootElement;
            if (root.TryGetProperty("AccountUsername", out var usernameElement))
            {
                clientSettings.AccountUsername = usernameElement.GetString() ?? string.Empty;
            }

            if (root.TryGetProperty("AccountToken", out var tokenElement))
            {
                clientSettings.AccountToken = tokenElement.GetString() ?? string.Empty;
            }

            if (root.TryGetProperty("ClientUniqueId", out var clientUniqueIdElement))
            {
                clientSettings.ClientUniqueId = clientUniqueIdElement.GetString() ?? string.Empty;
            }

            // Counters are taken only when they parse as Int32, and negative values are raised to
            // 0, so -3 is stored as 0.
            if (root.TryGetProperty("AccountKills", out var killsElement) && killsElement.TryGetInt32(out var kills))
            {
                clientSettings.AccountKills = Math.Max(0, kills);
            }

            if (root.TryGetProperty("AccountDeaths", out var deathsElement) && deathsElement.TryGetInt32(out var deaths))
            {
                clientSettings.AccountDeaths = Math.Max(0, deaths);
            }

            if (root.TryGetProperty("AccountTopMass", out var topMassElement) && topMassElement.TryGetInt32(out var topMass))
            {
                clientSettings.AccountTopMass = Math.Max(0, topMass);
            }

            if (root.TryGetProperty("AccountVirusKills", out var virusKillsElement) && virusKillsElement.TryGetInt32(out var virusKills))
            {
                clientSettings.AccountVirusKills = Math.Max(0, virusKills);
            }

            // The overlay flags are read only when the value is a literal true or false.
            // GetBoolean would throw on anything else and end the whole migration.
            if (root.TryGetProperty("EnableNetworkStatsOverlay", out var networkOverlayElement) &&
                (networkOverlayElement.ValueKind == JsonValueKind.True || networkOverlayElement.ValueKind == JsonValueKind.False))
            {
                clientSettings.EnableNetworkStatsOverlay = networkOverlayElement.GetBoolean();
            }

            if (root.TryGetProperty("EnableFpsStatsOverlay", out var fpsOverlayElement) &&
                (fpsOverlayElement.ValueKind == JsonValueKind.True || fpsOverlayElement.ValueKind == JsonValueKind.False))
            {
                clientSettings.EnableFpsStatsOverlay = fpsOverlayElement.GetBoolean();
            }

            // The store is written only after every field has been read without an error.
            SaveAccountStateStore();
        }
        catch
        {
            // Ignore malformed legacy settings fields during migration.
        }
    }

    /// <summary>
    /// Writes only the username, token, client id and two overlay flags as indented JSON. Kill,
    /// death and mass counters are not part of this file. A failed write is ignored and the
    /// in-memory values stay as they are.
    /// </summary>
    private void SaveAccountStateStore()
    {
        try
        {
            var state = new AccountStateStore
            {
                AccountUsername = clientSettings.AccountUsername ?? string.Empty,
                AccountToken = clientSettings.AccountToken ?? string.Empty,
                ClientUniqueId = clientSettings.ClientUniqueId ?? string.Empty,
                EnableNetworkStatsOverlay = clientSettings.EnableNetworkStatsOverlay,
                EnableFpsStatsOverlay = clientSettings.EnableFpsStatsOverlay
            };
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(accountStatePath, json);
        }
        catch
        {
            // Ignore save failures to keep gameplay running.
        }
    }

    /// <summary>
    /// Maps free-form mode text to one of "ffa", "teams", "rotation" or "ranked". Blank and unknown
    /// text become "ffa". For example, " Free-For-All " is trimmed and lowercased to
    /// "free-for-all", which maps to "ffa", and "ctf" also gives "ffa".
    /// </summary>
    private static string NormalizeHostGameMode(string? modeValue)
    {
        if (string.IsNullOrWhiteSpace(modeValue))
        {
            return "ffa";
        }

        return modeValue.Trim().ToLowerInvariant() switch
        {
            "team" => "teams",
            "freeforall" => "ffa",
            "free_for_all" => "ffa",
            "free-for-all" => "ffa",
            "rotate" => "rotation",
            "rotating" => "rotation",
            "ranked" => "ranked",
            "teams" => "teams",
            "rotation" => "rotation",
            _ => "ffa"
        };
    }

    private void ApplyAudioSettings()
    {
        // SFML's listener volume runs from 0 to 100, so a master volume of 0.75 becomes 75.
        var listenerVolumePercent = ConfiguredMasterVolume * 100f;
        Listener.GlobalVolume = listenerVolumePercent;

        // Each background song gets a fixed 20 percent when songs are enabled and 0 otherwise. The
        // SFX volume is not used here.
        var songVolumePercent = ConfiguredBackgroundSongs ? 20f : 0f;
        for (var i = 0; i < backgroundSongs.Count; i++)
        {
            backgroundSongs[i].Volume = songVolumePercent;
        }
    }

    /// <summary>
    /// Enum.GetValues returns values sorted by their underlying number. When several keys are held,
    /// the one with the lowest enum value is reported, and key stays default when nothing is held.
    /// </summary>
    public bool TryGetAnyPressedKey(out Keys key)
    {
        key = default;

        foreach (Keys candidate in Enum.GetValues<Keys>())
        {
            if (!keyboard.IsKeyDown(candidate))
            {
                continue;
            }

            key = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// With no controller connected it returns false at once without polling any buttons.
    /// </summary>
    public bool TryGetAnyPressedControllerButton(out ControllerButton button)
    {
        button = default;
        if (!ControllerConnected)
        {
            return false;
        }

        foreach (ControllerButton candidate in Enum.GetValues<ControllerButton>())
        {
            if (!ControllerPressed(candidate))
            {
                continue;
            }

            button = candidate;
            return true;
        }

        return false;
    }

    public bool TryGetAnyPressedMouseButton(out MouseButton button)
    {
        button = default;
        foreach (MouseButton candidate in Enum.GetValues<MouseButton>())
        {
            // ButtonExtra1 is intentionally unsupported.
            if (candidate == MouseButton.None)
            {
                continue;
            }

            if (!mouse.IsButtonDown(candidate))
            {
                continue;
            }

            button = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any mode other than Snappy or UltraSmooth gets the middle profile. Snappy uses the shortest
    /// durations and the stiffest springs, for example a camera duration of 0.04 against 0.07 for
    /// the middle profile and 0.1 for UltraSmooth.
    /// </summary>
    private static SmoothingProfile GetSmoothingProfile(AnimationSmoothingMode mode)
    {
        return mode switch
        {
            AnimationSmoothingMode.Snappy => new SmoothingProfile(
                CameraDuration: 0.04f,
                RenderDuration: 0.06f,
                SpringPosition: 7000f,
                SpringVelocity: 12f,
                RenderSpringPosition: 30f,
                RenderSpringVelocity: 26f,
                PelletSpringPosition: 28f,
                PelletSpringVelocity: 24f,
                FlowDuration: 0.095f,
                VortexDuration: 0.12f,
                FlowSpringPosition: 4600f,
                FlowSpringVelocity: 3.4f),
            AnimationSmoothingMode.UltraSmooth => new SmoothingProfile(
                CameraDuration: 0.100f,
                RenderDuration: 0.120f,
                SpringPosition: 4400f,
                SpringVelocity: 6f,
                RenderSpringPosition: 14f,
                RenderSpringVelocity: 11f,
                PelletSpringPosition: 12f,
                PelletSpringVelocity: 10f,
                FlowDuration: 0.200f,
                VortexDuration: 0.240f,
                FlowSpringPosition: 2800f,
                FlowSpringVelocity: 2.1f),
            _ => new SmoothingProfile(
                CameraDuration: 0.070f,
                RenderDuration: 0.090f,
                SpringPosition: 4200f,
                SpringVelocity: 6f,
                RenderSpringPosition: 20f,
                RenderSpringVelocity: 14f,
                PelletSpringPosition: 16f,
                PelletSpringVelocity: 13f,
                FlowDuration: 0.160f,
                VortexDuration: 0.180f,
                FlowSpringPosition: 3000f,
                FlowSpringVelocity: 2.2f)
        };
    }

    /// <summary>
    /// Converts the screen's half-size into world units by dividing by zoom, then widens the
    /// rectangle by padding on every side. For example, with a screen width of 1920, zoom 2,
    /// padding 50 and camera X 1000: halfW is 480, so minX is 470 and maxX is 1530.
    /// </summary>
    private void GetWorldCullBounds(Vector2 camera, float zoom, float padding, out float minX, out float maxX, out float minY, out float maxY)
    {
        // Zoom is floored at 0.0001 so that zero or negative zoom cannot divide by zero or flip
        // the bounds.
        var safeZoom = Math.Max(0.0001f, zoom);
        var halfW = ScreenWidth * 0.5f / safeZoom;
        var halfH = ScreenHeight * 0.5f / safeZoom;
        minX = camera.X - halfW - padding;
        maxX = camera.X + halfW + padding;
        minY = camera.Y - halfH - padding;
        maxY = camera.Y + halfH + padding;
    }

    /// <summary>
    /// The byte is cast straight to VirusKind. An unmapped or null entry falls back to the Regular
    /// renderer, and the method throws only when that renderer is missing too.
    /// </summary>
    private Virus GetRenderVirus(byte virusType)
    {
        var kind = (AbsorbSimulation.VirusKind)virusType;
        if (renderViruses.TryGetValue(kind, out var virus) && virus != null)
        {
            return virus;
        }

        if (renderViruses.TryGetValue(AbsorbSimulation.VirusKind.Regular, out var regular) && regular != null)
        {
            return regular;
        }

        throw new InvalidOperationException("Virus renderers not loaded. LoadContent must initialize them before drawing.");
    }

    /// <summary>
    /// Before the gameplay camera is initialized, this returns false with all bounds set to zero,
    /// so callers must check the result before using them.
    /// </summary>
    public bool TryGetGameplayCullBounds(float padding, out float minX, out float maxX, out float minY, out float maxY)
    {
        if (!gameplayCameraInitialized)
        {
            minX = 0f;
            maxX = 0f;
            minY = 0f;
            maxY = 0f;
            return false;
        }

        GetWorldCullBounds(gameplayCamera, gameplayZoom, padding, out minX, out maxX, out minY, out maxY);
        return true;
    }

    /// <summary>
    /// Reads the cached gameplayCull fields rather than recomputing them from the camera. The
    /// padding passed here widens those cached bounds further. While the cache is marked invalid
    /// nothing counts as outside, so nothing is culled.
    /// </summary>
    private bool IsOutsideGameplayCullBounds(Vector2 worldPos, float padding)
    {
        if (!gameplayCullBoundsValid)
        {
            return false;
        }

        return worldPos.X < gameplayCullMinX - padding ||
               worldPos.X > gameplayCullMaxX + padding ||
               worldPos.Y < gameplayCullMinY - padding ||
               worldPos.Y > gameplayCullMaxY + padding;
    }
}
