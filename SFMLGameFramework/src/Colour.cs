namespace SFML.Game.Framework;

/// <summary>
/// British-spelling name reserved next to <see cref="Color"/>; it has no members of its own.
/// </summary>
public static class Colour
{
}
