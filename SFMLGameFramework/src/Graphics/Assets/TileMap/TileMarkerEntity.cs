using SFML.Game.Framework.Content.Tile;

namespace SFML.Game.Framework.Graphics.Assets.TileMap;

/// <summary>
/// A gameplay marker placed on a tile cell, such as a spawn point or trigger.
/// </summary>
public class TileMarkerEntity
{
    /// <summary>
    /// Gets the column of the cell the marker is placed on.
    /// </summary>
    public int CellX { get; private set; }

    /// <summary>
    /// Gets the row of the cell the marker is placed on.
    /// </summary>
    public int CellY { get; private set; }

    /// <summary>
    /// Gets the kind of the marker.
    /// </summary>
    public TileMarkerType MarkerType { get; }

    /// <summary>
    /// Gets the free-form data attached to the marker.
    /// </summary>
    public string Data { get; }

    /// <summary>
    /// Internal, so code outside this assembly gets markers from TileMarkerEntityFactory.
    /// </summary>
    internal TileMarkerEntity(TileMarkerType markerType, int cellX, int cellY, string data)
    {
        MarkerType = markerType;
        CellX = cellX;
        CellY = cellY;
        // Null data is stored as an empty string, so Data is never null.
        Data = data ?? string.Empty;
    }

    /// <summary>
    /// Moves the marker to another cell.
    /// </summary>
    public void MoveToCell(int x, int y)
    {
        // Any coordinates are accepted, with no check against map bounds.
        CellX = x;
        CellY = y;
    }
}
