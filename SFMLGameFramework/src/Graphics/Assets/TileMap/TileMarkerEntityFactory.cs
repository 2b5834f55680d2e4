using SFML.Game.Framework.Content.Tile;

namespace SFML.Game.Framework.Graphics.Assets.TileMap;

/// <summary>
/// Creates marker entities from the marker values stored in a tile map.
/// </summary>
public static class TileMarkerEntityFactory
{
    /// <summary>
    /// Creates the entity for a marker cell.
    /// </summary>
    /// <returns>The entity, or null when the cell holds no known marker or the tile size is invalid.</returns>
    public static TileMarkerEntity? Create(TileMarkerType markerType, int cellX, int cellY, int tileWidth, int tileHeight, string markerData)
    {
        // Enum.IsDefined rejects raw byte values from a map file that name no marker type; a
        // non-positive tile size also yields null.
        if (markerType == TileMarkerType.None || !Enum.IsDefined(markerType) || tileWidth <= 0 || tileHeight <= 0)
            return null;

        return new TileMarkerEntity(markerType, cellX, cellY, markerData);
    }
}
