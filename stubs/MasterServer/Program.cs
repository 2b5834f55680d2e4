// Stand-in for the game's master server, which can't be had: the account service (/account.php) and the web server
// directory (/api.php) on 127.0.0.1, state in memory, every answer computed from the requests received.
// Usage: dotnet run --project stubs/MasterServer -- --port 8080 [--game-version 1.2.3.0] [--notes "text"]
//        [--directory-token TOKEN] [--ban USERNAME]...
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using MasterServer;

int port = 8080;
string version = "1.2.2.0", notes = string.Empty, token = "YOUR_DIRECTORY_TOKEN";
List<string> banned = [];
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--game-version": version = args[i + 1]; break;
        case "--notes": notes = args[i + 1]; break;
        case "--directory-token": token = args[i + 1]; break;
        case "--ban": banned.Add(args[i + 1]); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

using MasterServerHost host = new(port, version, notes, token, banned);
host.Start();
Console.WriteLine($"Master server stand-in listening on http://127.0.0.1:{port}/ (account.php, api.php; version {version}).");
using ManualResetEventSlim stop = new();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;

namespace MasterServer
{
    public sealed class MasterServerHost : IDisposable
    {
        private const string DefaultSkinId = "classic";
        private static readonly TimeSpan EntryTimeout = TimeSpan.FromSeconds(4);

        private readonly HttpListener listener = new();
        private readonly object lockObj = new();
        private readonly string version, notes, directoryToken;
        private readonly HashSet<string> banned;
        private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Server> servers = [];

        public MasterServerHost(int port, string version, string notes, string directoryToken, IEnumerable<string> bannedUsers)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            this.version = version;
            this.notes = notes;
            this.directoryToken = directoryToken;
            banned = new HashSet<string>(bannedUsers, StringComparer.OrdinalIgnoreCase);
        }

        public void Start()
        {
            listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        public void Dispose() => listener.Close();

        private async Task AcceptLoopAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            JsonObject answer;
            string path = context.Request.Url!.AbsolutePath.ToLowerInvariant();
            string action = (context.Request.QueryString["action"] ?? string.Empty).Trim().ToLowerInvariant();
            try
            {
                if (path is not ("/account.php" or "/api.php"))
                {
                    (status, answer) = (404, Fail("Not found."));
                }
                else if (action == "version")
                {
                    answer = new JsonObject { ["ok"] = true, ["version"] = version, ["notes"] = notes };
                }
                else if (context.Request.HttpMethod != "POST")
                {
                    (status, answer) = (405, Fail("Use POST."));
                }
                else
                {
                    using StreamReader reader = new(context.Request.InputStream, Encoding.UTF8);
                    JsonObject body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new FormatException();
                    lock (lockObj)
                    {
                        (status, answer) = path == "/api.php" ? HandleDirectory(action, body) : (200, HandleAccount(action, body));
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or InvalidOperationException)
            {
                (status, answer) = (400, Fail("Malformed request."));
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private JsonObject HandleAccount(string action, JsonObject body)
        {
            string username = Str(body, "username").Trim();
            accounts.TryGetValue(username, out Account? account);
            bool signedIn = account != null && account.Token.Length > 0 && account.Token == Str(body, "token").Trim();
            switch (action)
            {
                case "register":
                    string password = Str(body, "password"), email = Str(body, "email").Trim();
                    if (banned.Contains(username))
                        return Banned();
                    if (username.Length == 0 || password.Length < 4 || !email.Contains('@'))
                        return Fail("Username, a password of at least 4 characters and a valid email are required.");
                    if (account != null)
                        return Fail("That username is taken.");
                    account = accounts[username] = new Account { Username = username, Password = password, Email = email };
                    return SignIn(account, "Account created.");
                case "login":
                    if (banned.Contains(username))
                        return Banned();
                    if (account == null || account.Password != Str(body, "password"))
                        return Fail("Invalid username or password.");
                    return SignIn(account, "Signed in.");
                case "resume":
                    if (banned.Contains(username))
                        return Banned();
                    if (!signedIn)
                        return Fail("Session expired. Please sign in again.");
                    account!.Online = true;
                    return Auth(account, "Session resumed.");
                case "submit_stats":
                    if (!signedIn)
                        return Fail("Not signed in.");
                    account!.Kills += Math.Max(0, Int(body, "killsDelta"));
                    account.Deaths += Math.Max(0, Int(body, "deathsDelta"));
                    account.VirusKills += Math.Max(0, Int(body, "virusKillsDelta"));
                    account.TopMass = Math.Max(account.TopMass, Int(body, "topMass"));
                    account.Mmr = Int(body, "mmr");
                    account.RankedWins = Int(body, "rankedWins");
                    account.RankedLosses = Int(body, "rankedLosses");
                    account.DailyStreak = Int(body, "dailyRewardStreak");
                    account.DailyLastClaimTicks = body["dailyRewardLastClaimUtcTicks"]?.GetValue<long>() ?? 0;
                    account.OwnedSkins = (body["ownedSkins"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? string.Empty).Where(s => s.Length > 0).ToList() ?? [];
                    account.EquippedSkinId = Str(body, "equippedSkinId");
                    return new JsonObject { ["ok"] = true, ["message"] = "Stats saved.", ["profile"] = Profile(account) };
                case "logout":
                    if (!signedIn)
                        return Fail("Not signed in.");
                    (account!.Token, account.Online) = (string.Empty, false);
                    return new JsonObject { ["ok"] = true };
                case "presence":
                    if (!signedIn)
                        return Fail("Not signed in.");
                    account!.Online = Int(body, "online") != 0;
                    return new JsonObject { ["ok"] = true, ["onlinePlayers"] = OnlineCount() };
                case "online_count":
                    return new JsonObject { ["ok"] = true, ["onlinePlayers"] = OnlineCount() };
                case "leaderboard":
                    List<Account> ranked = accounts.Values.OrderByDescending(a => a.Kills).ThenByDescending(a => a.TopMass).ThenBy(a => a.Username).ToList();
                    JsonObject board = new() { ["ok"] = true, ["message"] = string.Empty, ["top"] = new JsonArray(ranked.Take(10).Select((a, i) => (JsonNode)Row(a, i + 1)).ToArray()) };
                    if (account != null)
                        board["self"] = Row(account, ranked.IndexOf(account) + 1);
                    return board;
                default:
                    return Fail("Unknown action.");
            }
        }

        private (int, JsonObject) HandleDirectory(string action, JsonObject body)
        {
            DateTime now = DateTime.UtcNow;
            foreach (string stale in servers.Where(p => now - p.Value.LastSeenUtc > EntryTimeout).Select(p => p.Key).ToList())
                servers.Remove(stale);

            if (action is "register" or "heartbeat" or "unregister" && Str(body, "token") != directoryToken)
                return (401, Error("Unauthorized token."));

            string id = Str(body, "serverId"), name = Str(body, "name").Trim(), address = Str(body, "address").Trim(), mode = Str(body, "gameMode"), serverVersion = Str(body, "serverVersion").Trim();
            int port = Int(body, "port");
            switch (action)
            {
                case "register":
                    foreach (string same in servers.Where(p => port > 0 && p.Value.Port == port && string.Equals(p.Value.Address, address, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToList())
                        servers.Remove(same);
                    id = Guid.NewGuid().ToString("N");
                    servers[id] = new Server { Name = name.Length > 0 ? name : "Server", Address = address, Port = port, Players = Int(body, "players"), GameMode = NormalizeMode(mode), Version = serverVersion, LastSeenUtc = now };
                    return (200, new JsonObject { ["type"] = "register_ok", ["serverId"] = id });
                case "heartbeat":
                    if (!servers.TryGetValue(id, out Server? server))
                        return (404, Error("Unknown server id for heartbeat."));
                    server.LastSeenUtc = now;
                    server.Players = Math.Max(0, Int(body, "players"));
                    server.Name = name.Length > 0 ? name : server.Name;
                    server.Address = address.Length > 0 ? address : server.Address;
                    server.Port = port > 0 ? port : server.Port;
                    server.GameMode = string.IsNullOrWhiteSpace(mode) ? server.GameMode : NormalizeMode(mode);
                    server.Version = serverVersion.Length > 0 ? serverVersion : server.Version;
                    return (200, new JsonObject { ["type"] = "heartbeat_ok" });
                case "unregister":
                    servers.Remove(id);
                    return (200, new JsonObject { ["type"] = "unregister_ok" });
                case "list":
                    JsonArray list = new(servers.OrderBy(p => p.Value.Name).ThenBy(p => p.Value.Address).Select(p => (JsonNode)new JsonObject
                    {
                        ["serverId"] = p.Key, ["name"] = p.Value.Name, ["address"] = p.Value.Address, ["port"] = p.Value.Port,
                        ["players"] = p.Value.Players, ["gameMode"] = p.Value.GameMode, ["isRanked"] = p.Value.GameMode == "ranked",
                        ["serverVersion"] = p.Value.Version, ["antiCheatEnabled"] = false, ["pingMs"] = -1
                    }).ToArray());
                    return (200, new JsonObject { ["type"] = "list_ok", ["servers"] = list });
                case "ping":
                    return (200, new JsonObject { ["type"] = "ping_ok" });
                default:
                    return (400, Error("Unknown request type."));
            }
        }

        private JsonObject SignIn(Account account, string message)
        {
            account.Token = Guid.NewGuid().ToString("N");
            account.Online = true;
            return Auth(account, message);
        }

        private JsonObject Auth(Account account, string message) => new()
        {
            ["ok"] = true, ["message"] = message, ["username"] = account.Username, ["token"] = account.Token,
            ["banned"] = false, ["onlinePlayers"] = OnlineCount(), ["profile"] = Profile(account)
        };

        private static JsonObject Banned() => new()
        {
            ["ok"] = false, ["message"] = "This account is banned.", ["banned"] = true, ["banType"] = 1,
            ["banreason"] = "Banned by the server operator.", ["banLength"] = "permanent"
        };

        private static JsonObject Profile(Account a) => new()
        {
            ["username"] = a.Username, ["kills"] = a.Kills, ["deaths"] = a.Deaths, ["topMass"] = a.TopMass, ["totalVirusKills"] = a.VirusKills,
            ["mmr"] = a.Mmr, ["rankedWins"] = a.RankedWins, ["rankedLosses"] = a.RankedLosses, ["dailyRewardStreak"] = a.DailyStreak,
            ["dailyRewardLastClaimUtcTicks"] = a.DailyLastClaimTicks, ["ownedSkins"] = new JsonArray(a.OwnedSkins.Select(s => (JsonNode)s).ToArray()),
            ["equippedSkinId"] = a.EquippedSkinId
        };

        private static JsonObject Row(Account a, int rank) => new()
        {
            ["rank"] = rank, ["username"] = a.Username, ["kills"] = a.Kills, ["deaths"] = a.Deaths, ["topMass"] = a.TopMass
        };

        private int OnlineCount() => accounts.Values.Count(a => a.Online);

        private static JsonObject Fail(string message) => new() { ["ok"] = false, ["message"] = message };

        private static JsonObject Error(string message) => new() { ["type"] = "error", ["message"] = message };

        private static string Str(JsonObject body, string name) => body[name]?.GetValue<string>() ?? string.Empty;

        private static int Int(JsonObject body, string name) => body[name]?.GetValue<int>() ?? 0;

        private static string NormalizeMode(string mode)
        {
            string value = mode.Trim().ToLowerInvariant();
            return value.StartsWith("ranked", StringComparison.Ordinal) ? "ranked"
                : value is "" or "freeforall" or "free_for_all" or "free-for-all" ? "ffa"
                : value == "team" ? "teams" : value;
        }

        private sealed class Account
        {
            public string Username = string.Empty, Password = string.Empty, Email = string.Empty, Token = string.Empty, EquippedSkinId = DefaultSkinId;
            public int Kills, Deaths, VirusKills, TopMass, Mmr = 1000, RankedWins, RankedLosses, DailyStreak;
            public long DailyLastClaimTicks;
            public bool Online;
            public List<string> OwnedSkins = [DefaultSkinId];
        }

        private sealed class Server
        {
            public string Name = string.Empty, Address = string.Empty, GameMode = "ffa", Version = string.Empty;
            public int Port, Players;
            public DateTime LastSeenUtc;
        }
    }
}
