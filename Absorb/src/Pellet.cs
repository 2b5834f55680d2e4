/*
 * Base pellet state: an id, a world position and a NoConsumeSeconds value.
 */
using SFML.Game.Framework;

namespace Absorb;

public abstract class Pellet
{
    public int Id { get; set; }
    public Vector2 Position { get; set; }

    public float NoConsumeSeconds { get; set; }
}
