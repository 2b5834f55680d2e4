/*
 * Runs a solo round on a local AbsorbSimulation built from the host server settings, each value
 * clamped to a fixed range, with the player added as owner 1. Each Update pushes the player's
 * skin, boosts and input into the simulation, advances it in fixed steps, refills pellets and
 * viruses, then takes a snapshot that Draw renders. When the round is still running and the player
 * has no cells left, the screen switches to a death screen naming the killer if one is found. The
 * back input opens a pause popup, which freezes the simulation until its resume callback runs.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;

namespace Absorb;

/// <summary>
/// Solo round against bots, stepped locally with the same fixed step as a hosted server.
/// </summary>
internal sealed class SinglePlayerScreen : AbsorbScene
{
    private const float StepSeconds = 1f / 60f;
    private const int LocalOwnerId = 1;
    /// <summary>
    /// Used when the settings give zero or fewer bots, so the settings cannot produce a round with
    /// no bots.
    /// </summary>
    private const int DefaultBotCount = 12;
    private readonly AbsorbSimulation simulation;
    private readonly int pelletCount;
    private readonly int virusCount;
    private readonly bool teams;
    private WorldSnapshot snapshot;
    private float accumulator;
    private bool pausePopupOpen;

    public SinglePlayerScreen(AbsorbGame game, string mode)
        : base(game, "SinglePlayer")
    {
        HostServerSettings settings = game.GetHostServerSettings();
        teams = string.Equals(mode, "teams", StringComparison.OrdinalIgnoreCase);
        int bots = settings.BotCount > 0 ? settings.BotCount : DefaultBotCount;
        pelletCount = Math.Clamp(settings.PelletCount, 50, 4000);
        virusCount = Math.Clamp(settings.VirusCount, 0, 500);
        simulation = new AbsorbSimulation(Math.Clamp(settings.WorldWidth, 1200f, 24000f), Math.Clamp(settings.WorldHeight, 1200f, 24000f));
        simulation.SetMode(teams ? "teams" : "ffa");
        simulation.SetTargetWinMass(Math.Clamp(settings.TargetWinMass, 200, 50000));
        // Bots are capped at 20 in teams mode and 200 in free-for-all.
        simulation.Reset(Math.Clamp(bots, 0, teams ? 20 : 200), pelletCount, virusCount);
        // Human respawn is switched off; losing every cell ends the session through the death
        // check in Update.
        simulation.RespawnHumanPlayers = false;
        simulation.AddOrRespawnPlayer(LocalOwnerId, game.DisplayPlayerName);
        // Taken now so Draw has a snapshot before the first Update.
        snapshot = simulation.CreateSnapshot();
    }

    public override void Initialize()
    {
        base.Initialize();
        GameApp.ResetWorldCameraSmoothing();
    }

    public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
    {
        // The simulation is not stepped while a popup is open or has focus.
        if (otherScreenHasFocus || pausePopupOpen)
        {
            return;
        }

        if (GameApp.UiBackPressed())
        {
            pausePopupOpen = true;
            GameApp.ShowPopup(new SinglePlayerPausePopupScene(
                GameApp,
                onResume: () => pausePopupOpen = false,
                onExit: () => GameApp.ChangeScene(new MenuScreen(GameApp))));
            return;
        }

        simulation.SetOwnerSkinId(LocalOwnerId, GameApp.GetEquippedSkinId());
        simulation.SetOwnerBoosts(
            LocalOwnerId,
            GameApp.GetPowerUpRemainingSeconds(AbsorbGame.PowerUpKind.SpeedBoost),
            GameApp.GetPowerUpRemainingSeconds(AbsorbGame.PowerUpKind.StartMassBoost));
        simulation.SetInput(LocalOwnerId, GameApp.BuildPlayerInput(HasLocalCell()));
        // Fixed-step accumulator: a 0.04 s frame runs two steps of 1/60 s and carries about 0.0067
        // s to the next frame.
        accumulator += ClampDt(frameTime);
        while (accumulator >= StepSeconds)
        {
            simulation.Step(StepSeconds);
            // Pellet and virus counts are refilled after each step.
            simulation.EnsurePelletCount(pelletCount);
            simulation.EnsureVirusCount(virusCount);
            accumulator -= StepSeconds;
        }

        snapshot = simulation.CreateSnapshot();
        if (!snapshot.RoundEnded && !HasLocalCell())
        {
            // Uses the latest kill event in this snapshot whose victim is the local player; with
            // no event or a blank killer name the generic message is shown.
            KillEventSnapshot? kill = snapshot.KillEvents.LastOrDefault(k => k.VictimOwnerId == LocalOwnerId);
            string message = string.IsNullOrWhiteSpace(kill?.KillerName)
                ? "You were absorbed by a larger cell."
                : $"You were absorbed by {kill.KillerName}.";
            GameApp.ChangeScene(new DeathScreen(GameApp, false, message));
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer batch)
    {
        GameApp.DrawWorldSnapshot(batch, snapshot, LocalOwnerId, snapshot.RoundEnded);
        batch.Begin();
        GameApp.DrawGameplayInputHints(batch, "Pause", false);
        // Once the round ends, the winner text is centered horizontally at 20% of the screen
        // height, if the title font is loaded.
        if (snapshot.RoundEnded && GameApp.TitleFont != null && !string.IsNullOrWhiteSpace(snapshot.RoundWinnerText))
        {
            float width = GameApp.TitleFont.MeasureString(snapshot.RoundWinnerText, 34u).X;
            batch.DrawString(snapshot.RoundWinnerText, GameApp.TitleFont, 34, new Vector2((GameApp.ScreenWidth - width) * 0.5f, GameApp.ScreenHeight * 0.2f), Color.White);
        }
        batch.End();
    }

    private bool HasLocalCell() => simulation.Cells.Any(c => c.OwnerId == LocalOwnerId);
}
