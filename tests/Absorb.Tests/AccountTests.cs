/*
 * Checks account features of AbsorbGame against a real MasterServerHost run in the test process on
 * a free loopback port. Each test starts in a new empty temporary working directory, so account
 * files written by the game start fresh, and the game finds the host through the
 * ABSORB_MASTER_BASE_URL environment variable. Dispose stops the host, clears the variable and
 * restores the directory. The tests cover skin purchases against the coin balance, sign-in and
 * registration outcomes including a ban, the leaderboard's top mass per account, the daily reward
 * streak, and whether the account file keeps credentials.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MasterServer;
using Xunit;

namespace Absorb.Tests;

/// <summary>
/// xUnit does not run tests of one collection in parallel, which matters because these tests change
/// the process-wide working directory and an environment variable.
/// </summary>
[Collection("AbsorbGame working directory")]
public sealed class AccountTests : IDisposable
{
    private readonly string previousDirectory = Environment.CurrentDirectory;
    private readonly string accountEndpoint;
    private readonly MasterServerHost master;

    public AccountTests()
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("absorb-account").FullName;
        // Binding port 0 lets the operating system pick a free port; the listener is stopped again
        // so the master host can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The later sign-in as "banned" expects IsBanned, which goes with the name passed in the
        // last argument here.
        master = new MasterServerHost(port, AbsorbRuntimeVersion.CurrentVersion, string.Empty, "token", ["banned"]);
        master.Start();
        // Every AbsorbGame built in the tests talks to this host through this variable.
        Environment.SetEnvironmentVariable("ABSORB_MASTER_BASE_URL", $"http://127.0.0.1:{port}");
        accountEndpoint = $"http://127.0.0.1:{port}/account.php";
    }

    public void Dispose()
    {
        master.Dispose();
        Environment.SetEnvironmentVariable("ABSORB_MASTER_BASE_URL", null);
        Environment.CurrentDirectory = previousDirectory;
    }

    [Fact]
    public void SkinPurchaseSpendsCoinsAndIsRefusedWithoutEnough()
    {
        var game = new AbsorbGame();
        var coins = game.AccountMmr;
        var refused = 0;
        // The loop keeps its own running balance: a purchase must succeed exactly when the balance
        // covers the cost, and a success must deduct the cost, own and equip the skin. With 100
        // coins and skins of 150, 80 and 30, 150 is refused, 80 is bought leaving 20, and 30 is
        // refused.
        foreach (var skin in game.GetSkinCatalog().Where(s => s.Cost > 0).OrderByDescending(s => s.Cost))
        {
            var bought = game.TryPurchaseSkin(skin.Id, out var message);
            Assert.Equal(coins >= skin.Cost, bought);
            Assert.Equal(bought, game.IsSkinOwned(skin.Id));
            Assert.Equal(bought, game.IsSkinEquipped(skin.Id));
            coins -= bought ? skin.Cost : 0;
            refused += bought ? 0 : 1;
            Assert.Equal(coins, game.AccountMmr);
            Assert.NotEmpty(message);
        }

        Assert.True(refused > 0);
        // The power-up purchase is expected to fail with the balance left after the loop.
        Assert.False(game.TryPurchasePowerUp(AbsorbGame.PowerUpKind.CoinBoost10, out _));
    }

    [Fact]
    public async Task SignInRegisterWrongPasswordAndBanAgainstMaster()
    {
        var game = new AbsorbGame();
        // The three-character password makes registration fail, while "secret" below succeeds.
        Assert.False((await game.LoginOrRegisterAccountAsync("ann", "abc", register: true, email: "ann@example.org")).Success);
        Assert.True((await game.LoginOrRegisterAccountAsync("ann", "secret", register: true, email: "ann@example.org")).Success);
        Assert.True(game.IsAccountLoggedIn);
        Assert.Equal("ann", game.PlayerName);

        var wrong = await game.LoginOrRegisterAccountAsync("ann", "wrong", register: false);
        Assert.False(wrong.Success);
        Assert.Contains("Invalid", wrong.Message);
        // A failed sign-in leaves the session already signed in untouched.
        Assert.True(game.IsAccountLoggedIn);
        Assert.True((await game.LoginOrRegisterAccountAsync("ann", "secret", register: false)).Success);
        Assert.Equal("ann", game.AccountUsername);

        Assert.True((await game.LoginOrRegisterAccountAsync("banned", "secret", register: false)).IsBanned);
        // A banned sign-in ends the session that was signed in.
        Assert.False(game.IsAccountLoggedIn);

        // The Reply handler answers without any network, so only the JSON parsing is tested: null
        // fields and the kill count sent as the string "3" must all come out as zero.
        using var nulls = new AccountWebClient(accountEndpoint, new HttpClient(new Reply("{\"ok\":true,\"onlinePlayers\":null,\"profile\":{\"kills\":\"3\",\"mmr\":null,\"dailyRewardLastClaimUtcTicks\":null}}")));
        var parsed = await nulls.LoginAsync("ann", "secret", "test");
        Assert.True(parsed.Success);
        Assert.Equal((0, 0, 0L), (parsed.Profile!.Kills, parsed.Profile.Mmr, parsed.Profile.DailyRewardLastClaimUtcTicks));
    }

    /// <summary>
    /// Answers every request with status 200 and the given body.
    /// </summary>
    private sealed class Reply(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    [Fact]
    public async Task TopMassStaysWithTheAccountThatReachedIt()
    {
        var game = new AbsorbGame();
        // A snapshot holding one living player with owner id 1 and the given mass.
        static WorldSnapshot Round(float mass) => new() { PlayerStatuses = { new PlayerStatusSnapshot { OwnerId = 1, IsAlive = true, Mass = mass } } };
        async Task<int> ListedTopMass(string user)
        {
            // Stats are submitted in the background, so this reads the private in-flight flag and
            // waits up to 200 × 20 ms, four seconds, before querying the leaderboard.
            var submitting = typeof(AbsorbGame).GetField("accountStatsSubmitInFlight", BindingFlags.NonPublic | BindingFlags.Instance)!;
            for (var i = 0; i < 200 && (bool)submitting.GetValue(game)!; i++)
                await Task.Delay(20);
            return (await game.GetAccountLeaderboardAsync()).Top.Single(e => e.Username == user).TopMass;
        }

        await game.LoginOrRegisterAccountAsync("dan", "secret", register: true, email: "dan@example.org");
        game.TrackAndSubmitAccountStats(Round(900), 1, 1f);
        Assert.Equal(900, await ListedTopMass("dan"));
        // After signing out, eve's round of 40 must be listed for her alone, and dan's 900 must
        // not carry over to her.
        game.LogoutAccount();
        await game.LoginOrRegisterAccountAsync("eve", "secret", register: true, email: "eve@example.org");
        game.TrackAndSubmitAccountStats(Round(40), 1, 1f);
        Assert.Equal(40, await ListedTopMass("eve"));
    }

    [Fact]
    public async Task DailyRewardOncePerDayAndStreakGrowsOnConsecutiveDays()
    {
        var game = new AbsorbGame();
        Assert.False(game.CanClaimDailyReward(out _));
        await game.LoginOrRegisterAccountAsync("bob", "secret", register: true, email: "bob@example.org");

        using (var client = new AccountWebClient(accountEndpoint))
        {
            var login = await client.LoginAsync("bob", "secret", "test");
            // The stats are written straight through the web client so that the next sign-in reads
            // a balance of 500, a streak of 3 and a last claim dated yesterday.
            var yesterday = DateTime.UtcNow.Date.AddDays(-1).Ticks;
            await client.SubmitStatsAsync("bob", login.Token, "test", 0, 0, 0, 0, 500, 0, 0, 3, yesterday, ["classic"], "classic");
        }

        await game.LoginOrRegisterAccountAsync("bob", "secret", register: false);
        Assert.Equal(3, game.AccountDailyRewardStreak);
        Assert.True(game.CanClaimDailyReward(out _));
        // The claim on the fourth consecutive day pays 18, taking the balance from 500 to 518 and
        // the streak from 3 to 4.
        Assert.Equal(18, game.ClaimDailyReward());
        Assert.Equal((4, 518), (game.AccountDailyRewardStreak, game.AccountMmr));
        Assert.False(game.CanClaimDailyReward(out var wait));
        Assert.True(wait > TimeSpan.Zero);
        // A second claim on the same day pays nothing and leaves the balance at 518.
        Assert.Equal(0, game.ClaimDailyReward());
        Assert.Equal(518, game.AccountMmr);
    }

    [Fact]
    public async Task AccountFileKeepsCredentialsOnlyWhenKeepSignedInIsOn()
    {
        var game = new AbsorbGame();
        Assert.True(game.KeepAccountSignedIn);
        await game.LoginOrRegisterAccountAsync("cat", "secret", register: true, email: "cat@example.org");
        // A second game built in the same working directory signs in from the account file written
        // by the first.
        var restarted = new AbsorbGame();
        Assert.True(restarted.IsAccountLoggedIn);
        Assert.Equal("cat", restarted.AccountUsername);

        // Turning the option off keeps the current session but removes the username from
        // absorb_account.json, so the next new game starts signed out.
        restarted.SetKeepAccountSignedIn(false);
        Assert.True(restarted.IsAccountLoggedIn);
        Assert.DoesNotContain("cat", File.ReadAllText("absorb_account.json"));
        Assert.False(new AbsorbGame().IsAccountLoggedIn);
    }
}
