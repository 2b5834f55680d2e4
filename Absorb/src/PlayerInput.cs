/*
 * Holds one frame of player input as an immutable value: two movement axes plus boost, split and
 * eject flags, with split and eject defaulting to false.
 */
using SFML.Game.Framework;

namespace Absorb;

public readonly struct PlayerInput
{
    public float MoveX { get; }
    public float MoveY { get; }
    public bool Boost { get; }
    public bool Split { get; }
    public bool Eject { get; }

    public PlayerInput(float moveX, float moveY, bool boost, bool split = false, bool eject = false)
    {
        MoveX = moveX;
        MoveY = moveY;
        Boost = boost;
        Split = split;
        Eject = eject;
    }

    public Vector2 Direction
    {
        get
        {
            Vector2 dir = new Vector2(MoveX, MoveY);
            // Only vectors longer than one are normalized, so (1,1) becomes about (0.707,0.707)
            // while (0.3,0) keeps its smaller magnitude.
            if (dir.LengthSquared() > 1f)
            {
                dir.Normalize();
            }

            return dir;
        }
    }
}
