/*
 * Unit tests for AbsorbSimulation stepped at a fixed 1/60 s: eating pellets and cells, kill events
 * and respawn, split and eject, virus pops, bot movement, round end and mode rotation, team
 * powers, and snapshots. Create sets the mode before Reset, and the tests then add players, set
 * cell mass and position directly and call Step. Snapshots are checked both for matching the world
 * and for not sharing objects with it.
 */
using System.Text.Json;
using SFML.Game.Framework;
using Xunit;
using static Absorb.AbsorbSimulation;

namespace Absorb.Tests;

public class SimulationTests
{
    private const float Dt = 1f / 60f;

    /// <summary>
    /// SetMode runs before Reset, the same order the round test follows, so the reset spawns bots,
    /// pellets and viruses for that mode.
    /// </summary>
    private static AbsorbSimulation Create(string mode = "ffa", int bots = 0, int pellets = 0, int viruses = 0, float size = 3000f)
    {
        var sim = new AbsorbSimulation(size, size);
        sim.SetMode(mode);
        sim.Reset(bots, pellets, viruses);
        return sim;
    }

    private static Cell CellOf(AbsorbSimulation sim, int owner) => sim.Cells.First(c => c.OwnerId == owner);

    /// <summary>
    /// Truncates to whole steps: 0.5 s is 30 steps and 3.5 s is 210.
    /// </summary>
    private static void Run(AbsorbSimulation sim, float seconds)
    {
        for (int i = 0; i < (int)(seconds * 60f); i++)
            sim.Step(Dt);
    }

    [Fact]
    public void Cell_GrowsByEatingAPellet()
    {
        var sim = Create();
        sim.AddOrRespawnPlayer(1, "A");
        sim.EnsurePelletCount(1);
        var cell = CellOf(sim, 1);
        float before = cell.Mass;
        // Puts the only pellet on the cell's centre, so one step eats it and adds exactly 1 mass.
        sim.Pellets[0].Position = cell.Position;

        sim.Step(Dt);

        Assert.Empty(sim.Pellets);
        Assert.Equal(before + 1f, cell.Mass, 3);
    }

    [Fact]
    public void BiggerCell_EatsSmaller_KillEventElimination_ThenRespawn()
    {
        var sim = Create();
        sim.RespawnHumanPlayers = true;
        sim.AddOrRespawnPlayer(1, "Hunter");
        sim.AddOrRespawnPlayer(2, "Prey");
        var hunter = CellOf(sim, 1);
        var prey = CellOf(sim, 2);
        hunter.Mass = 100f;
        hunter.Position = new Vector2(1000f, 1000f);
        // The prey sits 8 units from a hunter of mass 100, so one step eats it, and the hunter's
        // mass rises by the prey's to 110.
        prey.Position = new Vector2(1008f, 1000f);

        sim.Step(Dt);

        var snap = sim.CreateSnapshot();
        Assert.Equal(110f, hunter.Mass, 2);
        Assert.DoesNotContain(sim.Cells, c => c.OwnerId == 2);
        var kill = Assert.Single(snap.KillEvents);
        Assert.True(kill.EventId >= 1);
        Assert.Equal((1, 2, "Hunter", "Prey"), (kill.KillerOwnerId, kill.VictimOwnerId, kill.KillerName, kill.VictimName));
        Assert.Equal(1, snap.PlayerStatuses.Single(p => p.OwnerId == 1).Eliminations);
        Assert.False(snap.PlayerStatuses.Single(p => p.OwnerId == 2).IsAlive);

        // RespawnHumanPlayers brings the prey back within 3.5 s (210 steps).
        Run(sim, 3.5f);
        Assert.True(sim.CreateSnapshot().PlayerStatuses.Single(p => p.OwnerId == 2).IsAlive);
    }

    [Fact]
    public void SplitAndEject_AreOneShot_AndChangeCountAndMass()
    {
        var sim = Create();
        sim.AddOrRespawnPlayer(1, "A");
        CellOf(sim, 1).Mass = 100f;

        // The split flag stays set for two steps but splits only once: two cells holding the
        // original 100 mass between them.
        sim.SetInput(1, new PlayerInput(1f, 0f, false, split: true));
        sim.Step(Dt);
        sim.Step(Dt);
        Assert.Equal(2, sim.Cells.Count);
        Assert.Equal(100f, sim.Cells.Sum(c => c.Mass), 2);

        // Ejecting over two steps yields two ejected masses, one per cell, and removes 28 mass in
        // total, 14 per ejection.
        sim.SetInput(1, new PlayerInput(1f, 0f, false, eject: true));
        sim.Step(Dt);
        sim.Step(Dt);
        var snap = sim.CreateSnapshot();
        Assert.Equal(2, snap.EjectedMasses.Count);
        Assert.All(snap.EjectedMasses, e => Assert.Equal(1, e.OwnerId));
        Assert.Equal(100f - 28f, sim.Cells.Sum(c => c.Mass), 2);
    }

    [Fact]
    public void TooBigCell_PopsOnVirus_WithBurstEvent()
    {
        // An 8000×8000 world with 40 viruses is expected to contain a Regular or Classic one. A
        // 400-mass cell set on it must pop into several cells, spill food and consume the virus.
        var sim = Create(viruses: 40, size: 8000f);
        sim.AddOrRespawnPlayer(1, "A");
        var virus = sim.CreateSnapshot().Viruses.First(v => v.Type is (byte)VirusKind.Regular or (byte)VirusKind.Classic);
        var cell = CellOf(sim, 1);
        cell.Mass = 400f;
        cell.Position = new Vector2(virus.X, virus.Y);

        sim.Step(Dt);

        var snap = sim.CreateSnapshot();
        var burst = Assert.Single(snap.BurstEvents);
        Assert.True(burst.IsVirusExplosion);
        Assert.Equal(1, burst.SourceOwnerId);
        Assert.True(burst.FoodCount > 0);
        Assert.True(snap.Cells.Count(c => c.OwnerId == 1) > 1);
        Assert.DoesNotContain(snap.Viruses, v => v.Id == virus.Id);
    }

    [Fact]
    public void Bots_Move()
    {
        var sim = Create(bots: 6, pellets: 200);
        // Records every cell's start position. Cells eaten during the second are filtered out, and
        // each survivor must have moved more than 10 units, since 10 squared is 100.
        var start = sim.CreateSnapshot().Cells.ToDictionary(c => c.Id, c => new Vector2(c.X, c.Y));

        Run(sim, 1f);

        var moved = sim.Cells.Where(c => start.ContainsKey(c.Id)).ToList();
        Assert.NotEmpty(moved);
        Assert.All(moved, c => Assert.True((c.Position - start[c.Id]).LengthSquared() > 100f));
        // All six bots report IsBot and a negative owner id.
        Assert.Equal(6, sim.CreateSnapshot().PlayerStatuses.Count(p => p.IsBot && p.OwnerId < 0));
    }

    [Fact]
    public void Round_EndsAtTargetMass_AndRotationStartsTeamsRoundAfterCountdown()
    {
        var sim = new AbsorbSimulation(3000f, 3000f);
        sim.SetMode("rotation");
        // In rotation mode with a target of 200, Alice's 250 ends round 1 on the first step, and
        // that round plays as ffa. After the 5.2 s countdown, round 2 plays teams and her mass is
        // reset below the target.
        sim.SetTargetWinMass(200);
        sim.Reset(2, 0, 0);
        sim.AddOrRespawnPlayer(1, "Alice");
        CellOf(sim, 1).Mass = 250f;

        sim.Step(Dt);
        var ended = sim.CreateSnapshot();
        Assert.True(ended.RoundEnded);
        Assert.Equal("ffa", ended.GameMode);
        Assert.Contains("Alice", ended.RoundWinnerText);
        Assert.True(ended.RoundRestartSecondsRemaining > 0f);
        Assert.Contains(ended.Cells, c => c.OwnerId == 1);

        Run(sim, 5.2f);
        var next = sim.CreateSnapshot();
        Assert.False(next.RoundEnded);
        Assert.Equal(2, next.RoundNumber);
        Assert.Equal("teams", next.GameMode);
        Assert.True(next.PlayerStatuses.Single(p => p.OwnerId == 1).Mass < 200f);
    }

    /// <summary>
    /// Four humans join alongside four bots. The result holds the humans on the power team and one
    /// human from the normal team.
    /// </summary>
    private static (AbsorbSimulation Sim, int[] PowerTeam, int Other) CreateTeams()
    {
        var sim = Create("teams", bots: 4, pellets: 50);
        for (int id = 1; id <= 4; id++)
            sim.AddOrRespawnPlayer(id, $"P{id}");
        var snap = sim.CreateSnapshot();
        var humans = snap.PlayerStatuses.Where(p => !p.IsBot).ToList();
        return (sim, humans.Where(p => p.TeamIndex == snap.PowerTeamIndex).Select(p => p.OwnerId).ToArray(),
            humans.First(p => p.TeamIndex == snap.NormalTeamIndex).OwnerId);
    }

    [Fact]
    public void Teams_FillBothTeamStatuses_AndPowerPhaseEndsWhenAllChose()
    {
        var (sim, power, _) = CreateTeams();
        var snap = sim.CreateSnapshot();
        Assert.Equal(new[] { 0, 1 }, snap.TeamStatuses.Select(t => t.TeamIndex));
        // Each team reports 4 connected players.
        Assert.All(snap.TeamStatuses, t => Assert.Equal(4, t.ConnectedPlayers));
        Assert.All(snap.PlayerStatuses, p => Assert.InRange(p.TeamIndex, 0, 1));
        Assert.True(snap.TeamPowerSelectionActive);
        Assert.Equal(2, power.Length);
        Assert.All(power, id => Assert.True(snap.PlayerStatuses.Single(p => p.OwnerId == id).NeedsPowerSelection));
        // The Rift entry in the choices is owned by a player on the normal team.
        var rift = snap.TeamPowerChoices.Single(c => c.PowerKind == (byte)TeamPowerKind.Rift);
        Assert.Equal(snap.NormalTeamIndex, snap.PlayerStatuses.Single(p => p.OwnerId == rift.OwnerId).TeamIndex);

        // Choosing None counts as a choice. Once both power-team humans have chosen, one step ends
        // the selection phase and records Leech for the first.
        Assert.True(sim.TrySelectTeamPower(power[0], TeamPowerKind.Leech, out _));
        Assert.True(sim.TrySelectTeamPower(power[1], TeamPowerKind.None, out _));
        sim.Step(Dt);

        snap = sim.CreateSnapshot();
        Assert.False(snap.TeamPowerSelectionActive);
        Assert.Equal(power[0], snap.TeamPowerChoices.Single(c => c.PowerKind == (byte)TeamPowerKind.Leech).OwnerId);
        Assert.Equal((byte)TeamPowerKind.Leech, snap.PlayerStatuses.Single(p => p.OwnerId == power[0]).TeamPower);
    }

    [Fact]
    public void TrySelectTeamPower_RefusesClaimedInvalidOrForeignPower()
    {
        var (sim, power, other) = CreateTeams();
        // Classic is claimed first, so the second power player can't take it and gets a reason.
        // Rift, (TeamPowerKind)9, a normal-team player and the unknown id -1 are all refused too.
        Assert.True(sim.TrySelectTeamPower(power[0], TeamPowerKind.Classic, out _));

        Assert.False(sim.TrySelectTeamPower(power[1], TeamPowerKind.Classic, out var reason));
        Assert.False(string.IsNullOrEmpty(reason));
        Assert.False(sim.TrySelectTeamPower(power[1], TeamPowerKind.Rift, out _));
        Assert.False(sim.TrySelectTeamPower(power[1], (TeamPowerKind)9, out _));
        Assert.False(sim.TrySelectTeamPower(other, TeamPowerKind.Cancer, out _));
        Assert.False(sim.TrySelectTeamPower(-1, TeamPowerKind.Cancer, out _));
    }

    [Fact]
    public void Snapshot_MatchesWorld_AndSharesNothing()
    {
        var sim = Create(bots: 5, pellets: 100, viruses: 10);
        sim.AddOrRespawnPlayer(1, "A");
        Run(sim, 0.5f);

        var snap = sim.CreateSnapshot();
        // Fails the test if the snapshot can't be serialized to JSON.
        JsonSerializer.Serialize(snap);
        Assert.Equal(sim.Cells.Select(c => c.Id).Order(), snap.Cells.Select(c => c.Id).Order());
        // Pellet ids in the snapshot are distinct and as many as the world's pellets.
        Assert.Equal(sim.Pellets.Count, snap.Pellets.Select(p => p.Id).Distinct().Count());
        foreach (var cell in sim.Cells)
        {
            var copy = snap.Cells.Single(c => c.Id == cell.Id);
            Assert.Equal((cell.OwnerId, cell.IsBot), (copy.OwnerId, copy.IsBot));
            Assert.Equal(cell.Mass, copy.Mass, 1);
        }

        foreach (var status in snap.PlayerStatuses)
        {
            // A player counts as alive exactly when it owns a cell, and its mass is the sum of its
            // cells' masses.
            Assert.Equal(sim.Cells.Any(c => c.OwnerId == status.OwnerId), status.IsAlive);
            Assert.Equal(sim.Cells.Where(c => c.OwnerId == status.OwnerId).Sum(c => c.Mass), status.Mass, 1);
        }

        // Raising a world cell's mass after the snapshot must leave the snapshot's value
        // unchanged.
        float mass = snap.Cells[0].Mass;
        sim.Cells[0].Mass += 50f;
        Assert.Equal(mass, snap.Cells[0].Mass);
    }
}
