/*
 * Cell subtype whose IsBot is fixed to true.
 */
namespace Absorb;

public sealed class BotCell : Cell
{
    public override bool IsBot => true;
}
