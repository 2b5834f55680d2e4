/*
 * Lists three spawn shapes; Point is the default zero value.
 */
namespace SFML.Game.Framework.Particle;

public enum SpawnShape
{
    Point,
    Circle,
    Rectangle
}
