using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MasterServer;
using SFML.Game.Framework;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Networking;
using Xunit;

namespace Absorb.Tests;

[CollectionDefinition(nameof(ScreensTests), DisableParallelization = true)]
public class ScreensCollection { }

[Collection(nameof(ScreensTests))]
public class ScreensTests
{
    private readonly Keyboard keyboard = InputSystem.GetDevice<Keyboard>()!;
    private readonly GameTime time = new();
    private readonly int masterPort = FreePort();
    private Keys held = Keys.D;

    public ScreensTests()
    {
        Environment.SetEnvironmentVariable("ABSORB_MASTER_BASE_URL", $"http://127.0.0.1:{masterPort}");
        Environment.SetEnvironmentVariable("ABSORB_DISCOVERY_ADDRESS", "127.0.0.1");
    }

    private static AbsorbGame FocusedGame()
    {
        string previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("absorb-screens").FullName;
        AbsorbGame game = new();
        Environment.CurrentDirectory = previous;
        typeof(Game).GetProperty(nameof(Game.IsFocused))!.SetValue(game, true);
        return game;
    }

    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private void Frame(AbsorbGame game, params Keys[] held)
    {
        keyboard.Inject(held);
        time.Advance(1f / 60f);
        game.SceneSystem.Update(time);
    }

    [Fact]
    public void SinglePlayer_MovesWithInput_PausesTheWorld_AndDeathScreenFollowsWhenEaten()
    {
        AbsorbGame game = FocusedGame();
        SinglePlayerScreen screen = new(game, "ffa");
        game.ChangeScene(screen);
        AbsorbSimulation sim = Field<AbsorbSimulation>(screen, "simulation");
        Cell Local() => sim.Cells.First(c => c.OwnerId == 1);

        Frame(game);
        float startX = Local().Position.X;
        Keys toward = startX < sim.WorldWidth / 2f ? Keys.D : Keys.A;
        for (int i = 0; i < 30; i++)
            Frame(game, toward);
        Assert.True((Local().Position.X - startX) * (toward == Keys.D ? 1f : -1f) > 20f);

        Frame(game, Keys.Escape);
        Assert.IsType<SinglePlayerPausePopupScene>(game.SceneSystem.Scenes[^1]);
        int pausedTick = sim.TickValue;
        for (int i = 0; i < 5; i++)
            Frame(game, toward);
        Assert.Equal(pausedTick, sim.TickValue);
        Frame(game, Keys.Enter);
        for (int i = 0; i < 120 && game.SceneSystem.Scenes.Count > 1; i++)
            Frame(game);
        Frame(game);
        Assert.True(sim.TickValue > pausedTick);

        Cell local = Local();
        Cell bot = sim.Cells.First(c => c.OwnerId < 0);
        (bot.Mass, bot.Position) = (local.Mass * 20f, local.Position);
        for (int i = 0; i < 10 && game.SceneSystem.Scenes[^1] == screen; i++)
            Frame(game);
        DeathScreen death = Assert.IsType<DeathScreen>(Assert.Single(game.SceneSystem.Scenes));
        Assert.Contains(bot.Name, Field<string>(death, "message"));
    }

    private static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task RunUntil(AbsorbGame game, Func<bool> done, params MultiplayerScreen[] screens)
    {
        for (int i = 0; i < 600 && !done(); i++)
        {
            keyboard.Inject(held);
            time.Advance(1f / 60f);
            foreach (MultiplayerScreen screen in screens)
                screen.Update(time, false, false);
            await Task.Delay(15);
        }

        Assert.Empty(game.SceneSystem.Scenes);
    }

    [Fact]
    public async Task HostedSessionAndJoiningClient_ExchangeWelcomeInputAndSnapshots()
    {
        int gamePort = FreePort();
        using MasterServerHost master = new(masterPort, "1.2.2.0", string.Empty, "YOUR_DIRECTORY_TOKEN", []);
        master.Start();
        string directory = $"http://127.0.0.1:{masterPort}/api.php";
        AbsorbGame game = FocusedGame();
        HostServerSettings settings = game.GetHostServerSettings();
        settings.BotCount = 0;
        MultiplayerScreen host = new(game, true, "127.0.0.1", gamePort, "Screens Test", directory, 7778, "127.0.0.1", "ffa", settings);
        MultiplayerScreen joiner = new(game, false, "127.0.0.1", gamePort, "Screens Test", directory, 7778, "127.0.0.1");
        try
        {
            host.Initialize();
            await RunUntil(game, () => !host.NeedsBlurBackdrop, host);
            joiner.Initialize();
            await RunUntil(game, () => !joiner.NeedsBlurBackdrop && Field<WorldSnapshot?>(joiner, "latestSnapshot") != null, host, joiner);

            int joinerId = Field<P2PSessionClient<PlayerInputPacket, WorldSnapshot>>(joiner, "client").PlayerId;
            float CellX() => Field<WorldSnapshot>(joiner, "latestSnapshot").Cells.First(c => c.OwnerId == joinerId).X;
            WorldSnapshot first = Field<WorldSnapshot>(joiner, "latestSnapshot");
            Assert.Equal(2, first.Cells.Select(c => c.OwnerId).Distinct().Count());
            float startX = CellX(), sign = startX < first.WorldWidth / 2f ? 1f : -1f;
            held = sign > 0f ? Keys.D : Keys.A;
            await RunUntil(game, () => (CellX() - startX) * sign > 40f, host, joiner);
            Assert.True((CellX() - startX) * sign > 40f);

            using WebServerDirectoryClient listing = new(directory);
            Assert.Contains(await listing.ListServersAsync(CancellationToken.None), s => s.Port == gamePort && s.Name == "Screens Test");
        }
        finally
        {
            joiner.Unload();
            host.Unload();
        }
    }

    [Fact]
    public async Task QuickPlay_JoinsARankedServerAsRanked()
    {
        using MasterServerHost master = new(masterPort, "1.2.2.0", string.Empty, "YOUR_DIRECTORY_TOKEN", []);
        master.Start();
        using WebServerDirectoryClient directory = new($"http://127.0.0.1:{masterPort}", "YOUR_DIRECTORY_TOKEN");
        await directory.RegisterServerAsync("Ranked Test", "127.0.0.1", FreePort(), 1, CancellationToken.None, "ranked", "1.2.2.0", false);

        MultiplayerScreen? found = await new MultiplayerHubScreen(FocusedGame()).FindQuickPlayServerAsync("ranked");

        Assert.Equal("ranked", Field<string>(found!, "gameMode"));
    }
}
