using SFML.System;

namespace SFML.Game.Framework.Content;

/// <summary>
/// A GLSL shader built from in-memory source code.
/// </summary>
public class Shader : IDisposable
{
    /// <summary>
    /// Compiles a shader from the UTF-8 source of its vertex part (optional) and fragment part.
    /// </summary>
    /// <param name="vertexShader">The vertex shader source, or null for the default vertex stage.</param>
    /// <param name="fragmentShader">The fragment shader source.</param>
    public Shader(byte[]? vertexShader, byte[] fragmentShader)
    {
        // Only the fragment source is required; a null vertex source keeps SFML's default vertex
        // stage.
        ArgumentNullException.ThrowIfNull(fragmentShader);
        // Both sources are decoded as UTF-8 text, and the middle null leaves out the geometry
        // stage, which this class never sets.
        SFMLShader = SFML.Graphics.Shader.FromString(
            vertexShader is null ? null : global::System.Text.Encoding.UTF8.GetString(vertexShader),
            null,
            global::System.Text.Encoding.UTF8.GetString(fragmentShader));
    }

    /// <summary>
    /// Gets the underlying SFML shader, e.g. to draw with it.
    /// </summary>
    public SFML.Graphics.Shader SFMLShader { get; }

    /// <summary>
    /// Sets a float uniform.
    /// </summary>
    public void SetUniform(string name, float value) => SFMLShader.SetUniform(name, value);

    /// <summary>
    /// Sets a vec2 uniform.
    /// </summary>
    public void SetUniform(string name, Vector2f value) => SFMLShader.SetUniform(name, value);

    /// <summary>
    /// Sets a vec3 uniform.
    /// </summary>
    public void SetUniform(string name, Vector3f value) => SFMLShader.SetUniform(name, value);

    /// <summary>
    /// Sets a sampler2D uniform.
    /// </summary>
    public void SetUniform(string name, SFML.Graphics.Texture value) => SFMLShader.SetUniform(name, value);

    /// <summary>
    /// Releases the native shader.
    /// </summary>
    public void Dispose() => SFMLShader.Dispose();
}
