/*
 * Renders a frame as coarse blocks with a reduced palette. The fragment shader snaps each texture
 * coordinate to the centre of its block and rounds every colour channel to a fixed number of
 * levels. The setters push clamped values into the matching uniforms.
 */
using System;
using SFML.System;

namespace SFML.Game.Framework.PostProcessing;

public sealed class PixelationEffect : PostProcessingEffect
{
    private const string FragmentShaderSource = @"
uniform sampler2D texture;
uniform vec2 u_resolution;
uniform float u_pixelSize;
uniform float u_paletteSteps;

void main()
{
    vec2 uv = gl_TexCoord[0].xy;

    vec2 block = vec2(u_pixelSize) / u_resolution;
    vec2 pixelUV = floor(uv / block) * block + block * 0.5;

    vec4 src = texture2D(texture, pixelUV);
    src.rgb = floor(src.rgb * u_paletteSteps + 0.5) / u_paletteSteps;

    gl_FragColor = src;
}";

    public PixelationEffect()
        : base(global::System.Text.Encoding.UTF8.GetBytes(FragmentShaderSource))
    {
        // With pixel size 3 at width 1280, uv 0.5 snaps to (213*3+1.5)/1280, which is the centre
        // of block 213.
        SetTargetSize(1280, 720);
        SetPixelSize(3f);
        SetPaletteSteps(32f);
    }

    public void SetTargetSize(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        shader.SetUniform("u_resolution", new Vector2f(width, height));
    }

    public void SetPixelSize(float value)
    {
        shader.SetUniform("u_pixelSize", Math.Clamp(value, 1f, 24f));
    }

    public void SetPaletteSteps(float value)
    {
        shader.SetUniform("u_paletteSteps", Math.Clamp(value, 2f, 128f));
    }
}
