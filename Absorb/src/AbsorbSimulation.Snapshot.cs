/*
 * Builds a WorldSnapshot for one moment of the simulation. It first calls UpdateOwnerMasses and
 * then copies the round and mode fields and one status per owner. In team mode it also copies the
 * four power choices and the two team totals. Then it copies every cell, pellet, flower, virus,
 * ejected blob and stored burst and kill event into new snapshot objects. Every float goes through
 * RoundFinite, so NaN or infinity is sent as 0, and pellet and flower positions are rounded to
 * whole units. An owner with no massByOwner entry is reported as dead with mass 0.
 */
namespace Absorb;

public sealed partial class AbsorbSimulation
{
    /// <summary>A fresh copy of the world that shares nothing with the live state; floats are rounded and finite.</summary>
    public WorldSnapshot CreateSnapshot()
    {
        // Runs before any read of massByOwner, which below decides every IsAlive flag and every
        // mass total.
        UpdateOwnerMasses();
        // Read once, so every player status and power choice in this snapshot agrees on whether
        // selection is open.
        bool selecting = PowerSelectionActive;
        // Outside team mode RiftPowerOwnerId is 0 and both team indexes are -1. Otherwise
        // NormalTeamIndex is the other team, for example a powerTeamIndex of 0 gives 1. The
        // restart countdown is clamped to zero or more and is sent only after the round ends.
        var snapshot = new WorldSnapshot
        {
            Tick = TickValue,
            WorldWidth = WorldWidth,
            WorldHeight = WorldHeight,
            RoundEnded = roundEnded,
            RoundWinnerText = roundWinnerText,
            RoundRestartSecondsRemaining = roundEnded ? RoundFinite(Math.Max(0f, roundRestartSeconds), 2) : 0f,
            GameMode = currentMode,
            RoundNumber = roundNumber,
            TargetWinMass = targetWinMass,
            RiftPowerOwnerId = IsTeams ? owners.FirstOrDefault(o => o.Power == TeamPowerKind.Rift)?.Id ?? 0 : 0,
            PowerTeamIndex = IsTeams ? powerTeamIndex : -1,
            NormalTeamIndex = IsTeams ? 1 - powerTeamIndex : -1,
            TeamPowerSelectionActive = selecting
        };

        foreach (var o in owners)
        {
            // IsAlive depends only on whether massByOwner has a key for the owner, and a missing
            // key reads as mass 0.
            snapshot.PlayerStatuses.Add(new PlayerStatusSnapshot
            {
                OwnerId = o.Id, IsBot = o.IsBot, Name = o.Name, TeamIndex = o.TeamIndex, TeamPower = (byte)o.Power,
                NeedsPowerSelection = selecting && NeedsPower(o), IsAlive = massByOwner.ContainsKey(o.Id),
                Mass = RoundFinite(massByOwner.GetValueOrDefault(o.Id), 2), Eliminations = o.Eliminations
            });
        }

        if (IsTeams)
        {
            // Covers kinds 1 to 4 and skips None. Rift is listed but never marked selectable,
            // because StartRound hands it out and TrySelectTeamPower refuses it.
            for (byte kind = 1; kind <= (byte)TeamPowerKind.Rift; kind++)
            {
                // The first owner holding this power. TrySelectTeamPower allows one holder per
                // power, so normally there is at most one.
                var holder = owners.FirstOrDefault(o => o.Power == (TeamPowerKind)kind);
                snapshot.TeamPowerChoices.Add(new TeamPowerChoiceSnapshot
                {
                    PowerKind = kind, PowerName = PowerNames[kind], IsSelectable = selecting && holder == null && kind != (byte)TeamPowerKind.Rift,
                    OwnerId = holder?.Id ?? 0, OwnerName = holder?.Name ?? string.Empty
                });
            }

            // Exactly two teams, whose indexes 0 and 1 also index TeamNames.
            for (int team = 0; team < 2; team++)
            {
                var members = owners.Where(o => o.TeamIndex == team).ToList();
                // ConnectedPlayers counts every member, while AlivePlayers counts only members
                // with a mass entry. TotalMass is rounded to one decimal.
                snapshot.TeamStatuses.Add(new TeamStatusSnapshot
                {
                    TeamIndex = team, TeamName = TeamNames[team], ConnectedPlayers = members.Count,
                    AlivePlayers = members.Count(o => massByOwner.ContainsKey(o.Id)), Eliminations = members.Sum(o => o.Eliminations),
                    TotalMass = RoundFinite(members.Sum(o => massByOwner.GetValueOrDefault(o.Id)), 1)
                });
            }
        }

        foreach (var c in cells)
        {
            snapshot.Cells.Add(new CellSnapshot
            {
                Id = c.Id, OwnerId = c.OwnerId, IsBot = c.IsBot, Name = c.Name, SkinId = c.SkinId, X = RoundFinite(c.Position.X, 1), Y = RoundFinite(c.Position.Y, 1),
                Vx = RoundFinite(c.Velocity.X, 1), Vy = RoundFinite(c.Velocity.Y, 1), Mass = RoundFinite(c.Mass, 2), R = c.Color.R, G = c.Color.G, B = c.Color.B
            });
        }

        foreach (var p in pellets)
        {
            // Pellets are rounded to whole units, which is coarser than cells and viruses at one
            // decimal.
            snapshot.Pellets.Add(new PelletSnapshot { Id = p.Id, X = RoundFinite(p.Position.X, 0), Y = RoundFinite(p.Position.Y, 0) });
        }

        foreach (var f in flowers)
        {
            snapshot.Flowers.Add(new FlowerSnapshot { Id = f.Id, X = RoundFinite(f.Position.X, 0), Y = RoundFinite(f.Position.Y, 0), Radius = RoundFinite(f.Radius, 1) });
        }

        foreach (var v in viruses)
        {
            snapshot.Viruses.Add(new VirusSnapshot
            {
                Type = (byte)v.Kind, Id = v.Id, X = RoundFinite(v.Position.X, 1), Y = RoundFinite(v.Position.Y, 1), Vx = RoundFinite(v.Velocity.X, 1), Vy = RoundFinite(v.Velocity.Y, 1),
                Radius = RoundFinite(v.Radius, 1), StoredMass = RoundFinite(v.StoredMass, 1)
            });
        }

        foreach (var e in ejectedMasses)
        {
            snapshot.EjectedMasses.Add(new EjectedMassSnapshot
            {
                Id = e.Id, OwnerId = e.OwnerId, X = RoundFinite(e.Position.X, 1), Y = RoundFinite(e.Position.Y, 1), Mass = RoundFinite(e.Mass, 1), SkinId = e.SkinId,
                R = e.Color.R, G = e.Color.G, B = e.Color.B
            });
        }

        // The stored time is dropped, and every event still held in the list is sent.
        foreach (var (_, e) in burstEvents)
        {
            snapshot.BurstEvents.Add(new BurstEventSnapshot
            {
                EventId = e.EventId, X = RoundFinite(e.X, 1), Y = RoundFinite(e.Y, 1), FoodCount = e.FoodCount, BurstType = e.BurstType,
                SourceOwnerId = e.SourceOwnerId, TargetOwnerId = e.TargetOwnerId, IsVirusExplosion = e.IsVirusExplosion
            });
        }

        foreach (var (_, e) in killEvents)
        {
            snapshot.KillEvents.Add(new KillEventSnapshot
            {
                EventId = e.EventId, KillerOwnerId = e.KillerOwnerId, VictimOwnerId = e.VictimOwnerId, KillerName = e.KillerName, VictimName = e.VictimName
            });
        }

        return snapshot;
    }

    /// <summary>
    /// Rounds to the given number of decimals, so 3.14159 with 1 digit gives 3.1. NaN and infinity
    /// become 0, so the snapshot never holds a non-finite float.
    /// </summary>
    private static float RoundFinite(float value, int digits) => float.IsFinite(value) ? MathF.Round(value, digits) : 0f;
}
