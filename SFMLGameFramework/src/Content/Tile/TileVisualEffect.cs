namespace SFML.Game.Framework.Content.Tile;

/// <summary>
/// Identifies how a tile should animate while rendered or simulated.
/// </summary>
public enum TileVisualEffect : byte
{
    /// <summary>
    /// None is 0, so an unset tile does not animate.
    /// </summary>
    None,
    Shake,
    Wobble,
    Bob,
}
