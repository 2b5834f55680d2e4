/*
 * Plain mutable data classes describing one moment of the game world: entities with positions,
 * round and team state, and per-tick events. WorldSnapshot groups them under a tick number. Every
 * list property starts as an empty list and every string property as an empty string or a fixed
 * default, so a freshly built snapshot has no null members.
 */
using System.Collections.Generic;

using SFML.Game.Framework;

namespace Absorb;

/// <summary>
/// One cell: position, velocity, mass and an owner id that is shared with that owner's other cells.
/// Colour is three ints with no range enforced here.
/// </summary>
public sealed class CellSnapshot
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public bool IsBot { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SkinId { get; set; } = string.Empty;
    public float X { get; set; }
    public float Y { get; set; }
    public float Vx { get; set; }
    public float Vy { get; set; }
    public float Mass { get; set; }
    public int R { get; set; }
    public int G { get; set; }
    public int B { get; set; }
}

/// <summary>
/// A pellet carries only an id and a position.
/// </summary>
public sealed class PelletSnapshot
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}

public sealed class FlowerSnapshot
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Radius { get; set; }
}

/// <summary>
/// Type is a raw byte with no meaning defined in this class; StoredMass sits alongside radius and
/// velocity.
/// </summary>
public sealed class VirusSnapshot
{
    public byte Type { get; set; }
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Vx { get; set; }
    public float Vy { get; set; }
    public float Radius { get; set; }

    public float StoredMass { get; set; }
}

/// <summary>
/// Ejected mass keeps its owner id, skin id and colour, so it can be drawn to match the owning
/// player's cells.
/// </summary>
public sealed class EjectedMassSnapshot
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Mass { get; set; }
    public string SkinId { get; set; } = string.Empty;
    public int R { get; set; }
    public int G { get; set; }
    public int B { get; set; }
}

/// <summary>
/// Burst events carry the source and target owner ids, a food count and a flag for virus
/// explosions.
/// </summary>
public sealed class BurstEventSnapshot
{
    public int EventId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public int FoodCount { get; set; }
    public byte BurstType { get; set; }
    public int SourceOwnerId { get; set; }
    public int TargetOwnerId { get; set; }
    public bool IsVirusExplosion { get; set; }
}

/// <summary>
/// Names are stored next to the owner ids, so a kill can be shown without looking up the player.
/// </summary>
public sealed class KillEventSnapshot
{
    public int EventId { get; set; }
    public int KillerOwnerId { get; set; }
    public int VictimOwnerId { get; set; }
    public string KillerName { get; set; } = string.Empty;
    public string VictimName { get; set; } = string.Empty;
}

public sealed class PlayerStatusSnapshot
{
    public int OwnerId { get; set; }
    public bool IsBot { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// -1 is the team index of a status that has not been given one.
    /// </summary>
    public int TeamIndex { get; set; } = -1;
    public byte TeamPower { get; set; }
    public bool NeedsPowerSelection { get; set; }
    public bool IsAlive { get; set; }
    public float Mass { get; set; }
    public int Eliminations { get; set; }
}

/// <summary>
/// One power option for team selection; IsSelectable and the owner fields describe whether and by
/// whom it can be picked.
/// </summary>
public sealed class TeamPowerChoiceSnapshot
{
    public byte PowerKind { get; set; }
    public string PowerName { get; set; } = string.Empty;
    public bool IsSelectable { get; set; }
    public int OwnerId { get; set; }
    public string OwnerName { get; set; } = string.Empty;
}

public sealed class TeamStatusSnapshot
{
    public int TeamIndex { get; set; }
    public string TeamName { get; set; } = string.Empty;
    public int ConnectedPlayers { get; set; }
    public int AlivePlayers { get; set; }
    public int Eliminations { get; set; }
    public float TotalMass { get; set; }
}

public sealed class WorldSnapshot
{
    /// <summary>
    /// Tick numbers the snapshot; the round, mode and team fields below describe match state at
    /// that tick.
    /// </summary>
    public int Tick { get; set; }
    public float WorldWidth { get; set; }
    public float WorldHeight { get; set; }
    public bool RoundEnded { get; set; }
    public string RoundWinnerText { get; set; } = string.Empty;
    public float RoundRestartSecondsRemaining { get; set; }
    /// <summary>
    /// Defaults a new snapshot starts with: mode "ffa", round 1, win mass 1200 and team indexes of
    /// -1.
    /// </summary>
    public string GameMode { get; set; } = "ffa";
    public int RoundNumber { get; set; } = 1;
    public int TargetWinMass { get; set; } = 1200;
    public int RiftPowerOwnerId { get; set; }
    public int PowerTeamIndex { get; set; } = -1;
    public int NormalTeamIndex { get; set; } = -1;
    public bool TeamPowerSelectionActive { get; set; }
    /// <summary>
    /// Per-player and per-team summaries, plus the power choices offered while
    /// TeamPowerSelectionActive is set.
    /// </summary>
    public List<PlayerStatusSnapshot> PlayerStatuses { get; set; } = new();
    public List<TeamPowerChoiceSnapshot> TeamPowerChoices { get; set; } = new();
    public List<TeamStatusSnapshot> TeamStatuses { get; set; } = new();

    public List<CellSnapshot> Cells { get; set; } = new();
    public List<PelletSnapshot> Pellets { get; set; } = new();
    public List<FlowerSnapshot> Flowers { get; set; } = new();
    public List<VirusSnapshot> Viruses { get; set; } = new();
    public List<EjectedMassSnapshot> EjectedMasses { get; set; } = new();
    /// <summary>
    /// Event lists carry their own EventId values, separate from entity ids.
    /// </summary>
    public List<BurstEventSnapshot> BurstEvents { get; set; } = new();
    public List<KillEventSnapshot> KillEvents { get; set; } = new();
}
