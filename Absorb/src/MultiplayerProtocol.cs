/*
 * Holds the data shapes for hosted game settings, per-tick player input and account service
 * replies, plus an HTTP client that posts JSON actions to an account endpoint. Each public
 * AccountWebClient call trims its string arguments and turns nulls into empty strings before
 * handing an anonymous payload to SendAsync. SendAsync builds the action URL, posts the payload,
 * throws on a non-success status or unparseable body, and returns the cloned JSON root. The
 * private Read helpers then map that root onto the result classes. When a field is missing or has
 * another JSON type, they fall back to empty strings, zero, false or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Absorb;

internal sealed class HostServerSettings
{
	public int GamePort { get; set; } = 7777;

	public string ServerName { get; set; } = "Absorb Hosted";

	public string AdvertiseAddress { get; set; } = "127.0.0.1";

	public string DirectoryHost { get; set; } = string.Empty;

	public int DirectoryPort { get; set; } = 7778;

	public float WorldWidth { get; set; } = 5000f;

	public float WorldHeight { get; set; } = 5000f;

	public int BotCount { get; set; }

	public int PelletCount { get; set; } = 450;

	public int VirusCount { get; set; } = 24;

	public int TargetWinMass { get; set; } = 1200;

	public string GameMode { get; set; } = "ffa";

	/// <summary>
	/// Builds a new instance with every setting copied across; all properties are value types or
	/// strings, so later edits to either object never show up in the other.
	/// </summary>
	public HostServerSettings Clone()
	{
		return new HostServerSettings
		{
			GamePort = GamePort,
			ServerName = ServerName,
			AdvertiseAddress = AdvertiseAddress,
			DirectoryHost = DirectoryHost,
			DirectoryPort = DirectoryPort,
			WorldWidth = WorldWidth,
			WorldHeight = WorldHeight,
			BotCount = BotCount,
			PelletCount = PelletCount,
			VirusCount = VirusCount,
			TargetWinMass = TargetWinMass,
			GameMode = GameMode
		};
	}
}

public sealed class PlayerInputPacket
{
	public string SkinId { get; set; } = string.Empty;

	public float X { get; set; }

	public float Y { get; set; }

	public bool Boost { get; set; }

	public bool Split { get; set; }

	public bool Eject { get; set; }
	/// <summary>
	/// Carries the team power enum value narrowed to a byte; From fills it with a cast.
	/// </summary>
	public byte TeamPowerSelection { get; set; }
	public bool SubmitTeamPowerSelection { get; set; }

	public float SpeedBoostSeconds { get; set; }

	public float StartMassBoostSeconds { get; set; }

	/// <summary>
	/// Movement and the three action flags come from the PlayerInput; the other fields come from
	/// the optional arguments, and a null skinId is stored as an empty string.
	/// </summary>
	public static PlayerInputPacket From(
		PlayerInput input,
		AbsorbSimulation.TeamPowerKind teamPowerSelection = AbsorbSimulation.TeamPowerKind.None,
		bool submitTeamPowerSelection = false,
		float speedBoostSeconds = 0f,
		float startMassBoostSeconds = 0f,
		string? skinId = "")
	{
		return new PlayerInputPacket
		{
			X = input.MoveX,
			Y = input.MoveY,
			Boost = input.Boost,
			Split = input.Split,
			Eject = input.Eject,
			TeamPowerSelection = (byte)teamPowerSelection,
			SubmitTeamPowerSelection = submitTeamPowerSelection,
			SpeedBoostSeconds = speedBoostSeconds,
			StartMassBoostSeconds = startMassBoostSeconds,
			SkinId = skinId ?? string.Empty
		};
	}

	/// <summary>
	/// Only movement and the Boost, Split and Eject flags round-trip; skin, team power and
	/// boost-timer fields are dropped.
	/// </summary>
	public PlayerInput ToPlayerInput()
	{
		return new PlayerInput(X, Y, Boost, Split, Eject);
	}
}

internal sealed class AccountProfile
{
	public string Username { get; set; } = string.Empty;
	public int Kills { get; set; }
	public int Deaths { get; set; }
	public int TopMass { get; set; }
	public int TotalVirusKills { get; set; }
	public int Mmr { get; set; }
	public int RankedWins { get; set; }
	public int RankedLosses { get; set; }
	public int DailyRewardStreak { get; set; }
	public long DailyRewardLastClaimUtcTicks { get; set; }
	public List<string> OwnedSkins { get; set; } = [];
	public string EquippedSkinId { get; set; } = string.Empty;
}

internal sealed class AccountAuthResult
{
	public bool Success { get; set; }
	public string Message { get; set; } = string.Empty;
	public string Username { get; set; } = string.Empty;
	public string Token { get; set; } = string.Empty;
	public bool IsBanned { get; set; }
	public int BanType { get; set; }
	public string BanReason { get; set; } = string.Empty;
	public string BanLength { get; set; } = string.Empty;
	/// <summary>
	/// ParseAuthResult always overwrites this default with ReadInt, which yields 0 rather than -1
	/// when the reply lacks the field.
	/// </summary>
	public int OnlinePlayers { get; set; } = -1;
	public AccountProfile? Profile { get; set; }
}

internal sealed class AccountStatsSubmitResult
{
	public bool Success { get; set; }
	public string Message { get; set; } = string.Empty;
	public AccountProfile? Profile { get; set; }
}

internal sealed class AccountLeaderboardEntry
{
	public int Rank { get; set; }
	public string Username { get; set; } = string.Empty;
	public int Kills { get; set; }
	public int Deaths { get; set; }
	public int TopMass { get; set; }
}

internal sealed class AccountLeaderboardResult
{
	public bool Success { get; set; }
	public string Message { get; set; } = string.Empty;
	/// <summary>
	/// Has no setter, so GetLeaderboardAsync fills it by adding to this list.
	/// </summary>
	public List<AccountLeaderboardEntry> Top { get; } = [];
	public AccountLeaderboardEntry? Self { get; set; }
}

internal sealed class AccountWebClient : IDisposable
{
	private readonly string endpoint;
	private readonly HttpClient httpClient;
	/// <summary>
	/// True only when the constructor created the HttpClient itself; Dispose releases the client in
	/// that case alone, so a caller-supplied client stays usable.
	/// </summary>
	private readonly bool ownsClient;

	public AccountWebClient(string endpoint, HttpClient? httpClient = null)
	{
		if (string.IsNullOrWhiteSpace(endpoint))
		{
			throw new ArgumentException("Account endpoint is required.", nameof(endpoint));
		}

		this.endpoint = endpoint.Trim();
		// A default client gives up after three seconds, and HttpClient then throws instead of
		// returning a result.
		this.httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
		ownsClient = httpClient == null;
	}

	public async Task<AccountAuthResult> RegisterAsync(string username, string password, string uniqueId, string email, CancellationToken cancellationToken = default)
	{
		// Network failures, non-success HTTP codes and invalid JSON surface as exceptions from
		// SendAsync; only a parsed reply reaches ParseAuthResult.
		var root = await SendAsync("register", new
		{
			username = (username ?? string.Empty).Trim(),
			password = password ?? string.Empty,
			email = (email ?? string.Empty).Trim(),
			uniqueId = (uniqueId ?? string.Empty).Trim()
		}, cancellationToken);

		return ParseAuthResult(root);
	}

	public async Task<AccountAuthResult> LoginAsync(string username, string password, string uniqueId, CancellationToken cancellationToken = default)
	{
		var root = await SendAsync("login", new
		{
			username = (username ?? string.Empty).Trim(),
			password = password ?? string.Empty,
			uniqueId = (uniqueId ?? string.Empty).Trim()
		}, cancellationToken);

		return ParseAuthResult(root);
	}

	public async Task<AccountAuthResult> ResumeAsync(string username, string token, string uniqueId, CancellationToken cancellationToken = default)
	{
		var root = await SendAsync("resume", new
		{
			username = (username ?? string.Empty).Trim(),
			token = (token ?? string.Empty).Trim(),
			uniqueId = (uniqueId ?? string.Empty).Trim()
		}, cancellationToken);

		return ParseAuthResult(root);
	}

	public async Task<AccountStatsSubmitResult> SubmitStatsAsync(
		string username,
		string token,
		string uniqueId,
		int killsDelta,
		int deathsDelta,
		int virusKillsDelta,
		int topMass,
		int mmr,
		int rankedWins,
		int rankedLosses,
		int dailyRewardStreak,
		long dailyRewardLastClaimUtcTicks,
		IReadOnlyList<string> ownedSkins,
		string equippedSkinId,
		CancellationToken cancellationToken = default)
	{
		// Every numeric field is clamped to zero or above before sending; for example, a
		// killsDelta of -3 goes out as 0. A null skin list is sent as an empty array.
		var root = await SendAsync("submit_stats", new
		{
			username = (username ?? string.Empty).Trim(),
			token = (token ?? string.Empty).Trim(),
			uniqueId = (uniqueId ?? string.Empty).Trim(),
			killsDelta = Math.Max(0, killsDelta),
			deathsDelta = Math.Max(0, deathsDelta),
			virusKillsDelta = Math.Max(0, virusKillsDelta),
			topMass = Math.Max(0, topMass),
			mmr = Math.Max(0, mmr),
			rankedWins = Math.Max(0, rankedWins),
			rankedLosses = Math.Max(0, rankedLosses),
			dailyRewardStreak = Math.Max(0, dailyRewardStreak),
			dailyRewardLastClaimUtcTicks = Math.Max(0L, dailyRewardLastClaimUtcTicks),
			ownedSkins = ownedSkins ?? Array.Empty<string>(),
			equippedSkinId = (equippedSkinId ?? string.Empty).Trim()
		}, cancellationToken);

		return new AccountStatsSubmitResult
		{
			Success = ReadBool(root, "ok"),
			Message = ReadString(root, "message"),
			Profile = ReadProfile(root)
		};
	}

	public async Task<bool> LogoutAsync(string username, string token, string uniqueId, CancellationToken cancellationToken = default)
	{
		var root = await SendAsync("logout", new
		{
			username = (username ?? string.Empty).Trim(),
			token = (token ?? string.Empty).Trim(),
			uniqueId = (uniqueId ?? string.Empty).Trim()
		}, cancellationToken);

		return ReadBool(root, "ok");
	}

	public async Task<bool> SetPresenceAsync(string username, string token, string uniqueId, bool online, CancellationToken cancellationToken = default)
	{
		var root = await SendAsync("presence", new
		{
			username = (username ?? string.Empty).Trim(),
			token = (token ?? string.Empty).Trim(),
			uniqueId = (uniqueId ?? string.Empty).Trim(),
			online = online ? 1 : 0
		}, cancellationToken);

		return ReadBool(root, "ok");
	}

	public async Task<int> GetOnlineCountAsync(CancellationToken cancellationToken = default)
	{
		// The empty anonymous object serializes to an empty JSON object, so only the action in the
		// URL distinguishes this request.
		var root = await SendAsync("online_count", new { }, cancellationToken);
		if (!ReadBool(root, "ok"))
		{
			// -1 marks a reply whose ok flag is false or missing, which keeps it apart from a
			// genuine count of zero.
			return -1;
		}
		// A successful reply with a missing, non-numeric or negative count yields 0.
		return Math.Max(0, ReadInt(root, "onlinePlayers"));
	}

	public async Task<AccountLeaderboardResult> GetLeaderboardAsync(string username = "", CancellationToken cancellationToken = default)
	{
		var root = await SendAsync("leaderboard", new
		{
			username = (username ?? string.Empty).Trim()
		}, cancellationToken);

		var result = new AccountLeaderboardResult
		{
			Success = ReadBool(root, "ok"),
			Message = ReadString(root, "message")
		};

		// If "top" is missing or not an array, the list stays empty; array items that are not
		// objects are skipped.
		if (root.TryGetProperty("top", out var topElement) && topElement.ValueKind == JsonValueKind.Array)
		{
			foreach (var entry in topElement.EnumerateArray())
			{
				if (entry.ValueKind != JsonValueKind.Object)
				{
					continue;
				}

				result.Top.Add(ReadLeaderboardEntry(entry));
			}
		}

		// Self stays null unless the reply carries a "self" object.
		if (root.TryGetProperty("self", out var selfElement) && selfElement.ValueKind == JsonValueKind.Object)
		{
			result.Self = ReadLeaderboardEntry(selfElement);
		}

		return result;
	}

	/// <summary>
	/// Every public call funnels through here. The action becomes a query parameter, and the
	/// payload is POSTed as UTF-8 JSON.
	/// </summary>
	private async Task<JsonElement> SendAsync(string action, object payload, CancellationToken cancellationToken)
	{
		var url = BuildActionUrl(action);
		var json = JsonSerializer.Serialize(payload);
		using var request = new HttpRequestMessage(HttpMethod.Post, url);
		request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
		using var response = await httpClient.SendAsync(request, cancellationToken);
		// Throws HttpRequestException on a non-2xx status, so callers never parse error pages.
		response.EnsureSuccessStatusCode();
		var text = await response.Content.ReadAsStringAsync(cancellationToken);
		using var doc = JsonDocument.Parse(text);
		// The root is cloned because the JsonDocument is disposed when this method returns, and an
		// uncloned element would refer to released memory.
		return doc.RootElement.Clone();
	}

	/// <summary>
	/// Attaches the action as a query parameter. An endpoint such as "api/account.php" gets
	/// "?action=login". One that already has a query, such as "api/account.php?v=2", gets
	/// "&amp;action=login". Any other endpoint, such as "api/", has trailing slashes trimmed and
	/// becomes "api/account.php?action=login".
	/// </summary>
	private string BuildActionUrl(string action)
	{
		// A blank action falls back to "login"; other actions are trimmed and lower-cased before
		// escaping.
		var normalized = string.IsNullOrWhiteSpace(action) ? "login" : action.Trim().ToLowerInvariant();

		// The suffix check ignores case, so an endpoint ending in ".PHP" is also used as is.
		if (endpoint.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
		{
			if (!endpoint.Contains('?', StringComparison.Ordinal))
			{
				return endpoint + "?action=" + Uri.EscapeDataString(normalized);
			}
			return endpoint + "&action=" + Uri.EscapeDataString(normalized);
		}

		return endpoint.TrimEnd('/') + "/account.php?action=" + Uri.EscapeDataString(normalized);
	}

	private static AccountAuthResult ParseAuthResult(JsonElement root)
	{
		// The ban flag accepts the same loose forms as ok (see ReadBool), and BanType is clamped
		// to zero or above. Every missing field takes its helper default.
		return new AccountAuthResult
		{
			Success = ReadBool(root, "ok"),
			Message = ReadString(root, "message"),
			Username = ReadString(root, "username"),
			Token = ReadString(root, "token"),
			IsBanned = ReadBool(root, "banned"),
			BanType = Math.Max(0, ReadInt(root, "banType")),
			BanReason = ReadString(root, "banreason"),
			BanLength = ReadString(root, "banLength"),
			OnlinePlayers = ReadInt(root, "onlinePlayers"),
			Profile = ReadProfile(root)
		};
	}

	private static AccountProfile? ReadProfile(JsonElement root)
	{
		// Returns null when the reply has no "profile" object, which is how callers tell that no
		// profile data came back.
		if (!root.TryGetProperty("profile", out var profile) || profile.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		return new AccountProfile
		{
			Username = ReadString(profile, "username"),
			Kills = ReadInt(profile, "kills"),
			Deaths = ReadInt(profile, "deaths"),
			TopMass = ReadInt(profile, "topMass"),
			TotalVirusKills = ReadInt(profile, "totalVirusKills"),
			Mmr = ReadInt(profile, "mmr"),
			RankedWins = ReadInt(profile, "rankedWins"),
			RankedLosses = ReadInt(profile, "rankedLosses"),
			DailyRewardStreak = ReadInt(profile, "dailyRewardStreak"),
			DailyRewardLastClaimUtcTicks = ReadLong(profile, "dailyRewardLastClaimUtcTicks"),
			OwnedSkins = ReadStringList(profile, "ownedSkins"),
			EquippedSkinId = ReadString(profile, "equippedSkinId")
		};
	}

	private static AccountLeaderboardEntry ReadLeaderboardEntry(JsonElement entry)
	{
		// Every numeric field is clamped to zero or above; a rank of -1 becomes 0.
		return new AccountLeaderboardEntry
		{
			Rank = Math.Max(0, ReadInt(entry, "rank")),
			Username = ReadString(entry, "username"),
			Kills = Math.Max(0, ReadInt(entry, "kills")),
			Deaths = Math.Max(0, ReadInt(entry, "deaths")),
			TopMass = Math.Max(0, ReadInt(entry, "topMass"))
		};
	}

	/// <summary>
	/// Returns an empty string for a missing field and for non-string values such as numbers or
	/// null.
	/// </summary>
	private static string ReadString(JsonElement element, string name)
	{
		if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return string.Empty;
		}

		return value.GetString() ?? string.Empty;
	}

	/// <summary>
	/// Yields 0 when the field is missing, not a number, fractional such as 1.5, or outside the int
	/// range such as 3000000000.
	/// </summary>
	private static int ReadInt(JsonElement element, string name)
	{
		if (!element.TryGetProperty(name, out var value))
		{
			return 0;
		}

		if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i))
		{
			return i;
		}

		return 0;
	}

	/// <summary>
	/// Follows the same fallback rules as ReadInt but accepts the full 64-bit range, which a tick
	/// count needs.
	/// </summary>
	private static long ReadLong(JsonElement element, string name)
	{
		if (!element.TryGetProperty(name, out var value))
		{
			return 0L;
		}

		if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var l))
		{
			return l;
		}

		return 0L;
	}

	/// <summary>
	/// Keeps only non-blank strings, trimmed; for example, ["a", " b ", "", 3] becomes ["a", "b"].
	/// A missing or non-array field yields an empty list.
	/// </summary>
	private static List<string> ReadStringList(JsonElement element, string name)
	{
		if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
		{
			return [];
		}

		var list = new List<string>();
		foreach (var item in value.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.String)
			{
				continue;
			}

			var text = item.GetString();
			if (!string.IsNullOrWhiteSpace(text))
			{
				list.Add(text.Trim());
			}
		}

		return list;
	}

	/// <summary>
	/// Accepts JSON true or false, any integer (nonzero is true) or a string that bool.TryParse
	/// reads, such as "True". Anything else, including the string "1", reads as false.
	/// </summary>
	private static bool ReadBool(JsonElement element, string name)
	{
		if (!element.TryGetProperty(name, out var value))
		{
			return false;
		}

		if (value.ValueKind == JsonValueKind.True)
		{
			return true;
		}

		if (value.ValueKind == JsonValueKind.False)
		{
			return false;
		}

		if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i))
		{
			return i != 0;
		}

		if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var b))
		{
			return b;
		}

		return false;
	}

	/// <summary>
	/// Disposes the HttpClient only when this instance created it (see ownsClient).
	/// </summary>
	public void Dispose()
	{
		if (ownsClient)
		{
			httpClient.Dispose();
		}
	}
}
