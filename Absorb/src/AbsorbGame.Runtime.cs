/*
 * Handles keyboard text entry, the online account session and its per-match statistics, and also
 * draws the FPS graph. Sign-in, resume and registration results all pass through
 * ApplyAccountAuthResult, while logout, bans and rejected sessions all end in
 * ClearAccountSessionLocalState. Together these keep the session fields, the persisted
 * clientSettings and the status text in agreement. World snapshots feed
 * TrackAndSubmitAccountStats, which batches kill, death, virus-kill and top-mass changes under
 * accountStatsLock and passes them to SubmitAccountStatsAsync. That method restores the batch on
 * failure or merges the returned profile on success. Network calls either block the caller during
 * startup and shutdown paths or run as fire-and-forget tasks guarded by in-flight flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SFML.Audio;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Networking;
using SFML.Game.Framework.Particle;
using SFML.Game.Framework.PostProcessing;
using SFML.Game.Framework.Scene.UI;
using SFML.Window;

namespace Absorb
{
    public sealed partial class AbsorbGame : Game
    {
        /// <summary>
        /// Plots the series as a polyline inside rect, inset 2 pixels on each side. The vertical
        /// scale is the series maximum plus 8%, held between 30 and 320. For example, a peak of 60
        /// gives a scale of 64.8, so a sample of 30 sits about 46% of the way up.
        /// </summary>
        private static void DrawFpsGraphLine(GraphicsDrawer batch, Rectangle rect, IReadOnlyList<float> series, Color color)
        {
            // A single point forms no segment, so fewer than two samples draw nothing.
            if (series.Count < 2)
            {
                return;
            }

            // The 30 floor stops a low, flat series from filling the whole box. The 320 ceiling
            // means a peak of 400 (432 with headroom) is scaled against 320, and its samples clip
            // to the top edge.
            var maxValue = Math.Max(30f, series.Max() * 1.08f);
            maxValue = Math.Clamp(maxValue, 30f, 320f);
            var left = rect.X + 2f;
            var right = rect.Right - 2f;
            var top = rect.Y + 2f;
            var bottom = rect.Bottom - 2f;
            // Samples are spread evenly, with the first on the left edge and the last on the right
            // edge.
            var denominator = Math.Max(1, series.Count - 1);

            for (var index = 1; index < series.Count; index++)
            {
                // With 5 samples the denominator is 4, so the segment at index 2 spans 25% to 50%
                // of the width.
                var xStart = ((index - 1) / (float)denominator);
                var xEnd = (index / (float)denominator);
                var x1 = left + ((right - left) * xStart);
                var x2 = left + ((right - left) * xEnd);
                // Clamping pins negative samples to the bottom edge and samples above the scale to
                // the top edge.
                var value1 = Math.Clamp(series[index - 1] / maxValue, 0f, 1f);
                var value2 = Math.Clamp(series[index] / maxValue, 0f, 1f);
                // Screen y grows downward, so larger values are subtracted from the bottom edge.
                var y1 = bottom - ((bottom - top) * value1);
                var y2 = bottom - ((bottom - top) * value2);
                batch.DrawLine(new Vector2(x1, y1), new Vector2(x2, y2), color, 1.65f);
            }
        }

        /// <summary>
        /// A lazy iterator, so nothing runs until the result is enumerated, and each enumeration
        /// reads the input state again. It prefers characters from the platform's text stream. Only
        /// when that stream produced nothing this frame does it scan key presses and map them to
        /// characters, following the allow flags.
        /// </summary>
        public IEnumerable<char> GetTypedCharacters(
            bool allowLetters,
            bool allowDigits,
            bool allowSpace,
            bool allowDot,
            bool allowHyphen,
            bool allowWhenControllerConnected = false,
            bool allowSlash = false,
            bool allowColon = false,
            bool allowSpecialChars = false)
        {
            // Yields nothing while the window is unfocused, or while any gamepad is connected
            // unless the caller passes allowWhenControllerConnected.
            if (!IsFocused || (Input.IsAnyGamepadConnected && !allowWhenControllerConnected))
            {
                yield break;
            }

            // Shift is read once here and used only by the key-scan path below. Characters from
            // the text stream are passed through as received.
            var shift = Input.IsKeyDown(Keys.LeftShift) || Input.IsKeyDown(Keys.RightShift);
            // Set for every text-stream character, including ones that are then filtered out. A
            // frame whose only text was rejected still skips the key scan, so the same keystroke
            // is never reported through both paths.
            var typedText = false;
            foreach (var character in Input.GetTypedCharacters())
            {
                typedText = true;
                // Control characters are dropped here because IsAllowedTypedCharacter would accept
                // them whenever allowSpecialChars is set.
                if (!IsAllowedTypedCharacter(character, allowLetters, allowDigits, allowSpace, allowDot, allowHyphen, allowSlash, allowColon, allowSpecialChars) ||
                    char.IsControl(character))
                {
                    continue;
                }

                yield return character;
            }

            // Stops here so keys already delivered as text are not mapped a second time from key
            // presses.
            if (typedText)
            {
                yield break;
            }

            if (allowLetters)
            {
                // Relies on Keys.A to Keys.Z being consecutive enum values. For example, Keys.C
                // minus Keys.A is 2, which gives 'c', or 'C' while shift is held.
                for (var key = Keys.A; key <= Keys.Z; key++)
                {
                    if (Input.WasKeyPressed(key))
                    {
                        var letterOffset = key - Keys.A;
                        var letter = (char)('a' + letterOffset);
                        var resolved = shift ? char.ToUpperInvariant(letter) : letter;
                        if (resolved != '\0')
                        {
                            yield return resolved;
                        }
                    }
                }
            }

            if (allowDigits)
            {
                // The number-row keys likewise rely on Num0 to Num9 being consecutive.
                for (var key = Keys.Num0; key <= Keys.Num9; key++)
                {
                    if (Input.WasKeyPressed(key))
                    {
                        var digitOffset = key - Keys.Num0;
                        // Shifted number-row keys become the US keyboard symbols only when
                        // allowSpecialChars is set. For example, shift plus Num3 gives '#'.
                        // Without that flag, shift is ignored and the digit itself is yielded.
                        if (shift && allowSpecialChars)
                        {
                            var shiftDigit = digitOffset switch
                            {
                                1 => '!',
                                2 => '@',
                                3 => '#',
                                4 => '$',
                                5 => '%',
                                6 => '^',
                                7 => '&',
                                8 => '*',
                                9 => '(',
                                0 => ')',
                                _ => '\0'
                            };
                            if (shiftDigit != '\0')
                            {
                                yield return shiftDigit;
                                // Skips the plain digit so only the symbol is yielded for this
                                // key.
                                continue;
                            }
                        }

                        yield return (char)('0' + digitOffset);
                    }
                }

                // Numpad digits ignore shift.
                for (var key = Keys.Numpad0; key <= Keys.Numpad9; key++)
                {
                    if (Input.WasKeyPressed(key))
                    {
                        var numpadOffset = key - Keys.Numpad0;
                        yield return (char)('0' + numpadOffset);
                    }
                }
            }

            if (allowSpace && Input.WasKeyPressed(Keys.Space))
            {
                yield return ' ';
            }

            // Both Period and Comma depend on allowDot. They turn into '>' and '<' only when shift
            // is held and allowSpecialChars is set.
            if (allowDot && Input.WasKeyPressed(Keys.Period))
            {
                yield return shift && allowSpecialChars ? '>' : '.';
            }

            if (allowDot && Input.WasKeyPressed(Keys.Comma))
            {
                yield return shift && allowSpecialChars ? '<' : ',';
            }

            if (allowHyphen && Input.WasKeyPressed(Keys.Hyphen))
            {
                yield return shift && allowSpecialChars ? '_' : '-';
            }

            // The '=' key produces anything only when allowSpecialChars is set, and shift turns it
            // into '+'.
            if (allowSpecialChars && Input.WasKeyPressed(Keys.Equal))
            {
                yield return shift ? '+' : '=';
            }

            if (allowSlash && Input.WasKeyPressed(Keys.Slash))
            {
                yield return shift && allowSpecialChars ? '?' : '/';
            }

            // With allowColon alone, the key yields ';'. ':' needs both shift and
            // allowSpecialChars.
            if (allowColon && Input.WasKeyPressed(Keys.SemiColon))
            {
                yield return shift && allowSpecialChars ? ':' : ';';
            }

            // The remaining punctuation keys are reported only with allowSpecialChars, and shift
            // picks the alternate symbol for each.
            if (allowSpecialChars)
            {
                if (Input.WasKeyPressed(Keys.Quote))
                {
                    yield return shift ? '"' : '\'';
                }

                if (Input.WasKeyPressed(Keys.LeftBracket))
                {
                    yield return shift ? '{' : '[';
                }

                if (Input.WasKeyPressed(Keys.RightBracket))
                {
                    yield return shift ? '}' : ']';
                }

                if (Input.WasKeyPressed(Keys.Backslash))
                {
                    yield return shift ? '|' : '\\';
                }

                if (Input.WasKeyPressed(Keys.Tilde))
                {
                    yield return shift ? '~' : '`';
                }

                // Numpad operator keys ignore shift.
                if (Input.WasKeyPressed(Keys.Add))
                {
                    yield return '+';
                }

                if (Input.WasKeyPressed(Keys.Subtract))
                {
                    yield return '-';
                }

                if (Input.WasKeyPressed(Keys.Multiply))
                {
                    yield return '*';
                }

                if (Input.WasKeyPressed(Keys.Divide))
                {
                    yield return '/';
                }
            }
        }

        /// <summary>
        /// Decides whether a text-stream character passes the caller's flags. Letters and digits
        /// are tested with char.IsLetter and char.IsDigit, so non-ASCII letters and digits also
        /// pass when allowed. Punctuation is additionally accepted under allowSpecialChars, and any
        /// other character is accepted only under that flag. For example, ',' with only allowDot
        /// set is rejected here, while the key-scan path would yield ',' for the Comma key.
        /// </summary>
        private static bool IsAllowedTypedCharacter(
            char c,
            bool allowLetters,
            bool allowDigits,
            bool allowSpace,
            bool allowDot,
            bool allowHyphen,
            bool allowSlash,
            bool allowColon,
            bool allowSpecialChars)
        {
            if (char.IsLetter(c))
            {
                return allowLetters;
            }

            if (char.IsDigit(c))
            {
                return allowDigits;
            }

            return c switch
            {
                ' ' => allowSpace,
                '.' => allowDot || allowSpecialChars,
                '-' => allowHyphen || allowSpecialChars,
                '/' => allowSlash || allowSpecialChars,
                ':' or ';' => allowColon || allowSpecialChars,
                _ => allowSpecialChars
            };
        }

        /// <summary>
        /// Maps one key to a character using the same layout as the key scan above. Unlike that
        /// scan, it checks none of the allow flags: allowSpecialChars only selects the shifted
        /// symbol, and the caller must filter the result. Returns false, with value set to '\0',
        /// for unmapped keys.
        /// </summary>
        private static bool TryMapTypedKeyFallback(Keys key, bool shift, bool allowSpecialChars, out char value)
        {
            // Assigned up front so every return path leaves the out parameter set.
            value = '\0';

            if (key >= Keys.A && key <= Keys.Z)
            {
                var offset = key - Keys.A;
                var letter = (char)('a' + offset);
                value = shift ? char.ToUpperInvariant(letter) : letter;
                return true;
            }

            if (key >= Keys.Num0 && key <= Keys.Num9)
            {
                var offset = key - Keys.Num0;
                if (shift && allowSpecialChars)
                {
                    value = offset switch
                    {
                        1 => '!',
                        2 => '@',
                        3 => '#',
                        4 => '$',
                        5 => '%',
                        6 => '^',
                        7 => '&',
                        8 => '*',
                        9 => '(',
                        0 => ')',
                        _ => '\0'
                    };
                    // A symbol was found, so return it. Otherwise fall through and emit the plain
                    // digit.
                    if (value != '\0')
                    {
                        return true;
                    }
                }

                value = (char)('0' + offset);
                return true;
            }

            if (key >= Keys.Numpad0 && key <= Keys.Numpad9)
            {
                var offset = key - Keys.Numpad0;
                value = (char)('0' + offset);
                return true;
            }

            // Here the '=', quote, bracket, backslash and tilde keys need shift and
            // allowSpecialChars together for their shifted form. The scan in GetTypedCharacters
            // uses shift alone for these keys.
            value = key switch
            {
                Keys.Space => ' ',
                Keys.Period => shift && allowSpecialChars ? '>' : '.',
                Keys.Comma => shift && allowSpecialChars ? '<' : ',',
                Keys.Hyphen => shift && allowSpecialChars ? '_' : '-',
                Keys.Equal => shift && allowSpecialChars ? '+' : '=',
                Keys.Slash => shift && allowSpecialChars ? '?' : '/',
                Keys.SemiColon => shift && allowSpecialChars ? ':' : ';',
                Keys.Quote => shift && allowSpecialChars ? '"' : '\'',
                Keys.LeftBracket => shift && allowSpecialChars ? '{' : '[',
                Keys.RightBracket => shift && allowSpecialChars ? '}' : ']',
                Keys.Backslash => shift && allowSpecialChars ? '|' : '\\',
                Keys.Tilde => shift && allowSpecialChars ? '~' : '`',
                Keys.Add => '+',
                Keys.Subtract => '-',
                Keys.Multiply => '*',
                Keys.Divide => '/',
                _ => '\0'
            };

            // False only for keys that reached the default arm.
            return value != '\0';
        }
        /// <summary>
        /// If the name normalizes to empty or whitespace, the call does nothing: the previous name
        /// stays and nothing is saved.
        /// </summary>
        public void SetPlayerName(string name)
        {
            var normalized = NormalizePlayerName(name);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                PlayerName = normalized;
                clientSettings.PlayerName = normalized;
                SaveClientSettings();
            }
        }

        /// <summary>
        /// Enabling the option copies the current in-memory session credentials into the persisted
        /// settings. Disabling it blanks them so no session is stored. The in-memory session itself
        /// is left alone either way, and the settings are saved in both cases.
        /// </summary>
        public void SetKeepAccountSignedIn(bool keepSignedIn)
        {
            clientSettings.KeepAccountSignedIn = keepSignedIn;
            if (keepSignedIn)
            {
                clientSettings.AccountUsername = sessionAccountUsername;
                clientSettings.AccountToken = sessionAccountToken;
            }
            else
            {
                clientSettings.AccountUsername = string.Empty;
                clientSettings.AccountToken = string.Empty;
            }

            SaveClientSettings();
        }

        /// <summary>
        /// Runs only when the user chose to stay signed in, a session exists and the internet probe
        /// succeeded. A successful resume refreshes the session. Any rejection, whether a ban or
        /// not, drops the local session and its saved credentials. Exceptions leave the session
        /// untouched.
        /// </summary>
        private void ValidateSavedAccountSessionOnStartup()
        {
            if (!clientSettings.KeepAccountSignedIn || !IsAccountLoggedIn || !HasInternetConnection)
            {
                return;
            }

            try
            {
                // Blocks the calling thread until the resume request completes or throws. No
                // cancellation token is passed.
                var resumed = GetAccountClient()
                    .ResumeAsync(sessionAccountUsername, sessionAccountToken, clientSettings.ClientUniqueId)
                    .GetAwaiter()
                    .GetResult();
                if (resumed.Success)
                {
                    ApplyAccountAuthResult(resumed);
                    return;
                }

                if (resumed.IsBanned)
                {
                    ShowBannedAccountNotification(resumed, sessionAccountUsername);
                }

                // Reached for every unsuccessful response, so an expired or refused token also
                // signs the user out locally.
                ClearAccountSessionLocalState(save: true);
            }
            catch
            {
                // Startup bootstrap: don't block app startup on auth refresh errors.
            }
        }

        /// <summary>
        /// The username shown falls back from the server's value to fallbackUsername, then to the
        /// literal "Username". A blank reason or ban length is replaced with fixed text. The error
        /// is shown centred for 8 seconds as a unique notification.
        /// </summary>
        private void ShowBannedAccountNotification(AccountAuthResult result, string fallbackUsername)
        {
            var username = !string.IsNullOrWhiteSpace(result.Username)
                ? result.Username.Trim()
                : string.IsNullOrWhiteSpace(fallbackUsername) ? "Username" : fallbackUsername.Trim();
            var reason = string.IsNullOrWhiteSpace(result.BanReason) ? "no reason provided" : result.BanReason.Trim();
            var period = string.IsNullOrWhiteSpace(result.BanLength) ? "permanent" : result.BanLength.Trim();
            var message = $"your banned for {reason} untill {period}";
            NotifyError(username, message, 8.0f, NotificationAnchor.Center, NotificationAnimationStyle.Slide, unique: true);
        }

        /// <summary>
        /// Sets HasNetworkConnection from the OS report and HasInternetConnection from an HTTP
        /// probe, which runs only when a network exists. An exception from the OS query counts as
        /// offline. At most one warning is shown afterwards, and the offline case takes precedence
        /// over the no-internet case.
        /// </summary>
        private void RefreshConnectivityStateAtStartup()
        {
            var networkAvailable = false;
            var internetAvailable = false;

            try
            {
                networkAvailable = NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                networkAvailable = false;
            }

            if (networkAvailable)
            {
                internetAvailable = ProbeInternetConnectivity();
            }

            HasNetworkConnection = networkAvailable;
            HasInternetConnection = internetAvailable;

            if (!HasNetworkConnection)
            {
                NotifyWarning(
                    "Offline",
                    "No network connection detected. Online services, Host, and Direct Connect are disabled.",
                    durationSeconds: 6.5f,
                    anchor: NotificationAnchor.Center,
                    style: NotificationAnimationStyle.Slide,
                    unique: true);
            }
            else if (!HasInternetConnection)
            {
                NotifyWarning(
                    "No Internet",
                    "Network is connected, but internet is unavailable. Public browser and account login/register are disabled.",
                    durationSeconds: 6.5f,
                    anchor: NotificationAnchor.Center,
                    style: NotificationAnimationStyle.Slide,
                    unique: true);
            }
        }

        /// <summary>
        /// Tries the configured account endpoint first, then the directory list endpoint, skipping
        /// blank entries and case-insensitive duplicates. Each GET is synchronous, reads only the
        /// headers and has a 2.1 second timeout, so the method can block for about that long per
        /// target. Exceptions and 5xx responses move on to the next target.
        /// </summary>
        private bool ProbeInternetConnectivity()
        {
            var probeTargets = new List<string>();
            if (!string.IsNullOrWhiteSpace(clientSettings.AccountEndpoint))
            {
                probeTargets.Add(clientSettings.AccountEndpoint.Trim());
            }

            probeTargets.Add(MasterServerDefaults.GetDirectoryListEndpoint());
            // A short-lived client, disposed when the method returns, and separate from the cached
            // account client.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(2.1)
            };
            foreach (var endpoint in probeTargets.Where(static p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                    using var response = http.Send(request, HttpCompletionOption.ResponseHeadersRead);
                    var code = (int)response.StatusCode;
                    // Any non-server-error HTTP status (including 404/405) means internet path is up.
                    if (code >= 200 && code < 500)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Wipes the in-memory session and the persisted credentials. It also resets the cached
        /// profile to defaults: zero stats, MMR 1000, only the default skin owned and equipped, and
        /// all boost expiry ticks set to zero. The online count returns to -1, which the count
        /// updates never store from a reply. Saving is optional so callers can batch it.
        /// </summary>
        private void ClearAccountSessionLocalState(bool save)
        {
            sessionAccountUsername = string.Empty;
            sessionAccountToken = string.Empty;
            clientSettings.AccountUsername = string.Empty;
            clientSettings.AccountToken = string.Empty;
            clientSettings.AccountKills = 0;
            clientSettings.AccountDeaths = 0;
            clientSettings.AccountTopMass = 0;
            clientSettings.AccountVirusKills = 0;
            clientSettings.AccountMmr = 1000;
            clientSettings.AccountRankedWins = 0;
            clientSettings.AccountRankedLosses = 0;
            clientSettings.AccountDailyRewardStreak = 0;
            clientSettings.AccountDailyRewardLastClaimUtcTicks = 0;
            // A new list is assigned before EnsureDefaultSkinOwnership runs on it, so the previous
            // list object is not modified.
            clientSettings.AccountOwnedSkins = new List<string>();
            EnsureDefaultSkinOwnership(clientSettings.AccountOwnedSkins);
            clientSettings.AccountEquippedSkinId = DefaultSkinId;
            clientSettings.AccountSpeedBoostExpiresUtcTicks = 0;
            clientSettings.AccountStartMassBoostExpiresUtcTicks = 0;
            clientSettings.AccountCoinBoost2ExpiresUtcTicks = 0;
            clientSettings.AccountCoinBoost6ExpiresUtcTicks = 0;
            clientSettings.AccountCoinBoost8ExpiresUtcTicks = 0;
            clientSettings.AccountCoinBoost10ExpiresUtcTicks = 0;
            accountStatusText = "Guest";
            onlinePlayersCount = -1;
            onlineCountRefreshCooldown = 0f;
            presenceHeartbeatCooldown = 0f;
            onlineCountRefreshInFlight = false;
            presenceHeartbeatInFlight = false;
            // Must come after AccountTopMass is zeroed above, because it seeds
            // pendingTopMassToSubmit from that value.
            ResetAccountSessionStats();

            if (save)
            {
                SaveClientSettings();
            }
        }

        /// <summary>
        /// Called every frame with the frame time; negative dt is treated as zero. When a cooldown
        /// reaches zero and no matching request is running, a background task fetches the online
        /// count (every 12 seconds) or sends a presence heartbeat (every 20 seconds). Cooldowns
        /// restart when a request starts, not when it ends. After sign-in they are set to 0.4
        /// seconds, so both requests fire almost at once.
        /// </summary>
        private void UpdateAccountPresenceAndOnlineCount(float dt)
        {
            if (!HasInternetConnection || !IsAccountLoggedIn)
            {
                return;
            }

            onlineCountRefreshCooldown = Math.Max(0f, onlineCountRefreshCooldown - Math.Max(0f, dt));
            presenceHeartbeatCooldown = Math.Max(0f, presenceHeartbeatCooldown - Math.Max(0f, dt));

            if (!onlineCountRefreshInFlight && onlineCountRefreshCooldown <= 0f)
            {
                // Marked in flight before the task starts, so the next frame cannot launch a
                // second request.
                onlineCountRefreshInFlight = true;
                onlineCountRefreshCooldown = 12.0f;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var count = await GetAccountClient().GetOnlineCountAsync(default);
                        if (count >= 0)
                        {
                            // Written from the background task. Negative replies keep the previous
                            // count.
                            onlinePlayersCount = count;
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        onlineCountRefreshInFlight = false;
                    }
                });
            }

            if (!presenceHeartbeatInFlight && presenceHeartbeatCooldown <= 0f)
            {
                presenceHeartbeatInFlight = true;
                presenceHeartbeatCooldown = 20.0f;
                // The credentials are captured on this thread, so the task sends the session as it
                // was at launch even if it is cleared meanwhile.
                var user = sessionAccountUsername;
                var token = sessionAccountToken;
                var uniqueId = clientSettings.ClientUniqueId;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await GetAccountClient().SetPresenceAsync(user, token, uniqueId, true);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        presenceHeartbeatInFlight = false;
                    }
                });
            }
        }

        /// <summary>
        /// Sends an offline presence update synchronously and blocks until it finishes. Failures
        /// are ignored.
        /// </summary>
        private void SendOfflinePresenceBestEffort()
        {
            if (!HasInternetConnection || !IsAccountLoggedIn)
            {
                return;
            }

            try
            {
                var user = sessionAccountUsername;
                var token = sessionAccountToken;
                var uniqueId = clientSettings.ClientUniqueId;
                GetAccountClient().SetPresenceAsync(user, token, uniqueId, false).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Validates the input locally before any network call: the username must be non-blank
        /// after trimming, the password at least 4 characters, and an email is required to
        /// register. On success the session is applied, and the username becomes the player name if
        /// the saved name normalizes to blank. On failure, a ban also clears the local session.
        /// Exceptions become a failed result carrying the innermost exception message.
        /// </summary>
        internal async Task<AccountAuthResult> LoginOrRegisterAccountAsync(
            string username,
            string password,
            bool register,
            string email = "",
            bool? keepSignedIn = null,
            CancellationToken cancellationToken = default)
        {
            var trimmedUser = (username ?? string.Empty).Trim();
            // The password is not trimmed, so spaces count toward the 4-character minimum.
            var resolvedPassword = password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trimmedUser))
            {
                return new AccountAuthResult { Success = false, Message = "Username is required." };
            }

            if (resolvedPassword.Length < 4)
            {
                return new AccountAuthResult { Success = false, Message = "Password must be at least 4 characters." };
            }

            if (register)
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    return new AccountAuthResult { Success = false, Message = "Email is required." };
                }

            }

            try
            {
                if (keepSignedIn.HasValue)
                {
                    // Applied and saved before the request, so ApplyAccountAuthResult persists or
                    // blanks the credentials to match. The change stays even if the request then
                    // fails.
                    SetKeepAccountSignedIn(keepSignedIn.Value);
                }

                var client = GetAccountClient();
                var result = register
                    ? await client.RegisterAsync(trimmedUser, resolvedPassword, clientSettings.ClientUniqueId, email.Trim(), cancellationToken)
                    : await client.LoginAsync(trimmedUser, resolvedPassword, clientSettings.ClientUniqueId, cancellationToken);

                if (result.Success)
                {
                    ApplyAccountAuthResult(result);
                    if (string.IsNullOrWhiteSpace(NormalizePlayerName(clientSettings.PlayerName)))
                    {
                        SetPlayerName(trimmedUser);
                    }
                }
                else
                {
                    if (result.IsBanned)
                    {
                        ClearAccountSessionLocalState(save: true);
                    }

                    // Runs after any ban clear, so the status shows the server message instead of
                    // "Guest".
                    accountStatusText = string.IsNullOrWhiteSpace(result.Message) ? "Sign in failed." : result.Message;
                }

                return result;
            }
            catch (Exception ex)
            {
                return new AccountAuthResult
                {
                    Success = false,
                    Message = ex.GetBaseException().Message
                };
            }
        }

        /// <summary>
        /// Returns true only when the server accepts the stored session. A rejection without a ban
        /// keeps the local session, unlike the startup check. A ban shows the notice and clears the
        /// session. Exceptions return false.
        /// </summary>
        internal async Task<bool> ResumeAccountSessionAsync(CancellationToken cancellationToken = default)
        {
            if (!IsAccountLoggedIn)
            {
                return false;
            }

            try
            {
                var resumed = await GetAccountClient().ResumeAsync(sessionAccountUsername, sessionAccountToken, clientSettings.ClientUniqueId, cancellationToken);
                if (!resumed.Success)
                {
                    if (resumed.IsBanned)
                    {
                        ShowBannedAccountNotification(resumed, sessionAccountUsername);
                        ClearAccountSessionLocalState(save: true);
                    }

                    return false;
                }

                ApplyAccountAuthResult(resumed);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the session username when signed in and an empty string otherwise. Exceptions
        /// become a failed result instead of propagating.
        /// </summary>
        internal async Task<AccountLeaderboardResult> GetAccountLeaderboardAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var username = IsAccountLoggedIn ? sessionAccountUsername : string.Empty;
                return await GetAccountClient().GetLeaderboardAsync(username, cancellationToken);
            }
            catch (Exception ex)
            {
                return new AccountLeaderboardResult
                {
                    Success = false,
                    Message = ex.GetBaseException().Message
                };
            }
        }

        /// <summary>
        /// Captures the credentials before clearing them, so the background server logout still has
        /// them. The local state is cleared at once, whatever the server returns.
        /// </summary>
        internal void LogoutAccount()
        {
            var user = sessionAccountUsername;
            var token = sessionAccountToken;
            var uniqueId = clientSettings.ClientUniqueId;

            if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(token))
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await GetAccountClient().LogoutAsync(user, token, uniqueId);
                    }
                    catch
                    {
                    }
                });
            }

            ClearAccountSessionLocalState(save: true);
        }

        /// <summary>
        /// Uses a default reason when the server gave none. A server logout is attempted only with
        /// a session and internet access. The local state is then cleared, and the ban error is
        /// shown for 8.2 seconds.
        /// </summary>
        internal void HandleServerBanDisconnect(string serverMessage)
        {
            var reason = string.IsNullOrWhiteSpace(serverMessage) ? "Banned for cheating." : serverMessage.Trim();
            var user = sessionAccountUsername;
            var token = sessionAccountToken;
            var uniqueId = clientSettings.ClientUniqueId;

            if (IsAccountLoggedIn && HasInternetConnection && !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(token))
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await GetAccountClient().LogoutAsync(user, token, uniqueId);
                    }
                    catch
                    {
                    }
                });
            }

            ClearAccountSessionLocalState(save: true);
            NotifyError(
                "Account Banned",
                reason,
                durationSeconds: 8.2f,
                anchor: NotificationAnchor.Center,
                style: NotificationAnimationStyle.Slide,
                unique: true);
        }

        /// <summary>
        /// Re-baselines stat tracking under the lock. An eliminations value of -1 makes the next
        /// snapshot set a baseline without counting kills. Because the alive flag starts true, a
        /// first snapshot showing the player dead counts as one death. The in-flight flag is not
        /// touched.
        /// </summary>
        internal void ResetAccountSessionStats()
        {
            lock (accountStatsLock)
            {
                pendingKillsToSubmit = 0;
                pendingDeathsToSubmit = 0;
                pendingVirusKillsToSubmit = 0;
                pendingTopMassToSubmit = clientSettings.AccountTopMass;
                lastObservedStatsBurstEventId = 0;
                lastObservedEliminations = -1;
                hadLivingCellLastTick = true;
                accountStatsSubmitCooldown = 0f;
            }
        }

        /// <summary>
        /// Compares UTC calendar days. A claim is possible once the last claim's day is before
        /// today; otherwise timeRemaining runs to the next UTC midnight. For example, at 18:30 UTC
        /// after claiming today, it reports 5 hours 30 minutes. A reward that was never claimed
        /// maps to DateTime.MinValue and is always claimable.
        /// </summary>
        public bool CanClaimDailyReward(out TimeSpan timeRemaining)
        {
            if (!IsAccountLoggedIn)
            {
                timeRemaining = TimeSpan.Zero;
                return false;
            }

            var now = DateTime.UtcNow;
            var lastClaimUtc = GetDailyRewardLastClaimUtc();
            var lastClaimDay = lastClaimUtc.Date;
            var today = now.Date;

            if (lastClaimDay >= today)
            {
                timeRemaining = today.AddDays(1) - now;
                return false;
            }

            timeRemaining = TimeSpan.Zero;
            return true;
        }

        /// <summary>
        /// The streak grows when the last claim was yesterday (UTC) and otherwise restarts at 1.
        /// The base reward is 10 plus twice the streak, capped at 30: streak 1 gives 12, streak 5
        /// gives 20, and streak 10 or more gives 30. The base is passed through ApplyCoinBoost and
        /// added to AccountMmr. The settings are then saved and synced, and the method returns the
        /// reward, or 0 when nothing was claimable.
        /// </summary>
        public int ClaimDailyReward()
        {
            if (!IsAccountLoggedIn)
            {
                return 0;
            }

            if (!CanClaimDailyReward(out _))
            {
                return 0;
            }

            var now = DateTime.UtcNow;
            var lastClaimUtc = GetDailyRewardLastClaimUtc();
            var lastClaimDay = lastClaimUtc.Date;
            // A negative stored streak is treated as 0.
            var streak = Math.Max(0, clientSettings.AccountDailyRewardStreak);
            var previousDay = now.Date.AddDays(-1);

            if (lastClaimDay == previousDay)
            {
                streak = Math.Max(1, streak + 1);
            }
            else
            {
                streak = 1;
            }

            clientSettings.AccountDailyRewardStreak = streak;
            // Stores the start of the UTC day, not the exact claim time.
            clientSettings.AccountDailyRewardLastClaimUtcTicks = now.Date.Ticks;

            // A stored MMR of 0 or less counts as unset and restarts at 1000 before the reward is
            // added.
            if (clientSettings.AccountMmr <= 0)
            {
                clientSettings.AccountMmr = 1000;
            }

            var rewardBase = Math.Clamp(10 + (streak * 2), 10, 30);
            var reward = ApplyCoinBoost(rewardBase);
            clientSettings.AccountMmr = Math.Max(0, clientSettings.AccountMmr + reward);
            SaveClientSettings();
            QueueAccountProfileSync();
            return reward;
        }

        /// <summary>
        /// A win adds 20, passed through ApplyCoinBoost. A loss subtracts 16 with no boost. A draw
        /// changes neither the MMR nor the win and loss counts. MMR never drops below 0; for
        /// example, 10 minus 16 gives 0, and a stored 0 is reset to 1000 on the next call. Returns
        /// the change actually applied.
        /// </summary>
        public int ApplyRankedMatchResult(bool won, bool draw = false)
        {
            if (!IsAccountLoggedIn)
            {
                return 0;
            }

            if (clientSettings.AccountMmr <= 0)
            {
                clientSettings.AccountMmr = 1000;
            }

            var delta = draw ? 0 : won ? 20 : -16;
            var applied = delta > 0 ? ApplyCoinBoost(delta) : delta;
            clientSettings.AccountMmr = Math.Max(0, clientSettings.AccountMmr + applied);
            if (!draw)
            {
                if (won)
                {
                    clientSettings.AccountRankedWins = Math.Max(0, clientSettings.AccountRankedWins) + 1;
                }
                else
                {
                    clientSettings.AccountRankedLosses = Math.Max(0, clientSettings.AccountRankedLosses) + 1;
                }
            }

            SaveClientSettings();
            QueueAccountProfileSync();
            return applied;
        }

        /// <summary>
        /// Sends the current profile values with zero stat deltas. If a submission is already
        /// running, this call does nothing, and the changed settings go out with the next
        /// submission, which reads them from clientSettings when it starts.
        /// </summary>
        private void QueueAccountProfileSync()
        {
            if (!IsAccountLoggedIn)
            {
                return;
            }

            lock (accountStatsLock)
            {
                if (accountStatsSubmitInFlight)
                {
                    return;
                }

                // Claimed under the lock so only one submission runs at a time. The call itself
                // starts outside the lock.
                accountStatsSubmitInFlight = true;
            }

            var topMass = Math.Max(0, clientSettings.AccountTopMass);
            _ = SubmitAccountStatsAsync(0, 0, 0, topMass);
        }

        /// <summary>
        /// Zero or negative ticks, and ticks too large for a DateTime, both return
        /// DateTime.MinValue, meaning never claimed.
        /// </summary>
        private DateTime GetDailyRewardLastClaimUtc()
        {
            var ticks = clientSettings.AccountDailyRewardLastClaimUtcTicks;
            if (ticks <= 0L)
            {
                return DateTime.MinValue;
            }

            try
            {
                return new DateTime(ticks, DateTimeKind.Utc);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Called once per snapshot. Kills are the rise in Eliminations since the last snapshot;
        /// for example, 2 then 5 adds 3, while a drop only resets the baseline. Deaths are
        /// alive-to-dead transitions. Top mass tracks the rounded mass. Virus kills are new virus
        /// bursts caused by the local owner. A batch is sent when nothing is in flight, the
        /// cooldown has run out, and there are pending counts or the top mass rose during this
        /// call.
        /// </summary>
        internal void TrackAndSubmitAccountStats(WorldSnapshot snapshot, int localOwnerId, float dt)
        {
            if (!IsAccountLoggedIn || snapshot == null || localOwnerId <= 0)
            {
                return;
            }

            var localStatus = snapshot.PlayerStatuses.FirstOrDefault(p => p.OwnerId == localOwnerId);
            if (localStatus == null)
            {
                return;
            }

            lock (accountStatsLock)
            {
                // The >= 0 check skips the -1 sentinel, so the first snapshot only sets the
                // baseline.
                if (lastObservedEliminations >= 0 && localStatus.Eliminations > lastObservedEliminations)
                {
                    pendingKillsToSubmit += localStatus.Eliminations - lastObservedEliminations;
                }

                lastObservedEliminations = Math.Max(0, localStatus.Eliminations);

                if (hadLivingCellLastTick && !localStatus.IsAlive)
                {
                    pendingDeathsToSubmit++;
                }

                hadLivingCellLastTick = localStatus.IsAlive;

                var previousTopMass = clientSettings.AccountTopMass;
                // Mass is rounded to a whole number before comparison; for example, 149.6 becomes
                // 150.
                var currentMassInt = Math.Max(0, (int)MathF.Round(localStatus.Mass));
                if (currentMassInt > pendingTopMassToSubmit)
                {
                    pendingTopMassToSubmit = currentMassInt;
                }

                if (currentMassInt > clientSettings.AccountTopMass)
                {
                    clientSettings.AccountTopMass = currentMassInt;
                }

                // Event ids are treated as increasing. Anything at or below the highest id seen is
                // ignored, so a burst repeated across snapshots counts only once.
                foreach (var burst in snapshot.BurstEvents)
                {
                    if (burst.EventId <= lastObservedStatsBurstEventId)
                    {
                        continue;
                    }

                    if (burst.IsVirusExplosion && burst.SourceOwnerId == localOwnerId)
                    {
                        pendingVirusKillsToSubmit++;
                    }

                    if (burst.EventId > lastObservedStatsBurstEventId)
                    {
                        lastObservedStatsBurstEventId = burst.EventId;
                    }
                }

                // The cooldown counts down only while snapshots for the local player keep
                // arriving.
                accountStatsSubmitCooldown = Math.Max(0f, accountStatsSubmitCooldown - Math.Max(0f, dt));

                var hasPending = (pendingKillsToSubmit > 0) || (pendingDeathsToSubmit > 0) || (pendingVirusKillsToSubmit > 0);
                // Only a rise during this call starts a submission. A rise that happened while
                // sending was blocked stays in pendingTopMassToSubmit and goes out with the next
                // submission.
                var topMassIncreased = clientSettings.AccountTopMass > previousTopMass;
                if (!accountStatsSubmitInFlight && accountStatsSubmitCooldown <= 0f && (hasPending || topMassIncreased))
                {
                    var killsDelta = pendingKillsToSubmit;
                    var deathsDelta = pendingDeathsToSubmit;
                    var virusKillsDelta = pendingVirusKillsToSubmit;
                    // Sends the larger of the pending top mass and the stored top mass.
                    var topMass = Math.Max(pendingTopMassToSubmit, clientSettings.AccountTopMass);
                    pendingKillsToSubmit = 0;
                    pendingDeathsToSubmit = 0;
                    pendingVirusKillsToSubmit = 0;
                    pendingTopMassToSubmit = topMass;
                    // The counters are moved out and zeroed under the lock before the task starts,
                    // so new events collect separately. SubmitAccountStatsAsync adds them back if
                    // the send fails.
                    accountStatsSubmitCooldown = 3.0f;
                    accountStatsSubmitInFlight = true;
                    _ = SubmitAccountStatsAsync(killsDelta, deathsDelta, virusKillsDelta, topMass);
                }
            }
        }

        /// <summary>
        /// Reads the credentials and profile fields from clientSettings when it is called, then
        /// sends the deltas along with the absolute MMR, ranked record, streak and skins. Every
        /// outcome clears the in-flight flag. On failure or an exception, the deltas go back into
        /// the pending counters and the cooldown becomes 6 seconds. On success the returned profile
        /// is merged and the settings are saved.
        /// </summary>
        private async Task SubmitAccountStatsAsync(int killsDelta, int deathsDelta, int virusKillsDelta, int topMass)
        {
            var user = sessionAccountUsername;
            var token = sessionAccountToken;
            var uniqueId = clientSettings.ClientUniqueId;
            // A null owned-skin list is replaced with a local list for this request only; it is
            // not stored back.
            var ownedSkins = clientSettings.AccountOwnedSkins ?? new List<string>();
            EnsureDefaultSkinOwnership(ownedSkins);
            var equippedSkin = NormalizeEquippedSkinId(clientSettings.AccountEquippedSkinId, ownedSkins);

            try
            {
                var submit = await GetAccountClient()
                    .SubmitStatsAsync(
                        user,
                        token,
                        uniqueId,
                        killsDelta,
                        deathsDelta,
                        virusKillsDelta,
                        topMass,
                        Math.Max(0, clientSettings.AccountMmr),
                        Math.Max(0, clientSettings.AccountRankedWins),
                        Math.Max(0, clientSettings.AccountRankedLosses),
                        Math.Max(0, clientSettings.AccountDailyRewardStreak),
                        Math.Max(0L, clientSettings.AccountDailyRewardLastClaimUtcTicks),
                        ownedSkins,
                        equippedSkin);

                lock (accountStatsLock)
                {
                    accountStatsSubmitInFlight = false;
                    // Negative deltas are floored at zero when they are put back.
                    if (!submit.Success)
                    {
                        pendingKillsToSubmit += Math.Max(0, killsDelta);
                        pendingDeathsToSubmit += Math.Max(0, deathsDelta);
                        pendingVirusKillsToSubmit += Math.Max(0, virusKillsDelta);
                        pendingTopMassToSubmit = Math.Max(pendingTopMassToSubmit, topMass);
                        accountStatsSubmitCooldown = 6f;
                        return;
                    }

                    if (submit.Profile != null)
                    {
                        ApplyAccountProfile(submit.Profile);
                    }
                }

                // Saved outside the lock once the profile has been merged.
                SaveClientSettings();
            }
            catch
            {
                lock (accountStatsLock)
                {
                    accountStatsSubmitInFlight = false;
                    pendingKillsToSubmit += Math.Max(0, killsDelta);
                    pendingDeathsToSubmit += Math.Max(0, deathsDelta);
                    pendingVirusKillsToSubmit += Math.Max(0, virusKillsDelta);
                    pendingTopMassToSubmit = Math.Max(pendingTopMassToSubmit, topMass);
                    accountStatsSubmitCooldown = 6f;
                }
            }
        }

        /// <summary>
        /// Server values overwrite the local ones, floored at 0. Top mass keeps the larger of the
        /// local and server values, so a higher local record is not lost. An MMR of 0 becomes 1000.
        /// The owned skins get the default skin ensured, and the equipped skin is checked against
        /// that list.
        /// </summary>
        private void ApplyAccountProfile(AccountProfile profile)
        {
            clientSettings.AccountKills = Math.Max(0, profile.Kills);
            clientSettings.AccountDeaths = Math.Max(0, profile.Deaths);
            clientSettings.AccountTopMass = Math.Max(clientSettings.AccountTopMass, profile.TopMass);
            clientSettings.AccountVirusKills = Math.Max(0, profile.TotalVirusKills);
            clientSettings.AccountMmr = Math.Max(0, profile.Mmr);
            if (clientSettings.AccountMmr <= 0)
            {
                clientSettings.AccountMmr = 1000;
            }

            clientSettings.AccountRankedWins = Math.Max(0, profile.RankedWins);
            clientSettings.AccountRankedLosses = Math.Max(0, profile.RankedLosses);
            clientSettings.AccountDailyRewardStreak = Math.Max(0, profile.DailyRewardStreak);
            clientSettings.AccountDailyRewardLastClaimUtcTicks = Math.Max(0L, profile.DailyRewardLastClaimUtcTicks);
            var ownedSkins = profile.OwnedSkins ?? new List<string>();
            EnsureDefaultSkinOwnership(ownedSkins);
            clientSettings.AccountOwnedSkins = ownedSkins;
            clientSettings.AccountEquippedSkinId = NormalizeEquippedSkinId(profile.EquippedSkinId, ownedSkins);
        }

        /// <summary>
        /// A blank username or token in the result keeps the current session value. Credentials are
        /// persisted only when stay-signed-in is set. An online count below 0 in the result keeps
        /// the previous count. Stats are reset after the profile merge so the pending top mass
        /// starts from the merged value. The settings are then saved.
        /// </summary>
        private void ApplyAccountAuthResult(AccountAuthResult result)
        {
            var resolvedUser = string.IsNullOrWhiteSpace(result.Username) ? sessionAccountUsername : result.Username.Trim();
            var resolvedToken = string.IsNullOrWhiteSpace(result.Token) ? sessionAccountToken : result.Token.Trim();

            sessionAccountUsername = resolvedUser;
            sessionAccountToken = resolvedToken;
            if (clientSettings.KeepAccountSignedIn)
            {
                clientSettings.AccountUsername = resolvedUser;
                clientSettings.AccountToken = resolvedToken;
            }
            else
            {
                clientSettings.AccountUsername = string.Empty;
                clientSettings.AccountToken = string.Empty;
            }

            if (result.Profile != null)
            {
                ApplyAccountProfile(result.Profile);
            }

            accountStatusText = string.IsNullOrWhiteSpace(resolvedUser) ? "Guest" : $"Signed in as {resolvedUser}";
            onlinePlayersCount = result.OnlinePlayers >= 0 ? result.OnlinePlayers : onlinePlayersCount;
            onlineCountRefreshCooldown = 0.4f;
            presenceHeartbeatCooldown = 0.4f;
            ResetAccountSessionStats();
            SaveClientSettings();
        }

        /// <summary>
        /// Creates one AccountWebClient on first use and reuses it afterwards. It uses the trimmed
        /// configured endpoint, or the default when blank. Because the client is cached, the
        /// endpoint chosen on the first call is the one used from then on.
        /// </summary>
        private AccountWebClient GetAccountClient()
        {
            var endpoint = string.IsNullOrWhiteSpace(clientSettings.AccountEndpoint)
                ? MasterServerDefaults.GetAccountEndpoint()
                : clientSettings.AccountEndpoint.Trim();
            if (accountClient != null)
            {
                // Keep persistent HttpClient instance to avoid socket/handle churn on repeated request bursts.
                return accountClient;
            }

            accountClient = new AccountWebClient(endpoint);
            return accountClient;
        }

        /// <summary>
        /// Returns the stored single-player mode after passing it through NormalizeHostGameMode.
        /// </summary>
        internal string GetSinglePlayerGameMode()
        {
            return NormalizeHostGameMode(clientSettings.SinglePlayerGameMode);
        }
    }
}
