/*
 * Converts tile map data to and from a binary layout and back again. The layout is a header (magic
 * value, format version, map and tile sizes, texture name, layer count), then each layer's name
 * followed by its cell indices, then seven property fields per cell, then a length-prefixed
 * embedded texture. Save and Load only add file input and output around Serialize and Deserialize.
 * Serialize and Deserialize must keep the same field order. Deserialize checks the header and the
 * texture length, and reports end-of-stream and overflow failures as InvalidDataException.
 */
using System.Text;
using SFML.Game.Framework.Content.Tile;

namespace SFML.Game.Framework.Graphics.Assets.TileMap;

/// <summary>
/// Reads and writes <see cref="TileMapData"/> in the framework's binary tile map format.
/// </summary>
public static class TileMapFile
{
    /// <summary>
    /// Deserialize rejects any payload whose first four bytes, read as a little-endian uint, differ
    /// from this value.
    /// </summary>
    private const uint Magic = 0x50414D54; // "TMAP"
    /// <summary>
    /// Deserialize accepts only this exact version and rejects payloads with any other.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// Writes the tile map to a file, creating its folder when needed.
    /// </summary>
    public static void Save(string path, TileMapData data)
    {
        string? folder = Path.GetDirectoryName(path);
        // A bare file name has an empty folder part, so no directory is created for it.
        if (!string.IsNullOrWhiteSpace(folder))
            Directory.CreateDirectory(folder);

        File.WriteAllBytes(path, Serialize(data));
    }

    /// <summary>
    /// Reads a tile map from a file.
    /// </summary>
    public static TileMapData Load(string path) => Deserialize(File.ReadAllBytes(path));

    /// <summary>
    /// Encodes the tile map as bytes.
    /// </summary>
    public static byte[] Serialize(TileMapData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        using MemoryStream stream = new();
        // leaveOpen keeps the stream usable after the writer is disposed; disposing the writer at
        // the end of this block flushes it before ToArray runs.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write(data.MapWidth);
            writer.Write(data.MapHeight);
            writer.Write(data.TileWidth);
            writer.Write(data.TileHeight);
            // Strings are written with a 7-bit-encoded length prefix and UTF-8 bytes, the same
            // form ReadString expects.
            writer.Write(data.TextureName);
            writer.Write(data.LayerCount);

            for (int layer = 0; layer < data.LayerCount; layer++)
            {
                writer.Write(data.LayerNames[layer]);
                // The count written is whatever the array holds, but Deserialize reads exactly
                // width times height values per layer.
                foreach (int tile in data.LayerTileIndices[layer])
                    writer.Write(tile);
            }

            // Cells are written one record at a time, with all seven fields per cell. The count
            // comes from CollisionFlags, so the other six arrays need at least that many entries.
            for (int i = 0; i < data.CollisionFlags.Length; i++)
            {
                writer.Write(data.CollisionFlags[i]);
                writer.Write(data.Categories[i]);
                // The marker type is stored as one byte and cast back to the enum on load.
                writer.Write((byte)data.MarkerTypes[i]);
                writer.Write(data.MarkerData[i]);
                writer.Write(data.AnimationFrameLists[i]);
                writer.Write(data.AnimationFrameDurations[i]);
                writer.Write(data.AnimationLoopFlags[i]);
            }

            // A null texture is written as length 0, so it loads back as an empty array rather
            // than null.
            byte[] texture = data.EmbeddedTextureData ?? [];
            writer.Write(texture.Length);
            writer.Write(texture);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Decodes a tile map from bytes.
    /// </summary>
    /// <exception cref="InvalidDataException">The bytes are not a tile map of a supported format version.</exception>
    public static TileMapData Deserialize(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        try
        {
            using BinaryReader reader = new(new MemoryStream(payload), Encoding.UTF8);

            if (reader.ReadUInt32() != Magic)
                throw new InvalidDataException("Not a tile map file.");

            int version = reader.ReadInt32();
            if (version != FormatVersion)
                throw new InvalidDataException($"Unsupported tile map format version {version}.");

            int mapWidth = reader.ReadInt32();
            int mapHeight = reader.ReadInt32();
            int tileWidth = reader.ReadInt32();
            int tileHeight = reader.ReadInt32();
            string textureName = reader.ReadString();
            int layerCount = reader.ReadInt32();
            // checked throws OverflowException when the product is too large, for example 65536 by
            // 65536. The catch at the end reports this as a corrupt header.
            int cellCount = checked(mapWidth * mapHeight);

            // Each layer needs 4 bytes per cell. For example, a 100 by 100 map with 2 layers needs
            // at least 80000 payload bytes or is rejected, so a bad header cannot size arrays far
            // beyond the data.
            if (mapWidth <= 0 || mapHeight <= 0 || layerCount <= 0 || (long)cellCount * layerCount * 4 > payload.Length)
                throw new InvalidDataException("Tile map header is corrupt.");

            string[] layerNames = new string[layerCount];
            int[][] layers = new int[layerCount][];
            for (int layer = 0; layer < layerCount; layer++)
            {
                layerNames[layer] = reader.ReadString();
                layers[layer] = new int[cellCount];
                for (int i = 0; i < cellCount; i++)
                    layers[layer][i] = reader.ReadInt32();
            }

            bool[] collisions = new bool[cellCount];
            string[] categories = new string[cellCount];
            TileMarkerType[] markerTypes = new TileMarkerType[cellCount];
            string[] markerData = new string[cellCount];
            string[] frameLists = new string[cellCount];
            float[] durations = new float[cellCount];
            bool[] loops = new bool[cellCount];

            for (int i = 0; i < cellCount; i++)
            {
                collisions[i] = reader.ReadBoolean();
                categories[i] = reader.ReadString();
                markerTypes[i] = (TileMarkerType)reader.ReadByte();
                markerData[i] = reader.ReadString();
                frameLists[i] = reader.ReadString();
                durations[i] = reader.ReadSingle();
                loops[i] = reader.ReadBoolean();
            }

            int textureLength = reader.ReadInt32();
            // ReadBytes returns fewer bytes if the payload ends early; the next check turns that
            // shortfall into a truncation error.
            if (textureLength < 0 || textureLength > payload.Length)
                throw new InvalidDataException("Tile map texture length is corrupt.");

            byte[] texture = reader.ReadBytes(textureLength);
            if (texture.Length != textureLength)
                throw new EndOfStreamException();

            // layers[0] is passed twice: once as the base tile layer and once inside the full
            // layer array.
            return new TileMapData(mapWidth, mapHeight, tileWidth, tileHeight, textureName, layers[0], collisions, categories,
                markerTypes, markerData, frameLists, durations, loops, layerNames, layers, texture);
        }
        catch (EndOfStreamException ex)
        {
            // Any read past the end of the payload, in any field, lands here.
            throw new InvalidDataException("Tile map data is truncated.", ex);
        }
        catch (OverflowException ex)
        {
            throw new InvalidDataException("Tile map header is corrupt.", ex);
        }
    }
}
