/*
 * Each Advance indexes the previous output's entities by id and builds a new snapshot whose round,
 * team, status, flower and event data come straight from the target. Cells, pellets, viruses and
 * ejected mass are copied from the target; those whose id was in the previous output get their
 * position eased toward the target's, and new ids appear at the target position. Ids missing from
 * the target are dropped. Only positions are eased: velocity, mass, radius and colors always come
 * from the target.
 */
namespace Absorb;

/// <summary>
/// Smooths the snapshots a client receives: each step moves the cells, pellets, viruses and ejected mass of its own
/// previous output part way toward the same ids in the target, and copies everything else from the target.
/// </summary>
internal sealed class WorldSnapshotInterpolator
{
    /// <summary>
    /// Eased fraction per call is 1 - e^(-16 * dt); at 1/60 s that is about 0.234.
    /// </summary>
    private const float FollowRate = 16f;
    /// <summary>
    /// A position whose remaining distance after a step would be under 0.25 units jumps straight to
    /// the target.
    /// </summary>
    private const float SnapDistance = 0.25f;
    /// <summary>
    /// A position more than 480 units from its target jumps there instead of sliding.
    /// </summary>
    private const float TeleportDistance = 480f;
    /// <summary>
    /// These lookups are rebuilt from the previous output at the start of every Advance.
    /// </summary>
    private readonly Dictionary<int, CellSnapshot> previousCells = new();
    private readonly Dictionary<int, PelletSnapshot> previousPellets = new();
    private readonly Dictionary<int, VirusSnapshot> previousViruses = new();
    private readonly Dictionary<int, EjectedMassSnapshot> previousEjected = new();
    private WorldSnapshot? current;

    public void Reset()
    {
        // With no previous output, the next Advance returns every position exactly as the target
        // has it.
        current = null;
    }

    public WorldSnapshot Advance(WorldSnapshot target, float stepSeconds)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A negative step is treated as zero, giving t = 0: only the snap and teleport rules can
        // then move anything.
        var t = 1f - MathF.Exp(-FollowRate * Math.Max(0f, stepSeconds));
        previousCells.Clear();
        previousPellets.Clear();
        previousViruses.Clear();
        previousEjected.Clear();
        if (current != null)
        {
            // If an id appears twice, the later entry wins.
            current.Cells.ForEach(c => previousCells[c.Id] = c);
            current.Pellets.ForEach(p => previousPellets[p.Id] = p);
            current.Viruses.ForEach(v => previousViruses[v.Id] = v);
            current.EjectedMasses.ForEach(e => previousEjected[e.Id] = e);
        }

        var next = new WorldSnapshot
        {
            Tick = target.Tick,
            WorldWidth = target.WorldWidth,
            WorldHeight = target.WorldHeight,
            RoundEnded = target.RoundEnded,
            RoundWinnerText = target.RoundWinnerText,
            RoundRestartSecondsRemaining = target.RoundRestartSecondsRemaining,
            GameMode = target.GameMode,
            RoundNumber = target.RoundNumber,
            TargetWinMass = target.TargetWinMass,
            RiftPowerOwnerId = target.RiftPowerOwnerId,
            PowerTeamIndex = target.PowerTeamIndex,
            NormalTeamIndex = target.NormalTeamIndex,
            TeamPowerSelectionActive = target.TeamPowerSelectionActive,
            PlayerStatuses = new(target.PlayerStatuses),
            TeamPowerChoices = new(target.TeamPowerChoices),
            TeamStatuses = new(target.TeamStatuses),
            Flowers = new(target.Flowers),
            BurstEvents = new(target.BurstEvents),
            KillEvents = new(target.KillEvents)
        };

        foreach (var c in target.Cells)
        {
            // A fresh object, so easing the position never writes into the target snapshot.
            var copy = new CellSnapshot { Id = c.Id, OwnerId = c.OwnerId, IsBot = c.IsBot, Name = c.Name, SkinId = c.SkinId, X = c.X, Y = c.Y, Vx = c.Vx, Vy = c.Vy, Mass = c.Mass, R = c.R, G = c.G, B = c.B };
            if (previousCells.TryGetValue(c.Id, out var p))
            {
                (copy.X, copy.Y) = Approach(p.X, p.Y, c.X, c.Y, t);
            }

            next.Cells.Add(copy);
        }

        foreach (var pellet in target.Pellets)
        {
            var copy = new PelletSnapshot { Id = pellet.Id, X = pellet.X, Y = pellet.Y };
            if (previousPellets.TryGetValue(pellet.Id, out var p))
            {
                (copy.X, copy.Y) = Approach(p.X, p.Y, pellet.X, pellet.Y, t);
            }

            next.Pellets.Add(copy);
        }

        foreach (var v in target.Viruses)
        {
            var copy = new VirusSnapshot { Type = v.Type, Id = v.Id, X = v.X, Y = v.Y, Vx = v.Vx, Vy = v.Vy, Radius = v.Radius, StoredMass = v.StoredMass };
            if (previousViruses.TryGetValue(v.Id, out var p))
            {
                (copy.X, copy.Y) = Approach(p.X, p.Y, v.X, v.Y, t);
            }

            next.Viruses.Add(copy);
        }

        foreach (var e in target.EjectedMasses)
        {
            var copy = new EjectedMassSnapshot { Id = e.Id, OwnerId = e.OwnerId, X = e.X, Y = e.Y, Mass = e.Mass, SkinId = e.SkinId, R = e.R, G = e.G, B = e.B };
            if (previousEjected.TryGetValue(e.Id, out var p))
            {
                (copy.X, copy.Y) = Approach(p.X, p.Y, e.X, e.Y, t);
            }

            next.EjectedMasses.Add(copy);
        }

        // The next call eases from this output, not from the previous target, so motion builds up
        // over successive calls.
        current = next;
        return next;
    }

    /// <summary>
    /// remaining is the squared distance left after moving fraction t: at distance 10 and t = 0.234
    /// about 7.66 remains, so it moves 2.34; at distance 0.3 about 0.23 would remain, under 0.25,
    /// so it snaps; at distance 500 it teleports.
    /// </summary>
    private static (float X, float Y) Approach(float fromX, float fromY, float toX, float toY, float t)
    {
        var dx = toX - fromX;
        var dy = toY - fromY;
        var distanceSquared = (dx * dx) + (dy * dy);
        var remaining = (1f - t) * (1f - t) * distanceSquared;
        if (distanceSquared > TeleportDistance * TeleportDistance || remaining < SnapDistance * SnapDistance)
        {
            return (toX, toY);
        }

        return (fromX + (dx * t), fromY + (dy * t));
    }
}
