using System;

namespace SFML.Game.Framework.Content;

/// <summary>
/// Describes the looped section of a song.
/// </summary>
public struct SongLoopPoint
{
    /// <summary>
    /// An unset struct has both Length and Start at TimeSpan.Zero.
    /// </summary>
    public TimeSpan Length;
    public TimeSpan Start;
}
