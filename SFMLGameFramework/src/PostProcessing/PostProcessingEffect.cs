/*
 * Base for full-screen shader effects. Each constructor checks its source bytes, builds the
 * shader, binds the "texture" sampler to the texture being drawn, and logs success or failure
 * before rethrowing. Subclasses then set uniforms through the protected shader field, and Dispose
 * releases it once.
 */
using System;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Window;

namespace SFML.Game.Framework.PostProcessing;

public abstract class PostProcessingEffect : IDisposable
{
    protected Shader shader;

    public bool IsDisposed { get; private set; }

    public Shader Shader => shader;

    protected PostProcessingEffect(byte[] fragmentShader)
    {
        // An empty array is rejected with the same ArgumentNullException as null.
        if (fragmentShader == null || fragmentShader.Length == 0)
            throw new ArgumentNullException(nameof(fragmentShader));

        try
        {
            shader = new Shader(null, fragmentShader);
            TryBindCurrentTexture();
            Game.logger?.Write($"{GetType().Name} shader initialized ({fragmentShader.Length} bytes)", this);
        }
        catch (Exception ex)
        {
            Game.logger?.Write($"Failed to initialize {GetType().Name} shader: {ex.Message}", Logging.EntryType.Critical, this);
            // Rethrowing keeps the original exception and stack, so the caller gets no effect
            // object when the shader fails to build.
            throw;
        }
    }

    protected PostProcessingEffect(byte[] vertexShader, byte[] fragmentShader)
    {
        if (vertexShader == null || vertexShader.Length == 0)
            throw new ArgumentNullException(nameof(vertexShader));

        if (fragmentShader == null || fragmentShader.Length == 0)
            throw new ArgumentNullException(nameof(fragmentShader));

        try
        {
            shader = new Shader(vertexShader, fragmentShader);
            TryBindCurrentTexture();
            Game.logger?.Write($"{GetType().Name} shader initialized (vertex={vertexShader.Length} bytes, fragment={fragmentShader.Length} bytes)", this);
        }
        catch (Exception ex)
        {
            Game.logger?.Write($"Failed to initialize {GetType().Name} shader: {ex.Message}", Logging.EntryType.Critical, this);
            throw;
        }
    }

    public void Dispose()
    {
        // IsDisposed makes repeated Dispose calls return without touching the shader again.
        if (IsDisposed)
            return;

        shader.Dispose();
        IsDisposed = true;
    }

    private void TryBindCurrentTexture()
    {
        try
        {
            // CurrentTexture tells SFML to sample whatever texture the drawn object carries. Any
            // exception here is swallowed, so construction still succeeds.
            shader.SFMLShader.SetUniform("texture", SFML.Graphics.Shader.CurrentTexture);
        }
        catch
        {
        }
    }
}
