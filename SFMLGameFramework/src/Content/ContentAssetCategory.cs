namespace SFML.Game.Framework.Content;

/// <summary>
/// Identifies the category of a content asset.
/// </summary>
public enum ContentAssetCategory : byte
{
    /// <summary>
    /// Byte-backed. Unknown is 0, so an unset field reads Unknown.
    /// </summary>
    Unknown,
    Texture,
    Font,
    Shader,
    Tilemap,
    SoundEffect,
    Song,
    TextureAtlas,
}
