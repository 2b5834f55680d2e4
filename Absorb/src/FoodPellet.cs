/*
 * Pellet subtype that adds no members of its own.
 */
namespace Absorb;

public sealed class FoodPellet : Pellet
{
}
