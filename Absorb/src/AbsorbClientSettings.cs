/*
 * Holds the client's video, effect, audio, profile-boost, input-binding and hosting options, and
 * persists them to a sectioned config file. LoadOrCreate is the entry point: it fills a fresh
 * default instance from an existing config file, otherwise imports a legacy JSON file and rewrites
 * it in config form, otherwise writes the defaults. LoadFromConfig reads property by property
 * through Read helpers that pass a sectionless lookup as the default of the sectioned lookup, and
 * the property's current value as the default of both. Save rebuilds the file through Write
 * helpers whose text formats the readers parse back. Several account and overlay properties have
 * no config key at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using SFML.System;
using SFML.Game.Framework;
using SFML.Game.Framework.Parsers;

namespace Absorb
{
    /// <summary>
    /// Instances are mutable property bags with no locking and no range checks, so volumes, ports
    /// and counts hold whatever was last loaded or assigned.
    /// </summary>
    internal sealed class AbsorbClientSettings
    {
        /// <summary>
        /// These names group keys in the file; renaming one moves where Save writes its keys, and
        /// an existing file would then miss the sectioned lookup and fall back to the sectionless
        /// one or the default.
        /// </summary>
        private const string SectionVideo = "Video";
        private const string SectionPostProcessing = "PostProcessing";
        private const string SectionVisual = "Visual";
        private const string SectionAudio = "Audio";
        private const string SectionProfile = "Profile";
        private const string SectionInputKeyboard = "InputKeyboard";
        private const string SectionInputController = "InputController";
        private const string SectionInputMouse = "InputMouse";
        private const string SectionHosting = "Hosting";
        private const string SectionSinglePlayer = "SinglePlayer";

        /// <summary>
        /// The initializers are the defaults of a fresh instance, and because LoadFromConfig passes
        /// each current value as the fallback, they are also what a key absent from the file
        /// resolves to.
        /// </summary>
        public int Width { get; set; } = 1366;
        public int Height { get; set; } = 768;
        /// <summary>
        /// Fullscreen and WindowMode are saved and loaded as separate keys; this class does not
        /// derive one from the other.
        /// </summary>
        public bool Fullscreen { get; set; } = false;
        public string WindowMode { get; set; } = "Windowed";
        public bool EnableVSync { get; set; } = true;
        public bool EnableFxaa { get; set; } = true;
        /// <summary>
        /// Saved with the invariant culture, so 0.55 is stored as the text 0.55 whatever the
        /// machine's decimal separator.
        /// </summary>
        public float FxaaAmount { get; set; } = 0.55f;
        public bool EnableFidelityFxSharpen { get; set; } = false;
        /// <summary>
        /// Has no initializer, so it starts at 0 unless the file or the legacy JSON supplies a
        /// value.
        /// </summary>
        public float FidelityFxAmount { get; set; }
        public bool EnableGlowEffect { get; set; } = true;
        public bool EnableChromaticAberration { get; set; } = false;
        public bool EnableEntityShadows { get; set; } = true;
        public bool EnableEntityBorders { get; set; } = true;
        public bool EnableWaveMotion { get; set; } = true;
        public bool EnableMiniMap { get; set; } = true;
        /// <summary>
        /// Stored in the file as snappy, balanced or ultra-smooth rather than as the enum member
        /// name; see ToConfigAnimationSmoothing and ParseAnimationSmoothing.
        /// </summary>
        public AnimationSmoothingMode AnimationSmoothing { get; set; } = AnimationSmoothingMode.Balanced;
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value; Save writes it with ToString
        /// and ParseCameraMode reads it back.
        /// </summary>
        public CameraMode2D CameraMode { get; set; }
        public float MasterVolume { get; set; } = 0.92f;
        public float SfxVolume { get; set; } = 0.9f;
        public bool EnableBackgroundSongs { get; set; } = true;
        /// <summary>
        /// Neither this nor EnableFpsStatsOverlay is written by Save or read by LoadFromConfig, so
        /// after a config load both are false until something else in memory sets them.
        /// </summary>
        public bool EnableNetworkStatsOverlay { get; set; } = false;
        public bool EnableFpsStatsOverlay { get; set; } = false;
        /// <summary>
        /// AccountEndpoint, AccountUsername, AccountToken, ClientUniqueId, the counters from
        /// AccountKills through AccountDailyRewardLastClaimUtcTicks, AccountOwnedSkins and
        /// AccountEquippedSkinId have no keys in Save or LoadFromConfig; a config load leaves them
        /// at their initializers, and only the legacy JSON import fills them from disk.
        /// </summary>
        public string AccountEndpoint { get; set; } = string.Empty;
        public string AccountUsername { get; set; } = string.Empty;
        public string AccountToken { get; set; } = string.Empty;
        public bool KeepAccountSignedIn { get; set; } = true;
        public string ClientUniqueId { get; set; } = string.Empty;
        public int AccountKills { get; set; } = 0;
        public int AccountDeaths { get; set; } = 0;
        public int AccountTopMass { get; set; } = 0;
        public int AccountVirusKills { get; set; } = 0;
        public int AccountRankedWins { get; set; } = 0;
        public int AccountRankedLosses { get; set; } = 0;
        /// <summary>
        /// Starts at 1000 rather than 0, and like the other counters it is not persisted by Save.
        /// </summary>
        public int AccountMmr { get; set; } = 1000;
        public int AccountDailyRewardStreak { get; set; } = 0;
        public long AccountDailyRewardLastClaimUtcTicks { get; set; } = 0;
        /// <summary>
        /// The boost expiry values are the only account fields Save writes, as decimal text under
        /// Profile with the Account prefix dropped from the key, for example
        /// SpeedBoostExpiresUtcTicks.
        /// </summary>
        public long AccountSpeedBoostExpiresUtcTicks { get; set; } = 0;
        public long AccountStartMassBoostExpiresUtcTicks { get; set; } = 0;
        public long AccountCoinBoost2ExpiresUtcTicks { get; set; } = 0;
        public long AccountCoinBoost6ExpiresUtcTicks { get; set; } = 0;
        public long AccountCoinBoost8ExpiresUtcTicks { get; set; } = 0;
        public long AccountCoinBoost10ExpiresUtcTicks { get; set; } = 0;
        /// <summary>
        /// A new list is created per instance, so two instances never share one; the list is not
        /// written to the config file.
        /// </summary>
        public List<string> AccountOwnedSkins { get; set; } = new();
        public string AccountEquippedSkinId { get; set; } = string.Empty;
        /// <summary>
        /// Name holds the value and is saved under the lowercase key name; PlayerName has no
        /// storage of its own, so JSON carrying either property name sets the same field.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string PlayerName
        {
            get => Name;
            set => Name = value;
        }
        /// <summary>
        /// Bindings are free-form key names stored and reloaded verbatim with no check against any
        /// key set; MoveLeft and MoveRight share their defaults with SpectatePrevious and
        /// SpectateNext.
        /// </summary>
        public string MoveUp { get; set; } = "W";
        public string MoveDown { get; set; } = "S";
        public string MoveLeft { get; set; } = "A";
        public string MoveRight { get; set; } = "D";
        public string Split { get; set; } = "Space";
        public string Eject { get; set; } = "Q";
        public string Scoreboard { get; set; } = "Tab";
        public string SpectatePrevious { get; set; } = "A";
        public string SpectateNext { get; set; } = "D";
        public string UiNavigateUp { get; set; } = "Up";
        public string UiNavigateDown { get; set; } = "Down";
        public string UiNavigateLeft { get; set; } = "Left";
        public string UiNavigateRight { get; set; } = "Right";
        public string UiBack { get; set; } = "Escape";
        public string MusicPlay { get; set; } = "P";
        public string MusicStop { get; set; } = "O";
        public string MusicPrevious { get; set; } = "K";
        public string MusicNext { get; set; } = "L";
        public string ControllerSplit { get; set; } = "X";
        public string ControllerEject { get; set; } = "B";
        public string ControllerScoreboard { get; set; } = "Middle";
        public string ControllerSpectatePrevious { get; set; } = "LeftBumper";
        public string ControllerSpectateNext { get; set; } = "RightBumper";
        /// <summary>
        /// These four controller navigation entries default to empty strings, and Save writes them
        /// as empty values.
        /// </summary>
        public string ControllerUiNavigateUp { get; set; } = string.Empty;
        public string ControllerUiNavigateDown { get; set; } = string.Empty;
        public string ControllerUiNavigateLeft { get; set; } = string.Empty;
        public string ControllerUiNavigateRight { get; set; } = string.Empty;
        public string ControllerUiBack { get; set; } = "B";
        public string ControllerMusicPlay { get; set; } = "X";
        public string ControllerMusicStop { get; set; } = "Y";
        public string ControllerMusicPrevious { get; set; } = "LeftBumper";
        public string ControllerMusicNext { get; set; } = "RightBumper";
        public string MouseSplit { get; set; } = "Left";
        public string MouseEject { get; set; } = "Right";
        public string MouseScoreboard { get; set; } = "Middle";
        public string MouseSpectatePrevious { get; set; } = "XButton1";
        public string MouseSpectateNext { get; set; } = "XButton2";
        /// <summary>
        /// HostGamePort and HostDirectoryPort are persisted as plain integers; HostDirectoryHost,
        /// unlike the other hosting fields, has no key and stays empty after a config load.
        /// </summary>
        public int HostGamePort { get; set; } = 7777;
        public string HostServerName { get; set; } = "Absorb Hosted";
        public string HostAdvertiseAddress { get; set; } = "127.0.0.1";
        public string HostDirectoryHost { get; set; } = string.Empty;
        public int HostDirectoryPort { get; set; } = 7778;
        public float HostWorldWidth { get; set; } = 5000f;
        public float HostWorldHeight { get; set; } = 5000f;
        public int HostBotCount { get; set; } = 0;
        public int HostPelletCount { get; set; } = 450;
        public int HostVirusCount { get; set; } = 24;
        public int HostTargetWinMass { get; set; } = 1200;
        public string HostGameMode { get; set; } = "ffa";
        public string SinglePlayerGameMode { get; set; } = "ffa";

        /// <summary>
        /// An existing file at path takes precedence; if there is none, a legacy JSON file is
        /// imported and rewritten to path; failing that, defaults are written to path so the next
        /// call finds a file. Only the final default Save can throw out of this method.
        /// </summary>
        public static AbsorbClientSettings LoadOrCreate(string path, string? legacyJsonPath = null)
        {
            // One object serves both as the default result and as the load target, because
            // LoadFromConfig fills it in place.
            var settings = new AbsorbClientSettings();
            try
            {
                if (File.Exists(path))
                {
                    // A failure while constructing ConfigFile or anywhere in LoadFromConfig lands
                    // in the catch below.
                    var config = new ConfigFile(path);
                    LoadFromConfig(settings, config);
                    // Returning here skips the legacy import and does not rewrite the file, so
                    // keys missing from the file are not added until Save is called.
                    return settings;
                }
            }
            catch
            {
                // This is the same object LoadFromConfig was filling, so fields read before the
                // failure keep their file values, the rest keep their defaults, and the broken
                // file is not overwritten.
                return settings;
            }

            // Reached only when path does not exist, so once a config file is present the legacy
            // JSON is never consulted again.
            if (!string.IsNullOrWhiteSpace(legacyJsonPath) && File.Exists(legacyJsonPath))
            {
                try
                {
                    var json = File.ReadAllText(legacyJsonPath);
                    // Case-insensitive matching lets JSON keys such as name or width bind to Name
                    // and Width; unknown keys are ignored and missing ones keep their
                    // initializers.
                    var loaded = JsonSerializer.Deserialize<AbsorbClientSettings>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    // Deserialize returns null for a JSON literal null, and that case falls
                    // through to writing defaults.
                    if (loaded is not null)
                    {
                        // Gives the name a second chance when binding left it null or blank, by
                        // reading the raw document; TryGetProperty is case-sensitive, so only the
                        // exact spellings name and then PlayerName are tried, and a present name
                        // key, even a blank one, stops the search.
                        if (string.IsNullOrWhiteSpace(loaded.Name))
                        {
                            // The using disposes the JsonDocument, which rents pooled buffers.
                            using var doc = JsonDocument.Parse(json);
                            // GetString throws when the property is neither a JSON string nor
                            // null, and the empty catch below then sends control to the defaults
                            // path.
                            if (doc.RootElement.TryGetProperty("name", out var nameProp))
                                loaded.Name = nameProp.GetString() ?? string.Empty;
                            else if (doc.RootElement.TryGetProperty("PlayerName", out var playerNameProp))
                                loaded.Name = playerNameProp.GetString() ?? string.Empty;
                        }
                        // Rewriting the import as a config file makes the next load take the first
                        // branch; values without config keys are dropped from disk here but stay
                        // on the returned object. If this Save throws, loaded is discarded and
                        // defaults are saved instead.
                        loaded.Save(path);
                        return loaded;
                    }
                }
                catch
                {
                }
            }

            // This call sits outside any try, so a failure to write the default file propagates to
            // the caller.
            settings.Save(path);
            return settings;
        }

        /// <summary>
        /// Writes every persisted property and saves to path; the key list must match
        /// LoadFromConfig, because a key written here but not read there, or read under another
        /// section, does not survive a reload.
        /// </summary>
        public void Save(string path)
        {
            var config = new ConfigFile(path);
            // Clear runs before any Set, so whatever the constructor read from the existing file
            // is discarded and the file is rebuilt from these properties alone, which drops
            // sectionless keys and the PlayerName key that loading still accepts.
            config.Clear();
            WriteInt(config, SectionVideo, "Width", Width);
            WriteInt(config, SectionVideo, "Height", Height);
            WriteBool(config, SectionVideo, "Fullscreen", Fullscreen);
            WriteString(config, SectionVideo, "WindowMode", WindowMode);
            WriteBool(config, SectionVideo, "EnableVSync", EnableVSync);
            WriteBool(config, SectionPostProcessing, "EnableFxaa", EnableFxaa);
            WriteFloat(config, SectionPostProcessing, "FxaaAmount", FxaaAmount);
            WriteBool(config, SectionPostProcessing, "EnableFidelityFxSharpen", EnableFidelityFxSharpen);
            WriteFloat(config, SectionPostProcessing, "FidelityFxAmount", FidelityFxAmount);
            WriteBool(config, SectionPostProcessing, "EnableGlowEffect", EnableGlowEffect);
            WriteBool(config, SectionPostProcessing, "EnableChromaticAberration", EnableChromaticAberration);
            WriteBool(config, SectionVisual, "EnableEntityShadows", EnableEntityShadows);
            WriteBool(config, SectionVisual, "EnableEntityBorders", EnableEntityBorders);
            WriteBool(config, SectionVisual, "EnableWaveMotion", EnableWaveMotion);
            WriteBool(config, SectionVisual, "EnableMiniMap", EnableMiniMap);
            // Writes the lowercase config spelling rather than the enum name, so the file reads
            // ultra-smooth rather than UltraSmooth.
            WriteString(config, SectionVisual, "AnimationSmoothing", ToConfigAnimationSmoothing(AnimationSmoothing));
            // ToString yields the member name, which ParseCameraMode matches case-insensitively on
            // load.
            WriteString(config, SectionVisual, "CameraMode", CameraMode.ToString());
            WriteFloat(config, SectionAudio, "MasterVolume", MasterVolume);
            WriteFloat(config, SectionAudio, "SfxVolume", SfxVolume);
            WriteBool(config, SectionAudio, "EnableBackgroundSongs", EnableBackgroundSongs);
            WriteBool(config, SectionProfile, "KeepAccountSignedIn", KeepAccountSignedIn);
            // Only the lowercase name key is written; PlayerName is read on load but never saved.
            WriteString(config, SectionProfile, "name", Name);
            WriteLong(config, SectionProfile, "SpeedBoostExpiresUtcTicks", AccountSpeedBoostExpiresUtcTicks);
            WriteLong(config, SectionProfile, "StartMassBoostExpiresUtcTicks", AccountStartMassBoostExpiresUtcTicks);
            WriteLong(config, SectionProfile, "CoinBoost2ExpiresUtcTicks", AccountCoinBoost2ExpiresUtcTicks);
            WriteLong(config, SectionProfile, "CoinBoost6ExpiresUtcTicks", AccountCoinBoost6ExpiresUtcTicks);
            WriteLong(config, SectionProfile, "CoinBoost8ExpiresUtcTicks", AccountCoinBoost8ExpiresUtcTicks);
            WriteLong(config, SectionProfile, "CoinBoost10ExpiresUtcTicks", AccountCoinBoost10ExpiresUtcTicks);
            WriteString(config, SectionInputKeyboard, "MoveUp", MoveUp);
            WriteString(config, SectionInputKeyboard, "MoveDown", MoveDown);
            WriteString(config, SectionInputKeyboard, "MoveLeft", MoveLeft);
            WriteString(config, SectionInputKeyboard, "MoveRight", MoveRight);
            WriteString(config, SectionInputKeyboard, "Split", Split);
            WriteString(config, SectionInputKeyboard, "Eject", Eject);
            WriteString(config, SectionInputKeyboard, "Scoreboard", Scoreboard);
            WriteString(config, SectionInputKeyboard, "SpectatePrevious", SpectatePrevious);
            WriteString(config, SectionInputKeyboard, "SpectateNext", SpectateNext);
            WriteString(config, SectionInputKeyboard, "UiNavigateUp", UiNavigateUp);
            WriteString(config, SectionInputKeyboard, "UiNavigateDown", UiNavigateDown);
            WriteString(config, SectionInputKeyboard, "UiNavigateLeft", UiNavigateLeft);
            WriteString(config, SectionInputKeyboard, "UiNavigateRight", UiNavigateRight);
            WriteString(config, SectionInputKeyboard, "UiBack", UiBack);
            WriteString(config, SectionInputKeyboard, "MusicPlay", MusicPlay);
            WriteString(config, SectionInputKeyboard, "MusicStop", MusicStop);
            WriteString(config, SectionInputKeyboard, "MusicPrevious", MusicPrevious);
            WriteString(config, SectionInputKeyboard, "MusicNext", MusicNext);
            WriteString(config, SectionInputController, "ControllerSplit", ControllerSplit);
            WriteString(config, SectionInputController, "ControllerEject", ControllerEject);
            WriteString(config, SectionInputController, "ControllerScoreboard", ControllerScoreboard);
            WriteString(config, SectionInputController, "ControllerSpectatePrevious", ControllerSpectatePrevious);
            WriteString(config, SectionInputController, "ControllerSpectateNext", ControllerSpectateNext);
            WriteString(config, SectionInputController, "ControllerUiNavigateUp", ControllerUiNavigateUp);
            WriteString(config, SectionInputController, "ControllerUiNavigateDown", ControllerUiNavigateDown);
            WriteString(config, SectionInputController, "ControllerUiNavigateLeft", ControllerUiNavigateLeft);
            WriteString(config, SectionInputController, "ControllerUiNavigateRight", ControllerUiNavigateRight);
            WriteString(config, SectionInputController, "ControllerUiBack", ControllerUiBack);
            WriteString(config, SectionInputController, "ControllerMusicPlay", ControllerMusicPlay);
            WriteString(config, SectionInputController, "ControllerMusicStop", ControllerMusicStop);
            WriteString(config, SectionInputController, "ControllerMusicPrevious", ControllerMusicPrevious);
            WriteString(config, SectionInputController, "ControllerMusicNext", ControllerMusicNext);
            WriteString(config, SectionInputMouse, "MouseSplit", MouseSplit);
            WriteString(config, SectionInputMouse, "MouseEject", MouseEject);
            WriteString(config, SectionInputMouse, "MouseScoreboard", MouseScoreboard);
            WriteString(config, SectionInputMouse, "MouseSpectatePrevious", MouseSpectatePrevious);
            WriteString(config, SectionInputMouse, "MouseSpectateNext", MouseSpectateNext);
            WriteInt(config, SectionHosting, "HostGamePort", HostGamePort);
            WriteString(config, SectionHosting, "HostServerName", HostServerName);
            WriteString(config, SectionHosting, "HostAdvertiseAddress", HostAdvertiseAddress);
            WriteInt(config, SectionHosting, "HostDirectoryPort", HostDirectoryPort);
            WriteFloat(config, SectionHosting, "HostWorldWidth", HostWorldWidth);
            WriteFloat(config, SectionHosting, "HostWorldHeight", HostWorldHeight);
            WriteInt(config, SectionHosting, "HostBotCount", HostBotCount);
            WriteInt(config, SectionHosting, "HostPelletCount", HostPelletCount);
            WriteInt(config, SectionHosting, "HostVirusCount", HostVirusCount);
            WriteInt(config, SectionHosting, "HostTargetWinMass", HostTargetWinMass);
            WriteString(config, SectionHosting, "HostGameMode", HostGameMode);
            WriteString(config, SectionSinglePlayer, "SinglePlayerGameMode", SinglePlayerGameMode);

            config.SaveAs(path);
        }

        /// <summary>
        /// Fills settings in place, one property per statement, with each property's current value
        /// as its fallback; since LoadOrCreate passes a fresh instance, that fallback is the
        /// initializer. A statement that throws skips all the later ones, and LoadOrCreate then
        /// returns the partly filled object.
        /// </summary>
        private static void LoadFromConfig(AbsorbClientSettings settings, ConfigFile config)
        {
            settings.Width = ReadInt(config, SectionVideo, "Width", settings.Width);
            settings.Height = ReadInt(config, SectionVideo, "Height", settings.Height);
            settings.Fullscreen = ReadBool(config, SectionVideo, "Fullscreen", settings.Fullscreen);
            settings.WindowMode = ReadString(config, SectionVideo, "WindowMode", settings.WindowMode);
            settings.EnableVSync = ReadBool(config, SectionVideo, "EnableVSync", settings.EnableVSync);
            settings.EnableFxaa = ReadBool(config, SectionPostProcessing, "EnableFxaa", settings.EnableFxaa);
            settings.FxaaAmount = ReadFloat(config, SectionPostProcessing, "FxaaAmount", settings.FxaaAmount);
            settings.EnableFidelityFxSharpen = ReadBool(config, SectionPostProcessing, "EnableFidelityFxSharpen", settings.EnableFidelityFxSharpen);
            settings.FidelityFxAmount = ReadFloat(config, SectionPostProcessing, "FidelityFxAmount", settings.FidelityFxAmount);
            settings.EnableGlowEffect = ReadBool(config, SectionPostProcessing, "EnableGlowEffect", settings.EnableGlowEffect);
            settings.EnableChromaticAberration = ReadBool(config, SectionPostProcessing, "EnableChromaticAberration", settings.EnableChromaticAberration);
            settings.EnableEntityShadows = ReadBool(config, SectionVisual, "EnableEntityShadows", settings.EnableEntityShadows);
            settings.EnableEntityBorders = ReadBool(config, SectionVisual, "EnableEntityBorders", settings.EnableEntityBorders);
            settings.EnableWaveMotion = ReadBool(config, SectionVisual, "EnableWaveMotion", settings.EnableWaveMotion);
            settings.EnableMiniMap = ReadBool(config, SectionVisual, "EnableMiniMap", settings.EnableMiniMap);
            // The default handed to ReadString is the config spelling of the current mode, so a
            // missing key parses back to the same mode, and an unrecognised spelling also falls
            // back to it.
            settings.AnimationSmoothing = ParseAnimationSmoothing(
                ReadString(config, SectionVisual, "AnimationSmoothing", ToConfigAnimationSmoothing(settings.AnimationSmoothing)),
                settings.AnimationSmoothing);
            settings.CameraMode = ParseCameraMode(ReadString(config, SectionVisual, "CameraMode", settings.CameraMode.ToString()), settings.CameraMode);
            settings.MasterVolume = ReadFloat(config, SectionAudio, "MasterVolume", settings.MasterVolume);
            settings.SfxVolume = ReadFloat(config, SectionAudio, "SfxVolume", settings.SfxVolume);
            settings.EnableBackgroundSongs = ReadBool(config, SectionAudio, "EnableBackgroundSongs", settings.EnableBackgroundSongs);
            settings.KeepAccountSignedIn = ReadBool(config, SectionProfile, "KeepAccountSignedIn", settings.KeepAccountSignedIn);
            // The inner ReadString resolves PlayerName (section, then sectionless, then current
            // Name), and its result becomes the default of the name lookup, so name wins: a
            // Profile section with only PlayerName=Player1 gives Player1, and one that also has
            // name=Player2 gives Player2.
            settings.Name = ReadString(config, SectionProfile, "name", ReadString(config, SectionProfile, "PlayerName", settings.Name));
            settings.AccountSpeedBoostExpiresUtcTicks = ReadLong(config, SectionProfile, "SpeedBoostExpiresUtcTicks", settings.AccountSpeedBoostExpiresUtcTicks);
            settings.AccountStartMassBoostExpiresUtcTicks = ReadLong(config, SectionProfile, "StartMassBoostExpiresUtcTicks", settings.AccountStartMassBoostExpiresUtcTicks);
            settings.AccountCoinBoost2ExpiresUtcTicks = ReadLong(config, SectionProfile, "CoinBoost2ExpiresUtcTicks", settings.AccountCoinBoost2ExpiresUtcTicks);
            settings.AccountCoinBoost6ExpiresUtcTicks = ReadLong(config, SectionProfile, "CoinBoost6ExpiresUtcTicks", settings.AccountCoinBoost6ExpiresUtcTicks);
            settings.AccountCoinBoost8ExpiresUtcTicks = ReadLong(config, SectionProfile, "CoinBoost8ExpiresUtcTicks", settings.AccountCoinBoost8ExpiresUtcTicks);
            settings.AccountCoinBoost10ExpiresUtcTicks = ReadLong(config, SectionProfile, "CoinBoost10ExpiresUtcTicks", settings.AccountCoinBoost10ExpiresUtcTicks);
            settings.MoveUp = ReadString(config, SectionInputKeyboard, "MoveUp", settings.MoveUp);
            settings.MoveDown = ReadString(config, SectionInputKeyboard, "MoveDown", settings.MoveDown);
            settings.MoveLeft = ReadString(config, SectionInputKeyboard, "MoveLeft", settings.MoveLeft);
            settings.MoveRight = ReadString(config, SectionInputKeyboard, "MoveRight", settings.MoveRight);
            settings.Split = ReadString(config, SectionInputKeyboard, "Split", settings.Split);
            settings.Eject = ReadString(config, SectionInputKeyboard, "Eject", settings.Eject);
            settings.Scoreboard = ReadString(config, SectionInputKeyboard, "Scoreboard", settings.Scoreboard);
            settings.SpectatePrevious = ReadString(config, SectionInputKeyboard, "SpectatePrevious", settings.SpectatePrevious);
            settings.SpectateNext = ReadString(config, SectionInputKeyboard, "SpectateNext", settings.SpectateNext);
            settings.UiNavigateUp = ReadString(config, SectionInputKeyboard, "UiNavigateUp", settings.UiNavigateUp);
            settings.UiNavigateDown = ReadString(config, SectionInputKeyboard, "UiNavigateDown", settings.UiNavigateDown);
            settings.UiNavigateLeft = ReadString(config, SectionInputKeyboard, "UiNavigateLeft", settings.UiNavigateLeft);
            settings.UiNavigateRight = ReadString(config, SectionInputKeyboard, "UiNavigateRight", settings.UiNavigateRight);
            settings.UiBack = ReadString(config, SectionInputKeyboard, "UiBack", settings.UiBack);
            settings.MusicPlay = ReadString(config, SectionInputKeyboard, "MusicPlay", settings.MusicPlay);
            settings.MusicStop = ReadString(config, SectionInputKeyboard, "MusicStop", settings.MusicStop);
            settings.MusicPrevious = ReadString(config, SectionInputKeyboard, "MusicPrevious", settings.MusicPrevious);
            settings.MusicNext = ReadString(config, SectionInputKeyboard, "MusicNext", settings.MusicNext);
            settings.ControllerSplit = ReadString(config, SectionInputController, "ControllerSplit", settings.ControllerSplit);
            settings.ControllerEject = ReadString(config, SectionInputController, "ControllerEject", settings.ControllerEject);
            settings.ControllerScoreboard = ReadString(config, SectionInputController, "ControllerScoreboard", settings.ControllerScoreboard);
            settings.ControllerSpectatePrevious = ReadString(config, SectionInputController, "ControllerSpectatePrevious", settings.ControllerSpectatePrevious);
            settings.ControllerSpectateNext = ReadString(config, SectionInputController, "ControllerSpectateNext", settings.ControllerSpectateNext);
            settings.ControllerUiNavigateUp = ReadString(config, SectionInputController, "ControllerUiNavigateUp", settings.ControllerUiNavigateUp);
            settings.ControllerUiNavigateDown = ReadString(config, SectionInputController, "ControllerUiNavigateDown", settings.ControllerUiNavigateDown);
            settings.ControllerUiNavigateLeft = ReadString(config, SectionInputController, "ControllerUiNavigateLeft", settings.ControllerUiNavigateLeft);
            settings.ControllerUiNavigateRight = ReadString(config, SectionInputController, "ControllerUiNavigateRight", settings.ControllerUiNavigateRight);
            settings.ControllerUiBack = ReadString(config, SectionInputController, "ControllerUiBack", settings.ControllerUiBack);
            settings.ControllerMusicPlay = ReadString(config, SectionInputController, "ControllerMusicPlay", settings.ControllerMusicPlay);
            settings.ControllerMusicStop = ReadString(config, SectionInputController, "ControllerMusicStop", settings.ControllerMusicStop);
            settings.ControllerMusicPrevious = ReadString(config, SectionInputController, "ControllerMusicPrevious", settings.ControllerMusicPrevious);
            settings.ControllerMusicNext = ReadString(config, SectionInputController, "ControllerMusicNext", settings.ControllerMusicNext);
            settings.MouseSplit = ReadString(config, SectionInputMouse, "MouseSplit", settings.MouseSplit);
            settings.MouseEject = ReadString(config, SectionInputMouse, "MouseEject", settings.MouseEject);
            settings.MouseScoreboard = ReadString(config, SectionInputMouse, "MouseScoreboard", settings.MouseScoreboard);
            settings.MouseSpectatePrevious = ReadString(config, SectionInputMouse, "MouseSpectatePrevious", settings.MouseSpectatePrevious);
            settings.MouseSpectateNext = ReadString(config, SectionInputMouse, "MouseSpectateNext", settings.MouseSpectateNext);
            settings.HostGamePort = ReadInt(config, SectionHosting, "HostGamePort", settings.HostGamePort);
            settings.HostServerName = ReadString(config, SectionHosting, "HostServerName", settings.HostServerName);
            settings.HostAdvertiseAddress = ReadString(config, SectionHosting, "HostAdvertiseAddress", settings.HostAdvertiseAddress);
            settings.HostDirectoryPort = ReadInt(config, SectionHosting, "HostDirectoryPort", settings.HostDirectoryPort);
            settings.HostWorldWidth = ReadFloat(config, SectionHosting, "HostWorldWidth", settings.HostWorldWidth);
            settings.HostWorldHeight = ReadFloat(config, SectionHosting, "HostWorldHeight", settings.HostWorldHeight);
            settings.HostBotCount = ReadInt(config, SectionHosting, "HostBotCount", settings.HostBotCount);
            settings.HostPelletCount = ReadInt(config, SectionHosting, "HostPelletCount", settings.HostPelletCount);
            settings.HostVirusCount = ReadInt(config, SectionHosting, "HostVirusCount", settings.HostVirusCount);
            settings.HostTargetWinMass = ReadInt(config, SectionHosting, "HostTargetWinMass", settings.HostTargetWinMass);
            settings.HostGameMode = ReadString(config, SectionHosting, "HostGameMode", settings.HostGameMode);
            settings.SinglePlayerGameMode = ReadString(config, SectionSinglePlayer, "SinglePlayerGameMode", settings.SinglePlayerGameMode);
        }

        /// <summary>
        /// Because arguments are evaluated first, the sectionless GetString runs before the
        /// sectioned one and its result is passed as that call's default, so a value in the section
        /// wins, then a sectionless key of the same name, then defaultValue.
        /// </summary>
        private static string ReadString(ConfigFile config, string section, string key, string defaultValue)
        {
            return config.GetString(section, key, config.GetString(key, defaultValue));
        }

        /// <summary>
        /// Same section-then-sectionless chain as ReadString, with number parsing left to
        /// ConfigFile.GetInt.
        /// </summary>
        private static int ReadInt(ConfigFile config, string section, string key, int defaultValue)
        {
            return config.GetInt(section, key, config.GetInt(key, defaultValue));
        }

        /// <summary>
        /// ConfigFile supplies only text and long.TryParse does the parsing; text that does not
        /// parse, such as 12.5 or an empty value, yields defaultValue rather than the sectionless
        /// value, because the chain has already settled on the sectioned text.
        /// </summary>
        private static long ReadLong(ConfigFile config, string section, string key, long defaultValue)
        {
            return long.TryParse(config.GetString(section, key, config.GetString(key, defaultValue.ToString())), out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Same lookup chain as ReadString, with float parsing left to ConfigFile.GetFloat.
        /// </summary>
        private static float ReadFloat(ConfigFile config, string section, string key, float defaultValue)
        {
            return config.GetFloat(section, key, config.GetFloat(key, defaultValue));
        }

        /// <summary>
        /// Same lookup chain as ReadString, with boolean parsing left to ConfigFile.GetBool.
        /// </summary>
        private static bool ReadBool(ConfigFile config, string section, string key, bool defaultValue)
        {
            return config.GetBool(section, key, config.GetBool(key, defaultValue));
        }

        private static void WriteString(ConfigFile config, string section, string key, string value)
        {
            // A string property can be null after a JSON import sets it to null; such values are
            // written as empty strings.
            config.Set(section, key, value ?? string.Empty);
        }

        private static void WriteInt(ConfigFile config, string section, string key, int value)
        {
            config.Set(section, key, value.ToString());
        }

        private static void WriteLong(ConfigFile config, string section, string key, long value)
        {
            config.Set(section, key, value.ToString());
        }

        private static void WriteFloat(ConfigFile config, string section, string key, float value)
        {
            // The invariant culture keeps the decimal point a dot, so 0.92 stays 0.92 and not 0,92
            // on machines with a comma separator.
            config.Set(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        private static void WriteBool(ConfigFile config, string section, string key, bool value)
        {
            // Writes lowercase literals instead of bool.ToString, which would produce True or
            // False.
            config.Set(section, key, value ? "true" : "false");
        }

        /// <summary>
        /// Null or blank text keeps fallback; otherwise a member name matches case-insensitively,
        /// and text that matches nothing returns fallback rather than throwing.
        /// </summary>
        private static CameraMode2D ParseCameraMode(string? text, CameraMode2D fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
                return fallback;
            if (Enum.TryParse<CameraMode2D>(text, true, out var parsed))
                return parsed;
            if (int.TryParse(text, out var intValue) && Enum.IsDefined(typeof(CameraMode2D), intValue))
                return (CameraMode2D)intValue;
            return fallback;
        }

        /// <summary>
        /// Null or blank text keeps fallback; otherwise the trimmed, lowercased text is compared
        /// with the config spellings, including ultrasmooth and balenced, and only then is the
        /// original text parsed as an enum name. For example, " Ultra-Smooth " becomes ultra-smooth
        /// and gives UltraSmooth.
        /// </summary>
        private static AnimationSmoothingMode ParseAnimationSmoothing(string? text, AnimationSmoothingMode fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
                return fallback;

            var normalized = text.Trim().ToLowerInvariant();
            return normalized switch
            {
                "snappy" => AnimationSmoothingMode.Snappy,
                "balanced" => AnimationSmoothingMode.Balanced,
                "balenced" => AnimationSmoothingMode.Balanced,
                "ultra-smooth" => AnimationSmoothingMode.UltraSmooth,
                "ultrasmooth" => AnimationSmoothingMode.UltraSmooth,
                _ => Enum.TryParse<AnimationSmoothingMode>(text, true, out var parsed) ? parsed : fallback
            };
        }

        /// <summary>
        /// Inverse of ParseAnimationSmoothing for the three named modes; any other value is written
        /// as balanced, and every string returned here is one the parser's switch accepts.
        /// </summary>
        private static string ToConfigAnimationSmoothing(AnimationSmoothingMode mode)
        {
            return mode switch
            {
                AnimationSmoothingMode.Snappy => "snappy",
                AnimationSmoothingMode.UltraSmooth => "ultra-smooth",
                _ => "balanced"
            };
        }
    }
}
