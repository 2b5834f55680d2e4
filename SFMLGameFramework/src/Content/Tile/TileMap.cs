/*
 * Holds a rectangular tile map as flat per-cell arrays in row-major order, where a cell (x, y)
 * lives at y * width + x. Only the tile indices are kept per layer; collision, category, marker
 * and animation values are single arrays shared by all layers. TileMapData checks array lengths
 * and normalizes null strings and non-positive durations when built, and its setters repeat that
 * normalization so the invariants hold after edits. TileMapBuilder creates a default-filled
 * TileMapData, forwards edits and hands the result to TileMapFile to serialize or save.
 * TileMapReader gets its data from TileMapFile and forwards read calls.
 */
using SFML.Game.Framework.Graphics.Assets.TileMap;

namespace SFML.Game.Framework.Content.Tile
{
    /// <summary>
    /// Every per-cell array has exactly MapWidth * MapHeight entries, and every coordinate accessor
    /// goes through GetFlatIndex. An out-of-range x or y therefore throws
    /// ArgumentOutOfRangeException instead of reading a neighbouring row.
    /// </summary>
    public sealed class TileMapData
    {
        /// <summary>
        /// Stands in for any duration at or below zero, both in the constructor and in
        /// SetAnimationFrameDuration, and is the value ClearAnimation and the default arrays use.
        /// </summary>
        public const float DefaultAnimationFrameDuration = 0.15f;

        public int MapWidth { get; }
        public int MapHeight { get; }
        public int TileWidth { get; }
        public int TileHeight { get; }
        public string TextureName { get; set; }
        /// <summary>
        /// Derived from LayerNames, so LayerNames and LayerTileIndices must always be replaced
        /// together with equal lengths, as AddLayer and RemoveLayer do.
        /// </summary>
        public int LayerCount => LayerNames.Length;
        public string[] LayerNames { get; private set; }
        public int[][] LayerTileIndices { get; private set; }
        /// <summary>
        /// Alias for layer 0, which is also the layer the two-argument tile accessors use.
        /// </summary>
        public int[] TileIndices => LayerTileIndices[0];
        /// <summary>
        /// The following arrays are indexed by flat cell index and are not duplicated per layer, so
        /// a collision or marker applies to the cell whatever layers draw there.
        /// </summary>
        public bool[] CollisionFlags { get; }
        public string[] Categories { get; }
        public TileMarkerType[] MarkerTypes { get; }
        public string[] MarkerData { get; }
        public string[] AnimationFrameLists { get; }
        public float[] AnimationFrameDurations { get; }
        public bool[] AnimationLoopFlags { get; }
        /// <summary>
        /// Returns the stored buffer itself; GetEmbeddedTextureCopy is the accessor that hands out
        /// a separate copy.
        /// </summary>
        public byte[]? EmbeddedTextureData { get; private set; }
        public bool HasEmbeddedTexture => EmbeddedTextureData != null && EmbeddedTextureData.Length > 0;

        /// <summary>
        /// The default arrays are built as constructor arguments, before the chained constructor's
        /// range checks run. A negative width or height can therefore make array allocation throw
        /// before the ArgumentOutOfRangeException is reached.
        /// </summary>
        public TileMapData(int mapWidth, int mapHeight, int tileWidth, int tileHeight, string textureName)
            : this(
                mapWidth,
                mapHeight,
                tileWidth,
                tileHeight,
                textureName,
                CreateDefaultTiles(mapWidth, mapHeight),
                CreateDefaultCollisionFlags(mapWidth, mapHeight),
                CreateDefaultCategories(mapWidth, mapHeight),
                CreateDefaultMarkerTypes(mapWidth, mapHeight),
                CreateDefaultMarkerData(mapWidth, mapHeight),
                CreateDefaultAnimationFrameLists(mapWidth, mapHeight),
                CreateDefaultAnimationFrameDurations(mapWidth, mapHeight),
                CreateDefaultAnimationLoopFlags(mapWidth, mapHeight))
        {
        }

        /// <summary>
        /// The arrays passed in are stored as given, not copied. The null-to-empty and duration
        /// fixes below therefore write into the caller's arrays, and any later edit is visible to
        /// whoever still holds them.
        /// </summary>
        internal TileMapData(
            int mapWidth,
            int mapHeight,
            int tileWidth,
            int tileHeight,
            string textureName,
            int[] tileIndices,
            bool[] collisionFlags,
            string[] categories,
            TileMarkerType[] markerTypes,
            string[] markerData,
            string[] animationFrameLists,
            float[] animationFrameDurations,
            bool[] animationLoopFlags,
            string[]? layerNames = null,
            int[][]? layerTileIndices = null,
            byte[]? embeddedTextureData = null)
        {
            if (mapWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(mapWidth));

            if (mapHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(mapHeight));

            if (tileWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(tileWidth));

            if (tileHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(tileHeight));

            ArgumentNullException.ThrowIfNull(tileIndices);
            ArgumentNullException.ThrowIfNull(collisionFlags);
            ArgumentNullException.ThrowIfNull(categories);
            ArgumentNullException.ThrowIfNull(markerTypes);
            ArgumentNullException.ThrowIfNull(markerData);
            ArgumentNullException.ThrowIfNull(animationFrameLists);
            ArgumentNullException.ThrowIfNull(animationFrameDurations);
            ArgumentNullException.ThrowIfNull(animationLoopFlags);

            // checked makes an oversized map throw OverflowException instead of wrapping. For
            // example, 50000 * 50000 exceeds int.MaxValue, and an unchecked product would pass a
            // negative count to the length checks.
            int expectedTileCount = checked(mapWidth * mapHeight);

            if (tileIndices.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} tile indices but found {tileIndices.Length}.", nameof(tileIndices));

            if (collisionFlags.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} collision flags but found {collisionFlags.Length}.", nameof(collisionFlags));

            if (categories.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} category values but found {categories.Length}.", nameof(categories));

            if (markerTypes.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} marker type values but found {markerTypes.Length}.", nameof(markerTypes));

            if (markerData.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} marker data values but found {markerData.Length}.", nameof(markerData));

            if (animationFrameLists.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} animation frame list values but found {animationFrameLists.Length}.", nameof(animationFrameLists));

            if (animationFrameDurations.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} animation frame duration values but found {animationFrameDurations.Length}.", nameof(animationFrameDurations));

            if (animationLoopFlags.Length != expectedTileCount)
                throw new ArgumentException($"Expected {expectedTileCount} animation loop values but found {animationLoopFlags.Length}.", nameof(animationLoopFlags));

            MapWidth = mapWidth;
            MapHeight = mapHeight;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            // A null texture name is stored as empty so readers never see null here.
            TextureName = textureName ?? string.Empty;
            CollisionFlags = collisionFlags;
            Categories = categories;
            MarkerTypes = markerTypes;
            MarkerData = markerData;
            AnimationFrameLists = animationFrameLists;
            AnimationFrameDurations = animationFrameDurations;
            AnimationLoopFlags = animationLoopFlags;

            // Without explicit layers, tileIndices becomes the only layer. Its name is the first
            // supplied name, trimmed, or "Layer 1" when that name is missing or blank.
            if (layerTileIndices == null || layerTileIndices.Length == 0)
            {
                LayerTileIndices = new[] { tileIndices };
                LayerNames = new[] { layerNames != null && layerNames.Length > 0 && !string.IsNullOrWhiteSpace(layerNames[0]) ? layerNames[0].Trim() : "Layer 1" };
            }
            else
            {
                // When explicit layers are given, the tileIndices argument is only length-checked
                // above and is not used as a layer.
                LayerTileIndices = layerTileIndices;

                for (int layerIndex = 0; layerIndex < LayerTileIndices.Length; layerIndex++)
                {
                    // Each layer is rejected if null or of the wrong length, so every layer can be
                    // indexed with the same flat index.
                    int[] layer = LayerTileIndices[layerIndex] ?? throw new ArgumentException($"Layer {layerIndex} tile indices cannot be null.", nameof(layerTileIndices));

                    if (layer.Length != expectedTileCount)
                        throw new ArgumentException($"Expected {expectedTileCount} tile indices for layer {layerIndex}, but found {layer.Length}.", nameof(layerTileIndices));
                }

                // Names are matched to layers by position. Extra names are dropped, and missing or
                // blank ones become "Layer n" with a 1-based n.
                LayerNames = CreateResolvedLayerNames(layerNames, LayerTileIndices.Length);
            }

            // Null entries become empty, so the getters return "" for cells whose input was null.
            for (int i = 0; i < Categories.Length; i++)
            {
                Categories[i] ??= string.Empty;
            }

            for (int i = 0; i < MarkerData.Length; i++)
            {
                MarkerData[i] ??= string.Empty;
            }

            for (int i = 0; i < AnimationFrameLists.Length; i++)
            {
                AnimationFrameLists[i] ??= string.Empty;
            }

            for (int i = 0; i < AnimationFrameDurations.Length; i++)
            {
                // Zero or negative durations become 0.15; a NaN duration fails this comparison and
                // is kept as is.
                if (AnimationFrameDurations[i] <= 0f)
                {
                    AnimationFrameDurations[i] = DefaultAnimationFrameDuration;
                }
            }

            // Routed through SetEmbeddedTexture so an empty buffer is stored as null and a
            // non-empty one is copied.
            SetEmbeddedTexture(embeddedTextureData);
        }

        /// <summary>
        /// These overloads target layer 0.
        /// </summary>
        public int GetTileIndex(int x, int y) => GetTileIndex(x, y, 0);
        public void SetTileIndex(int x, int y, int tileIndex) => SetTileIndex(x, y, tileIndex, 0);

        public int GetTileIndex(int x, int y, int layerIndex)
        {
            // The cell is checked before the layer, so when both are invalid the exception names x
            // or y.
            int tileFlatIndex = GetFlatIndex(x, y);
            int validLayerIndex = ValidateLayerIndex(layerIndex);
            return LayerTileIndices[validLayerIndex][tileFlatIndex];
        }

        public void SetTileIndex(int x, int y, int tileIndex, int layerIndex)
        {
            int tileFlatIndex = GetFlatIndex(x, y);
            int validLayerIndex = ValidateLayerIndex(layerIndex);
            LayerTileIndices[validLayerIndex][tileFlatIndex] = tileIndex;
        }

        public string GetLayerName(int layerIndex)
        {
            int validLayerIndex = ValidateLayerIndex(layerIndex);
            return LayerNames[validLayerIndex];
        }

        /// <summary>
        /// A blank or null name falls back to the default for that position. For example, renaming
        /// layer 2 to "  " gives "Layer 3".
        /// </summary>
        public void RenameLayer(int layerIndex, string? layerName)
        {
            int validLayerIndex = ValidateLayerIndex(layerIndex);
            LayerNames[validLayerIndex] = NormalizeLayerName(layerName, validLayerIndex);
        }

        /// <summary>
        /// Allocates name and layer arrays one slot longer and copies the references of the
        /// existing layers, so the inner tile arrays are carried over, not duplicated. The new
        /// layer is filled with -1. With one existing layer this returns 1 and, with no name given,
        /// names it "Layer 2".
        /// </summary>
        public int AddLayer(string? layerName = null)
        {
            int newLayerIndex = LayerCount;
            int tileCount = checked(MapWidth * MapHeight);

            string[] newLayerNames = new string[newLayerIndex + 1];
            int[][] newLayerTileIndices = new int[newLayerIndex + 1][];
            Array.Copy(LayerNames, newLayerNames, LayerCount);
            Array.Copy(LayerTileIndices, newLayerTileIndices, LayerCount);

            newLayerNames[newLayerIndex] = NormalizeLayerName(layerName, newLayerIndex);
            newLayerTileIndices[newLayerIndex] = CreateFilledTileLayer(tileCount, -1);

            // Both properties now point at new arrays, so arrays obtained earlier from LayerNames
            // or LayerTileIndices no longer reflect the layer list.
            LayerNames = newLayerNames;
            LayerTileIndices = newLayerTileIndices;
            return newLayerIndex;
        }

        /// <summary>
        /// The index is validated before the last-layer check, so an invalid index throws
        /// ArgumentOutOfRangeException even on a single-layer map.
        /// </summary>
        public void RemoveLayer(int layerIndex)
        {
            int validLayerIndex = ValidateLayerIndex(layerIndex);
            if (LayerCount <= 1)
                throw new InvalidOperationException("Cannot remove the last remaining layer.");

            string[] updatedNames = new string[LayerCount - 1];
            int[][] updatedTileIndices = new int[LayerCount - 1][];

            int writeIndex = 0;
            // Layers after the removed one shift down by one and keep their stored names. Removing
            // layer 1 of three leaves the old "Layer 3" at index 1 under that name.
            for (int sourceIndex = 0; sourceIndex < LayerCount; sourceIndex++)
            {
                if (sourceIndex == validLayerIndex)
                    continue;

                updatedNames[writeIndex] = LayerNames[sourceIndex];
                updatedTileIndices[writeIndex] = LayerTileIndices[sourceIndex];
                writeIndex++;
            }

            LayerNames = updatedNames;
            LayerTileIndices = updatedTileIndices;
        }

        /// <summary>
        /// Writes in place into the existing layer array; -1 by default, matching the fill of newly
        /// added layers.
        /// </summary>
        public void ClearLayer(int layerIndex, int clearTileValue = -1)
        {
            int validLayerIndex = ValidateLayerIndex(layerIndex);
            int[] layerTiles = LayerTileIndices[validLayerIndex];

            for (int i = 0; i < layerTiles.Length; i++)
            {
                layerTiles[i] = clearTileValue;
            }
        }

        public bool GetCollision(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return CollisionFlags[index];
        }

        public void SetCollision(int x, int y, bool isCollidable)
        {
            int index = GetFlatIndex(x, y);
            CollisionFlags[index] = isCollidable;
        }

        public string GetCategory(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return Categories[index];
        }

        /// <summary>
        /// Category text is trimmed and null becomes empty, the same rule the constructor applies.
        /// </summary>
        public void SetCategory(int x, int y, string? category)
        {
            int index = GetFlatIndex(x, y);
            Categories[index] = category?.Trim() ?? string.Empty;
        }

        public TileMarkerType GetMarkerType(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return MarkerTypes[index];
        }

        public void SetMarkerType(int x, int y, TileMarkerType markerType)
        {
            int index = GetFlatIndex(x, y);
            MarkerTypes[index] = markerType;
        }

        public string GetMarkerData(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return MarkerData[index];
        }

        /// <summary>
        /// Trimmed like categories, so marker data read back may differ from what was passed by
        /// surrounding whitespace.
        /// </summary>
        public void SetMarkerData(int x, int y, string? markerData)
        {
            int index = GetFlatIndex(x, y);
            MarkerData[index] = markerData?.Trim() ?? string.Empty;
        }

        public string GetAnimationFrames(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return AnimationFrameLists[index];
        }

        public void SetAnimationFrames(int x, int y, string? frames)
        {
            int index = GetFlatIndex(x, y);
            AnimationFrameLists[index] = frames?.Trim() ?? string.Empty;
        }

        public float GetAnimationFrameDuration(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return AnimationFrameDurations[index];
        }

        /// <summary>
        /// Any duration at or below zero is replaced. For example, 0 or -2 is stored as 0.15, while
        /// 0.3 is kept.
        /// </summary>
        public void SetAnimationFrameDuration(int x, int y, float durationSeconds)
        {
            int index = GetFlatIndex(x, y);
            AnimationFrameDurations[index] = durationSeconds <= 0f ? DefaultAnimationFrameDuration : durationSeconds;
        }

        public bool GetAnimationLoop(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            return AnimationLoopFlags[index];
        }

        public void SetAnimationLoop(int x, int y, bool loop)
        {
            int index = GetFlatIndex(x, y);
            AnimationLoopFlags[index] = loop;
        }

        /// <summary>
        /// Restores the same values a newly created map has: no frames, 0.15 seconds and looping
        /// on.
        /// </summary>
        public void ClearAnimation(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            AnimationFrameLists[index] = string.Empty;
            AnimationFrameDurations[index] = DefaultAnimationFrameDuration;
            AnimationLoopFlags[index] = true;
        }

        public void ClearMarker(int x, int y)
        {
            int index = GetFlatIndex(x, y);
            MarkerTypes[index] = TileMarkerType.None;
            MarkerData[index] = string.Empty;
        }

        /// <summary>
        /// None is treated as "no marker", so asking to clear it changes nothing and returns 0.
        /// Otherwise every matching cell is reset to None with empty data. Three matching cells
        /// return 3.
        /// </summary>
        public int ClearMarkersByType(TileMarkerType markerType)
        {
            if (markerType == TileMarkerType.None)
                return 0;

            int clearedCount = 0;

            for (int i = 0; i < MarkerTypes.Length; i++)
            {
                if (MarkerTypes[i] != markerType)
                    continue;

                MarkerTypes[i] = TileMarkerType.None;
                MarkerData[i] = string.Empty;
                clearedCount++;
            }

            return clearedCount;
        }

        /// <summary>
        /// Scans rows top to bottom and cells left to right, so entities come back ordered by row,
        /// then column. The factory receives the tile size along with the cell, and cells for which
        /// it returns null are skipped.
        /// </summary>
        public List<TileMarkerEntity> GetMarkerEntities()
        {
            List<TileMarkerEntity> markerEntities = [];

            for (int y = 0; y < MapHeight; y++)
            {
                for (int x = 0; x < MapWidth; x++)
                {
                    TileMarkerType markerType = GetMarkerType(x, y);
                    if (markerType == TileMarkerType.None)
                        continue;

                    TileMarkerEntity? markerEntity = TileMarkerEntityFactory.Create(
                        markerType,
                        x,
                        y,
                        TileWidth,
                        TileHeight,
                        GetMarkerData(x, y));

                    if (markerEntity != null)
                    {
                        markerEntities.Add(markerEntity);
                    }
                }
            }

            return markerEntities;
        }

        /// <summary>
        /// The bounds check runs before any clearing, so an entity outside the map leaves the map
        /// unchanged.
        /// </summary>
        public void SetMarkerEntity(TileMarkerEntity markerEntity, bool clearExistingOfSameType = false)
        {
            ArgumentNullException.ThrowIfNull(markerEntity);
            ValidateCellInBounds(markerEntity.CellX, markerEntity.CellY);

            // Clearing by type runs before the write, so the entity's own cell is rewritten
            // afterwards and survives. The result is at most this one marker of that type.
            if (clearExistingOfSameType)
            {
                ClearMarkersByType(markerEntity.MarkerType);
            }

            SetMarkerType(markerEntity.CellX, markerEntity.CellY, markerEntity.MarkerType);
            SetMarkerData(markerEntity.CellX, markerEntity.CellY, markerEntity.Data);
        }

        /// <summary>
        /// The destination is validated before the entity is touched, so an out-of-range
        /// destination leaves both the entity and the map as they were.
        /// </summary>
        public void MoveMarkerEntity(TileMarkerEntity markerEntity, int destinationX, int destinationY, bool clearPreviousCell = true)
        {
            ArgumentNullException.ThrowIfNull(markerEntity);
            ValidateCellInBounds(destinationX, destinationY);

            // The old cell is read before MoveToCell so it is still known when its marker is
            // cleared below.
            int previousCellX = markerEntity.CellX;
            int previousCellY = markerEntity.CellY;

            markerEntity.MoveToCell(destinationX, destinationY);

            // The old cell is cleared only if it lies on the map. If the destination equals the
            // old cell, the cell is cleared and then immediately rewritten, giving the same
            // marker.
            if (clearPreviousCell && IsCellInBounds(previousCellX, previousCellY))
            {
                ClearMarker(previousCellX, previousCellY);
            }

            // Called without clearing other markers of the same type, so a move only touches the
            // old and new cells.
            SetMarkerEntity(markerEntity);
        }

        /// <summary>
        /// Null or zero-length input clears the texture. Other input is copied, so later changes to
        /// the caller's buffer do not reach the map.
        /// </summary>
        public void SetEmbeddedTexture(byte[]? embeddedTextureData)
        {
            if (embeddedTextureData == null || embeddedTextureData.Length == 0)
            {
                EmbeddedTextureData = null;
                return;
            }

            byte[] copiedTextureData = new byte[embeddedTextureData.Length];
            Buffer.BlockCopy(embeddedTextureData, 0, copiedTextureData, 0, embeddedTextureData.Length);
            EmbeddedTextureData = copiedTextureData;
        }

        /// <summary>
        /// Returns a new array on each call; callers can modify it without affecting the stored
        /// texture.
        /// </summary>
        public byte[]? GetEmbeddedTextureCopy()
        {
            if (EmbeddedTextureData == null || EmbeddedTextureData.Length == 0)
                return null;

            byte[] copy = new byte[EmbeddedTextureData.Length];
            Buffer.BlockCopy(EmbeddedTextureData, 0, copy, 0, EmbeddedTextureData.Length);
            return copy;
        }

        /// <summary>
        /// Row-major flattening. On a map 10 wide, cell (3, 2) maps to 2 * 10 + 3 = 23.
        /// </summary>
        private int GetFlatIndex(int x, int y)
        {
            if (x < 0 || x >= MapWidth)
                throw new ArgumentOutOfRangeException(nameof(x));

            if (y < 0 || y >= MapHeight)
                throw new ArgumentOutOfRangeException(nameof(y));

            return (y * MapWidth) + x;
        }

        /// <summary>
        /// Throws exactly as the accessors do, for methods that need the check without the index.
        /// </summary>
        private void ValidateCellInBounds(int x, int y)
        {
            _ = GetFlatIndex(x, y);
        }

        private int ValidateLayerIndex(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= LayerCount)
                throw new ArgumentOutOfRangeException(nameof(layerIndex));

            return layerIndex;
        }

        /// <summary>
        /// Non-throwing counterpart of GetFlatIndex, used where an out-of-range cell is skipped
        /// rather than reported.
        /// </summary>
        private bool IsCellInBounds(int x, int y)
        {
            return x >= 0 && x < MapWidth && y >= 0 && y < MapHeight;
        }

        private static string[] CreateResolvedLayerNames(string[]? layerNames, int layerCount)
        {
            string[] resolvedNames = new string[layerCount];

            for (int i = 0; i < layerCount; i++)
            {
                string? sourceName = layerNames != null && i < layerNames.Length ? layerNames[i] : null;
                resolvedNames[i] = NormalizeLayerName(sourceName, i);
            }

            return resolvedNames;
        }

        /// <summary>
        /// Default names are 1-based: index 0 becomes "Layer 1".
        /// </summary>
        private static string NormalizeLayerName(string? layerName, int layerIndex)
        {
            if (!string.IsNullOrWhiteSpace(layerName))
                return layerName.Trim();

            return $"Layer {layerIndex + 1}";
        }

        /// <summary>
        /// -1 is the fill used for default, added and cleared layers, and the value ClearTile
        /// writes.
        /// </summary>
        private static int[] CreateFilledTileLayer(int tileCount, int fillValue)
        {
            int[] tileLayer = new int[tileCount];
            for (int i = 0; i < tileLayer.Length; i++)
            {
                tileLayer[i] = fillValue;
            }

            return tileLayer;
        }

        /// <summary>
        /// Each default helper allocates width * height entries with the same checked product. The
        /// string arrays are filled explicitly because new string arrays start as null.
        /// </summary>
        private static int[] CreateDefaultTiles(int mapWidth, int mapHeight)
        {
            return CreateFilledTileLayer(checked(mapWidth * mapHeight), -1);
        }

        /// <summary>
        /// No loop is needed here: new bool arrays start false, meaning no collision.
        /// </summary>
        private static bool[] CreateDefaultCollisionFlags(int mapWidth, int mapHeight)
        {
            return new bool[checked(mapWidth * mapHeight)];
        }

        private static string[] CreateDefaultCategories(int mapWidth, int mapHeight)
        {
            string[] categories = new string[checked(mapWidth * mapHeight)];
            for (int i = 0; i < categories.Length; i++)
                categories[i] = string.Empty;

            return categories;
        }

        private static TileMarkerType[] CreateDefaultMarkerTypes(int mapWidth, int mapHeight)
        {
            TileMarkerType[] markerTypes = new TileMarkerType[checked(mapWidth * mapHeight)];
            for (int i = 0; i < markerTypes.Length; i++)
                markerTypes[i] = TileMarkerType.None;

            return markerTypes;
        }

        private static string[] CreateDefaultMarkerData(int mapWidth, int mapHeight)
        {
            string[] markerData = new string[checked(mapWidth * mapHeight)];
            for (int i = 0; i < markerData.Length; i++)
                markerData[i] = string.Empty;

            return markerData;
        }

        private static string[] CreateDefaultAnimationFrameLists(int mapWidth, int mapHeight)
        {
            string[] frameLists = new string[checked(mapWidth * mapHeight)];
            for (int i = 0; i < frameLists.Length; i++)
                frameLists[i] = string.Empty;

            return frameLists;
        }

        private static float[] CreateDefaultAnimationFrameDurations(int mapWidth, int mapHeight)
        {
            float[] durations = new float[checked(mapWidth * mapHeight)];
            for (int i = 0; i < durations.Length; i++)
                durations[i] = DefaultAnimationFrameDuration;

            return durations;
        }

        /// <summary>
        /// Looping defaults to true, matching ClearAnimation.
        /// </summary>
        private static bool[] CreateDefaultAnimationLoopFlags(int mapWidth, int mapHeight)
        {
            bool[] loopFlags = new bool[checked(mapWidth * mapHeight)];
            for (int i = 0; i < loopFlags.Length; i++)
                loopFlags[i] = true;

            return loopFlags;
        }
    }

    /// <summary>
    /// Owns a single TileMapData created with all defaults. Data exposes that same instance, so
    /// changes made through Data and through the builder's methods land in the same arrays and are
    /// all serialized.
    /// </summary>
    public sealed class TileMapBuilder
    {
        private readonly TileMapData tileMapData;

        public TileMapBuilder(int mapWidth, int mapHeight, int tileWidth, int tileHeight, string textureName)
        {
            tileMapData = new TileMapData(mapWidth, mapHeight, tileWidth, tileHeight, textureName);
        }

        public TileMapData Data => tileMapData;

        public void SetTextureName(string textureName)
        {
            tileMapData.TextureName = textureName ?? string.Empty;
        }

        /// <summary>
        /// Writes layer 0 only.
        /// </summary>
        public void SetTile(int x, int y, int tileIndex)
        {
            tileMapData.SetTileIndex(x, y, tileIndex);
        }

        public void SetTile(int x, int y, int tileIndex, int layerIndex)
        {
            tileMapData.SetTileIndex(x, y, tileIndex, layerIndex);
        }

        /// <summary>
        /// Resets the layer-0 tile and all of the cell's shared metadata. Tiles on other layers at
        /// this cell are left as they are.
        /// </summary>
        public void ClearTile(int x, int y)
        {
            tileMapData.SetTileIndex(x, y, -1);
            tileMapData.SetCollision(x, y, false);
            tileMapData.SetCategory(x, y, string.Empty);
            tileMapData.SetMarkerType(x, y, TileMarkerType.None);
            tileMapData.SetMarkerData(x, y, string.Empty);
            tileMapData.ClearAnimation(x, y);
        }

        public void SetCollision(int x, int y, bool isCollidable)
        {
            tileMapData.SetCollision(x, y, isCollidable);
        }

        public void SetCategory(int x, int y, string category)
        {
            tileMapData.SetCategory(x, y, category);
        }

        /// <summary>
        /// Two separate bounds-checked calls. An invalid cell throws on the first call before
        /// anything is written.
        /// </summary>
        public void SetTileProperties(int x, int y, bool isCollidable, string category)
        {
            tileMapData.SetCollision(x, y, isCollidable);
            tileMapData.SetCategory(x, y, category);
        }

        public void SetMarker(int x, int y, TileMarkerType markerType, string markerData)
        {
            tileMapData.SetMarkerType(x, y, markerType);
            tileMapData.SetMarkerData(x, y, markerData);
        }

        /// <summary>
        /// The frame list is trimmed and the duration normalized, so a duration of 0 is stored as
        /// 0.15.
        /// </summary>
        public void SetAnimation(int x, int y, string frames, float frameDurationSeconds, bool loop)
        {
            tileMapData.SetAnimationFrames(x, y, frames);
            tileMapData.SetAnimationFrameDuration(x, y, frameDurationSeconds);
            tileMapData.SetAnimationLoop(x, y, loop);
        }

        public void SetEmbeddedTexture(byte[]? embeddedTextureData)
        {
            tileMapData.SetEmbeddedTexture(embeddedTextureData);
        }

        public int AddLayer(string? layerName = null)
        {
            return tileMapData.AddLayer(layerName);
        }

        public void RemoveLayer(int layerIndex)
        {
            tileMapData.RemoveLayer(layerIndex);
        }

        public void RenameLayer(int layerIndex, string? layerName)
        {
            tileMapData.RenameLayer(layerIndex, layerName);
        }

        public void Fill(int tileIndex)
        {
            Fill(tileIndex, 0);
        }

        /// <summary>
        /// The layer is validated inside each SetTileIndex call. An invalid layer therefore throws
        /// on the first cell before any tile is written.
        /// </summary>
        public void Fill(int tileIndex, int layerIndex)
        {
            for (int y = 0; y < tileMapData.MapHeight; y++)
            {
                for (int x = 0; x < tileMapData.MapWidth; x++)
                {
                    tileMapData.SetTileIndex(x, y, tileIndex, layerIndex);
                }
            }
        }

        /// <summary>
        /// Serialization is left entirely to TileMapFile; the builder adds no format logic.
        /// </summary>
        public byte[] BuildBytes()
        {
            return TileMapFile.Serialize(tileMapData);
        }

        public void Build(string outputPath)
        {
            TileMapFile.Save(outputPath, tileMapData);
        }
    }

    /// <summary>
    /// Wraps a TileMapData produced by TileMapFile from a path or a byte payload. Both constructors
    /// let loading exceptions propagate.
    /// </summary>
    public sealed class TileMapReader
    {
        private readonly TileMapData tileMapData;

        public TileMapReader(string path)
        {
            tileMapData = TileMapFile.Load(path);
        }

        public TileMapReader(byte[] payload)
        {
            tileMapData = TileMapFile.Deserialize(payload);
        }

        /// <summary>
        /// The instance is not copied, so callers of Data can still edit the loaded map even though
        /// the reader's own methods only read.
        /// </summary>
        public TileMapData Data => tileMapData;

        public int GetTile(int x, int y)
        {
            return tileMapData.GetTileIndex(x, y);
        }

        public int GetTile(int x, int y, int layerIndex)
        {
            return tileMapData.GetTileIndex(x, y, layerIndex);
        }

        public int LayerCount => tileMapData.LayerCount;

        public string GetLayerName(int layerIndex)
        {
            return tileMapData.GetLayerName(layerIndex);
        }

        public bool GetCollision(int x, int y)
        {
            return tileMapData.GetCollision(x, y);
        }

        public string GetCategory(int x, int y)
        {
            return tileMapData.GetCategory(x, y);
        }

        public TileMarkerType GetMarkerType(int x, int y)
        {
            return tileMapData.GetMarkerType(x, y);
        }

        public string GetMarkerData(int x, int y)
        {
            return tileMapData.GetMarkerData(x, y);
        }

        public string GetAnimationFrames(int x, int y)
        {
            return tileMapData.GetAnimationFrames(x, y);
        }

        public float GetAnimationFrameDuration(int x, int y)
        {
            return tileMapData.GetAnimationFrameDuration(x, y);
        }

        public bool GetAnimationLoop(int x, int y)
        {
            return tileMapData.GetAnimationLoop(x, y);
        }

        public List<TileMarkerEntity> GetMarkerEntities()
        {
            return tileMapData.GetMarkerEntities();
        }

        /// <summary>
        /// Returns a fresh copy, or null when the map has no texture.
        /// </summary>
        public byte[]? GetEmbeddedTextureData()
        {
            return tileMapData.GetEmbeddedTextureCopy();
        }
    }
}
