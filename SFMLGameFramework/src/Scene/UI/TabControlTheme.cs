namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Provides predefined visual themes for tab controls.
/// </summary>
public enum TabControlTheme
{
    /// <summary>
    /// Gets the classic color palette and default appearance.
    /// </summary>
    Classic,

    /// <summary>
    /// Gets the tactical geometric appearance.
    /// </summary>
    Tactical
}
