/*
 * Mutable per-cell state shared with the viruses, which read Position and Mass and write Velocity,
 * Position and Mass directly. IsBot is fixed by each subclass rather than stored.
 */
using SFML.Game.Framework;

namespace Absorb;

public abstract class Cell
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SkinId { get; set; } = string.Empty;
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public float Mass { get; set; }
    public float MergeLockedSeconds { get; set; }
    public float SplitLaunchSeconds { get; set; }
    public abstract bool IsBot { get; }
    public Vector2 BotWanderDirection { get; set; }
    public Vector2 LastBotProbePosition { get; set; }
    public float BotStationarySeconds { get; set; }
    public Color Color { get; set; } = Color.White;
    public bool CanSplit { get; set; } = true;
}
