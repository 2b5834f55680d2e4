/*
 * Pellet subtype that adds no members of its own.
 */
using SFML.Game.Framework.Graphics;

namespace Absorb;

public sealed class RedPellet : Pellet
{
}
