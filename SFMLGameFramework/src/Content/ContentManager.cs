using SFML.Audio;
using SFML.Graphics;

namespace SFML.Game.Framework.Content;

/// <summary>
/// Loads fonts, textures, sounds and music from the program's Content folder; each file is loaded once.
/// </summary>
public class ContentManager : IDisposable
{
    /// <summary>
    /// Keys are the paths as passed, compared case-sensitively, so "a.png" and "./a.png" load
    /// separate copies.
    /// </summary>
    private readonly Dictionary<string, IDisposable> loaded = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the folder that content paths are relative to.
    /// </summary>
    public string RootDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Content");

    /// <summary>
    /// Loads a font, e.g. "Fonts/DejaVuSans.ttf".
    /// </summary>
    public Font LoadFont(string path) => Load(path, file => new Font(file));

    /// <summary>
    /// Loads a texture.
    /// </summary>
    public Texture LoadTexture(string path) => Load(path, file => new Texture(file));

    /// <summary>
    /// Loads a sound buffer for sounds, e.g. "Sounds/ui_navigate.wav".
    /// </summary>
    public SoundBuffer LoadSoundBuffer(string path) => Load(path, file => new SoundBuffer(file));

    /// <summary>
    /// Opens a music file for streaming, e.g. "Songs/song1.wav"; every call opens its own stream.
    /// </summary>
    public Music LoadMusic(string path) => new(Resolve(path));

    /// <summary>
    /// Releases the fonts, textures and sound buffers this manager loaded.
    /// </summary>
    public void Dispose()
    {
        // Invalidates every Font, Texture and SoundBuffer handed out; Music is not cached, so its
        // disposal stays with the caller.
        foreach (var item in loaded.Values)
            item.Dispose();
        loaded.Clear();
    }

    private T Load<T>(string path, Func<string, T> create) where T : class, IDisposable
    {
        if (loaded.TryGetValue(path, out var existing))
            return (T)existing;

        // Only successful loads are cached; if resolving or creating throws, nothing is stored and
        // a later call tries again.
        var item = create(Resolve(path));
        loaded[path] = item;
        return item;
    }

    private string Resolve(string path)
    {
        var file = Path.Combine(RootDirectory, path);
        if (!File.Exists(file))
            throw new FileNotFoundException($"Content file not found: {path}", file);
        return file;
    }
}
