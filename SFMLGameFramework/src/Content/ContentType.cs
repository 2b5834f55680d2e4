namespace SFML.Game.Framework.Content;

/// <summary>
/// Identifies the kind of content to load.
/// </summary>
public enum ContentType
{
    /// <summary>
    /// Numbering differs from ContentAssetCategory, so casting between the two by value mismatches.
    /// </summary>
    Font,
    Texture,
    TextureAtlas,
    Tilemap,
    SoundEffect,
    Song,
}
