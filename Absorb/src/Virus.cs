/*
 * Shared state and hooks for virus subclasses. Each subclass reports its Kind and implements
 * Update, which receives the simulation and the frame's dt. It also implements Draw and
 * DrawShadow, which take the drawing centre and radius as arguments rather than reading Position
 * and Radius.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Window;

namespace Absorb;

/// <summary>
/// Behaviour contract for environmental viruses; each subtype implements its own rules.
/// </summary>
public abstract class Virus
{
    public int Id { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }

    /// <summary>World radius.</summary>
    public float Radius { get; set; }

    /// <summary>Stored food inside (expands visual scale).</summary>
    public float StoredMass { get; set; }

    public abstract AbsorbSimulation.VirusKind Kind { get; }

    /// <summary>
    /// Type returns the same value as Kind.
    /// </summary>
    public AbsorbSimulation.VirusKind Type => Kind;

    public virtual void LoadContent(ContentManager contentManager)
    {
    }

    public virtual void UnloadContent()
    {
    }

    public abstract void Update(AbsorbSimulation sim, float dt);

    public abstract void Draw(
        GraphicsDrawer spriteBatch,
        Vector2 center,
        float radius,
        float time,
        int alpha,
        bool drawBorder);

    public abstract void DrawShadow(GraphicsDrawer spriteBatch, Vector2 center, float radius, float time);
}
