/*
 * Warps the rendered frame with a scrolling displacement texture. Each property caches its value
 * and sends it to its uniform at once, and ApplyUniforms re-sends every cached value. The shader
 * reads red and green from the scrolled map and uses them to offset where the scene texture is
 * sampled.
 */
using SFML.Game.Framework.Content;
using SFML.System;
using System;

namespace SFML.Game.Framework.PostProcessing;

public sealed class ScreenDisplacementEffect : PostProcessingEffect
{
    private SFML.Graphics.Texture displacementMap;
    private float strength = 0.02f;
    private float scrollX = 0f;
    private float scrollY = 0f;
    /// <summary>
    /// Time is not advanced here. The caller sets it, and the scroll distance follows from it.
    /// </summary>
    private float time = 0f;

    public SFML.Graphics.Texture DisplacementMap
    {
        get => displacementMap;
        set
        {
            // A null map throws before the uniform is touched.
            displacementMap = value ?? throw new ArgumentNullException(nameof(value));
            shader.SetUniform("u_displacementMap", displacementMap);
        }
    }

    public float Strength
    {
        get => strength;
        set
        {
            strength = value;
            shader.SetUniform("u_strength", strength);
        }
    }

    public float ScrollX
    {
        get => scrollX;
        set
        {
            scrollX = value;
            shader.SetUniform("u_scrollX", scrollX);
        }
    }

    public float ScrollY
    {
        get => scrollY;
        set
        {
            scrollY = value;
            shader.SetUniform("u_scrollY", scrollY);
        }
    }

    public float Time
    {
        get => time;
        set
        {
            time = value;
            shader.SetUniform("u_time", time);
        }
    }

    /// <summary>
    /// Red 0.75 maps to 0.5 through *2-1, so with strength 0.02 the sample shifts 0.01 in u. A
    /// scroll of (0.1, 0) at time 2 moves the map lookup by 0.2.
    /// </summary>
    private const string FragmentShaderSource = @"
uniform sampler2D texture;
uniform sampler2D u_displacementMap;

uniform float u_strength;
uniform float u_scrollX;
uniform float u_scrollY;
uniform float u_time;

void main()
{
    vec2 uv = gl_TexCoord[0].xy;
    vec2 dispUV = uv + vec2(u_scrollX, u_scrollY) * u_time;

    vec2 displacement = texture2D(u_displacementMap, dispUV).rg * 2.0 - 1.0;
    vec2 finalUV = uv + displacement * u_strength;

    gl_FragColor = texture2D(texture, finalUV) * gl_Color;
}";

    public ScreenDisplacementEffect()
        : base(global::System.Text.Encoding.UTF8.GetBytes(FragmentShaderSource))
    {
        ApplyUniforms();
    }

    public void ApplyUniforms()
    {
        shader.SetUniform("u_strength", strength);
        shader.SetUniform("u_scrollX", scrollX);
        shader.SetUniform("u_scrollY", scrollY);
        shader.SetUniform("u_time", time);

        // Until a map is assigned, its sampler uniform is left unset.
        if (displacementMap != null)
        {
            shader.SetUniform("u_displacementMap", displacementMap);
        }
    }
}
