/*
 * Draws a soft, tinted shadow of whatever is rendered with it. The vertex shader shifts geometry
 * by a pixel offset. The fragment shader ignores the texture's colour, blurs its alpha with nine
 * samples, and outputs the shadow colour at that alpha times opacity. The constructor sets every
 * uniform once, and the setters clamp opacity, blur radius and colour before sending them.
 */
using System;
using SFML.System;

namespace SFML.Game.Framework.PostProcessing;

public sealed class ShadowEffect : PostProcessingEffect
{
    /// <summary>
    /// Offset defaults to zero, so the shadow sits directly under its source until SetOffset moves
    /// it.
    /// </summary>
    public ShadowEffect(float offsetX = 0f, float offsetY = 0f, float opacity = 0.12f, float blurRadius = 2.35f)
        : base(
            global::System.Text.Encoding.UTF8.GetBytes(@"
                uniform vec2 shadowOffsetPixels;
                uniform vec2 viewportSize;

                void main()
                {
                    vec4 position = gl_ModelViewProjectionMatrix * gl_Vertex;

                    vec2 safeViewport = vec2(max(viewportSize.x, 1.0), max(viewportSize.y, 1.0));
                    vec2 ndcOffset = vec2(
                        (shadowOffsetPixels.x / safeViewport.x) * 2.0,
                        -(shadowOffsetPixels.y / safeViewport.y) * 2.0 );

                    position.xy += ndcOffset * position.w;

                    gl_Position = position;
                    gl_TexCoord[0] = gl_TextureMatrix[0] * gl_MultiTexCoord0;
                    gl_FrontColor = gl_Color;
                }"),
            global::System.Text.Encoding.UTF8.GetBytes(@"
                uniform sampler2D texture;
                uniform vec3 shadowColor;
                uniform float shadowOpacity;
                uniform vec2 viewportSize;
                uniform float shadowBlurRadius;

                void main()
                {
                    vec2 uv = gl_TexCoord[0].xy;
                    vec2 safeViewport = vec2(max(viewportSize.x, 1.0), max(viewportSize.y, 1.0));
                    vec2 texel = vec2(1.0 / safeViewport.x, 1.0 / safeViewport.y) * shadowBlurRadius;

                    float a0 = (texture2D(texture, uv).a) * 0.204164;
                    float a1 = (texture2D(texture, uv + vec2( texel.x, 0.0 )).a + texture2D(texture, uv + vec2( -texel.x, 0.0 )).a) * 0.180173;
                    float a2 = (texture2D(texture, uv + vec2( 0.0, texel.y )).a + texture2D(texture, uv + vec2( 0.0, -texel.y )).a) * 0.180173;
                    float a3 = (texture2D(texture, uv + vec2( texel.x, texel.y )).a + texture2D(texture, uv + vec2( -texel.x, texel.y )).a
                               + texture2D(texture, uv + vec2( texel.x, -texel.y )).a + texture2D(texture, uv + vec2( -texel.x, -texel.y )).a) * 0.063076;

                    float blurredAlpha = clamp(a0 + a1 + a2 + a3, 0.0, 1.0);
                    float alpha = blurredAlpha * gl_Color.a * shadowOpacity;
                    gl_FragColor = vec4(shadowColor, alpha);
                }"))
    {
        // The viewport defaults to 1280x720. Call SetViewportSize with the real size, because both
        // the offset conversion and the blur step divide by it.
        SetViewportSize(1280f, 720f);
        SetOffset(offsetX, offsetY);
        SetOpacity(opacity);
        SetBlurRadius(blurRadius);
        SetColor(0f, 0f, 0f);
    }

    public void SetViewportSize(float width, float height)
    {
        shader.SetUniform("viewportSize", new Vector2f(width, height));
    }

    /// <summary>
    /// The vertex shader converts pixels to clip space as offset/size*2, flipping y and scaling by
    /// w so the shift survives the perspective divide. For example, 8 pixels on a 1280-wide
    /// viewport moves x by 0.0125.
    /// </summary>
    public void SetOffset(float x, float y)
    {
        shader.SetUniform("shadowOffsetPixels", new Vector2f(x, y));
    }

    public void SetOpacity(float opacity)
    {
        shader.SetUniform("shadowOpacity", Math.Clamp(opacity, 0f, 1f));
    }

    /// <summary>
    /// The blur step is this radius in viewport pixels, and radius 0 samples only the centre. The
    /// weights sum to about 1.177 (0.204164 + 4*0.180173 + 4*0.063076), which the shader's clamp
    /// caps at 1.
    /// </summary>
    public void SetBlurRadius(float blurRadius)
    {
        shader.SetUniform("shadowBlurRadius", Math.Clamp(blurRadius, 0f, 8f));
    }

    public void SetColor(float r, float g, float b)
    {
        var safeR = Math.Clamp(r, 0f, 1f);
        var safeG = Math.Clamp(g, 0f, 1f);
        var safeB = Math.Clamp(b, 0f, 1f);

        shader.SetUniform("shadowColor", new Vector3f(safeR, safeG, safeB));
    }
}
