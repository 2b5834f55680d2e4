/*
 * Cell subtype whose IsBot is fixed to false.
 */
namespace Absorb;

public sealed class PlayerCell : Cell
{
    public override bool IsBot => false;
}
