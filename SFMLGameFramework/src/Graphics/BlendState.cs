/*
 * Names four blending choices; Alpha is the default zero value.
 */
namespace SFML.Game.Framework.Graphics;

public enum BlendState
{
    Alpha,
    Additive,
    Multiply,
    None
}
