namespace SFML.Game.Framework.Content.Tile;

/// <summary>
/// Identifies the gameplay meaning attached to an empty tile cell.
/// </summary>
public enum TileMarkerType : byte
{
    /// <summary>
    /// None is 0, so an unset marker carries no meaning.
    /// </summary>
    None,
    PlayerSpawn,
    EnemySpawn,
    ItemSpawn,
    Trigger,
    Checkpoint,
    NpcSpawn,
}
