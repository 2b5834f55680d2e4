/*
 * Drives Absorb's screens through the game's scene system with injected keys and a GameTime
 * advanced 1/60 s per frame. Private state is read by reflection to check movement, pausing,
 * death, menu selection, name entry, popup text wrapping, a hosted multiplayer session and quick
 * play. The constructor points the master-server URL and discovery address at loopback through
 * environment variables before any game is built. Every game comes from FocusedGame, which builds
 * it in a temporary directory and sets IsFocused by reflection. The multiplayer tests start a
 * MasterServerHost on the port chosen for the test instance and pump MultiplayerScreen.Update
 * through RunUntil.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MasterServer;
using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;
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
    private readonly Mouse mouse = InputSystem.GetDevice<Mouse>()!;
    private readonly GameTime time = new();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own master port, and the
    /// constructor's URL points at it.
    /// </summary>
    private readonly int masterPort = FreePort();
    /// <summary>
    /// The key RunUntil holds on every iteration. It starts as D, and the hosted-session test
    /// reassigns it toward the world's centre.
    /// </summary>
    private Keys held = Keys.D;

    public ScreensTests()
    {
        Environment.SetEnvironmentVariable("ABSORB_MASTER_BASE_URL", $"http://127.0.0.1:{masterPort}");
        Environment.SetEnvironmentVariable("ABSORB_DISCOVERY_ADDRESS", "127.0.0.1");
    }

    private static AbsorbGame FocusedGame()
    {
        string previous = Environment.CurrentDirectory;
        // The temporary directory is the working directory only while the game is constructed, and
        // the old one is restored right after.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("absorb-screens").FullName;
        AbsorbGame game = new();
        Environment.CurrentDirectory = previous;
        typeof(Game).GetProperty(nameof(Game.IsFocused))!.SetValue(game, true);
        return game;
    }

    /// <summary>
    /// Field and Call reach non-public members by name; a wrong name fails with an exception rather
    /// than a default value.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static T Call<T>(object owner, string name, params object[] args) =>
        (T)owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(owner, args)!;

    /// <summary>
    /// One frame: injects the held keys, advances 1/60 s and updates every scene in the stack.
    /// </summary>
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
        // Moves toward the world's centre so a wall can't stop the cell. Over 30 frames (0.5 s) it
        // must travel more than 20 units.
        Keys toward = startX < sim.WorldWidth / 2f ? Keys.D : Keys.A;
        for (int i = 0; i < 30; i++)
            Frame(game, toward);
        Assert.True((Local().Position.X - startX) * (toward == Keys.D ? 1f : -1f) > 20f);

        // Escape puts the pause popup on top of the stack. Five frames of movement input must
        // leave the simulation tick unchanged.
        Frame(game, Keys.Escape);
        Assert.IsType<SinglePlayerPausePopupScene>(game.SceneSystem.Scenes[^1]);
        int pausedTick = sim.TickValue;
        for (int i = 0; i < 5; i++)
            Frame(game, toward);
        Assert.Equal(pausedTick, sim.TickValue);
        // Enter resumes. The loop waits up to 120 frames for the popup to leave the stack, and one
        // more frame must advance the tick.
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

    [Fact]
    public void MenusKeepTheKeyboardSelectionUnderAnIdleCursor_AndNameEntryTypesR()
    {
        AbsorbGame game = FocusedGame();
        // For each menu, the cursor is parked inside tile 0 and not moved. The keyboard step must
        // move the selection to index 1 and keep it there, even with the idle cursor over tile 0.
        foreach ((AbsorbScene menu, Keys step) in new (AbsorbScene, Keys)[] { (new MenuScreen(game), Keys.Right), (new MultiplayerMenuScreen(game), Keys.Down) })
        {
            game.ChangeScene(menu);
            Rectangle tile = Call<Rectangle>(menu, "GetTileRect", 0);
            mouse.Inject(new Point(tile.X + 4, tile.Y + 4));
            Frame(game);
            Frame(game, step);
            Frame(game);
            Assert.Equal(1, Field<int>(menu, "selectedIndex"));
        }

        // Moves the cursor away before name entry. Each key is pressed, then released for a frame,
        // so the two Rs count as separate presses appended to the starting name.
        mouse.Inject(Point.Zero);
        NameEntryPopupScene names = new(game, NameEntryPopupScene.TargetMode.Multiplayer);
        game.ChangeScene(names);
        string typed = Field<string>(names, "pendingName");
        foreach (Keys key in new[] { Keys.R, Keys.O, Keys.R })
        {
            Frame(game, key);
            Frame(game);
        }

        Assert.Equal(typed + "ror", Field<string>(names, "pendingName"));
    }

    [Fact]
    public void ConnectionPopupShowsALongMessageOnWrappedLines()
    {
        AbsorbGame game = FocusedGame();
        // Sets UiFont by reflection so the popup has a font to draw its text with.
        typeof(AbsorbGame).GetProperty(nameof(AbsorbGame.UiFont))!.SetValue(game, game.Content.LoadFont("Fonts/DejaVuSans.ttf"));
        ConnectionStatusPopupScene popup = new(game, "Unable to Host", "Port 8093 is already in use. Close other server instances and retry.", () => { });
        game.ChangeScene(popup);
        // 120 frames, 2 s of game time, let the popup finish appearing before it is drawn.
        for (int i = 0; i < 120; i++)
            Frame(game);

        // Draws the popup into an offscreen render target, then copies the texture to an image for
        // pixel checks.
        RenderTarget2D target = new(game.ScreenWidth, game.ScreenHeight);
        using (GraphicsDrawer drawer = new(game.GraphicsDevice))
        {
            game.GraphicsDevice.SetRenderTarget(target);
            popup.Draw(time, drawer);
            game.GraphicsDevice.SetRenderTarget(null!);
        }

        SFML.Graphics.Image image = target.RenderTexture.Texture.CopyToImage();
        Rectangle panel = Call<Rectangle>(popup, "GetPanelRect");
        int secondLineText = 0;
        // Scans the panel from a fixed offset below its top down to its bottom, 20 px in from each
        // side. Pixels with red below 160 count as text, and more than 50 means the message
        // wrapped onto a second line.
        for (int y = panel.Y + 92 + 28; y < panel.Bottom; y++)
            for (int x = panel.X + 20; x < panel.Right - 20; x++)
                secondLineText += image.GetPixel((uint)x, (uint)y).R < 160 ? 1 : 0;
        Assert.True(secondLineText > 50, $"{secondLineText} text pixels below the first line");
    }

    private static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Updates only the given screens directly, up to 600 times with a 15 ms delay each, and
    /// returns once done is true. The screens are never added to the scene system, so its stack
    /// must still be empty.
    /// </summary>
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
        // With no bots, the snapshot holds only the host's and the joiner's cells, which is why
        // exactly two owner ids are expected.
        settings.BotCount = 0;
        MultiplayerScreen host = new(game, true, "127.0.0.1", gamePort, "Screens Test", directory, 7778, "127.0.0.1", "ffa", settings);
        MultiplayerScreen joiner = new(game, false, "127.0.0.1", gamePort, "Screens Test", directory, 7778, "127.0.0.1");
        try
        {
            host.Initialize();
            // The tests treat NeedsBlurBackdrop turning false as the screen being ready. The
            // joiner also needs a first snapshot before its cell can be read.
            await RunUntil(game, () => !host.NeedsBlurBackdrop, host);
            joiner.Initialize();
            await RunUntil(game, () => !joiner.NeedsBlurBackdrop && Field<WorldSnapshot?>(joiner, "latestSnapshot") != null, host, joiner);

            int joinerId = Field<P2PSessionClient<PlayerInputPacket, WorldSnapshot>>(joiner, "client").PlayerId;
            float CellX() => Field<WorldSnapshot>(joiner, "latestSnapshot").Cells.First(c => c.OwnerId == joinerId).X;
            WorldSnapshot first = Field<WorldSnapshot>(joiner, "latestSnapshot");
            Assert.Equal(2, first.Cells.Select(c => c.OwnerId).Distinct().Count());
            // sign is +1 when the joiner's cell starts left of centre, and held is switched to
            // match. RunUntil then sends that key until the cell has moved more than 40 units that
            // way.
            float startX = CellX(), sign = startX < first.WorldWidth / 2f ? 1f : -1f;
            held = sign > 0f ? Keys.D : Keys.A;
            await RunUntil(game, () => (CellX() - startX) * sign > 40f, host, joiner);
            Assert.True((CellX() - startX) * sign > 40f);

            using WebServerDirectoryClient listing = new(directory);
            // The hosted session must have registered itself with the master under its name and
            // game port.
            Assert.Contains(await listing.ListServersAsync(CancellationToken.None), s => s.Port == gamePort && s.Name == "Screens Test");
        }
        finally
        {
            // Unloading in finally shuts both screens down even when an assertion has failed.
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
        // Nothing listens on the registered game port; the test only checks the mode of the screen
        // that quick play returns for the ranked listing.
        await directory.RegisterServerAsync("Ranked Test", "127.0.0.1", FreePort(), 1, CancellationToken.None, "ranked", "1.2.2.0", false);

        MultiplayerScreen? found = await new MultiplayerHubScreen(FocusedGame()).FindQuickPlayServerAsync("ranked");

        Assert.Equal("ranked", Field<string>(found!, "gameMode"));
    }
}
