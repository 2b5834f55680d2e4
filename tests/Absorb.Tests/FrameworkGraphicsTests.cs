/*
 * Tests the framework's drawing, text measuring, scene stack and post-processing by rendering into
 * off-screen targets and reading pixels back. Render sets a target, clears it, draws between Begin
 * and End, resets the target and copies the texture into an Image that AssertPixel checks. The
 * scene test records update and draw calls in a shared list to check their order and the focus and
 * covered flags. Apply draws one target's texture through an effect's shader into another target.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.PostProcessing;
using SFML.Game.Framework.Scene;
using SFML.Graphics;
using Xunit;
using Color = SFML.Game.Framework.Color;
using Font = SFML.Game.Framework.Content.Font;

namespace Absorb.Tests;

public class FrameworkGraphicsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Game and scene stack.
    /// </summary>
    private readonly Game game = new();

    private Image Render(Action<GraphicsDrawer> draw, Color? clear = null, RenderTarget2D? target = null)
    {
        // A 64 by 64 target is used when none is passed.
        target ??= new RenderTarget2D(64, 64);
        using var drawer = new GraphicsDrawer(game.GraphicsDevice);
        game.GraphicsDevice.SetRenderTarget(target);
        game.GraphicsDevice.Clear(clear ?? Color.Black);
        drawer.Begin();
        draw(drawer);
        drawer.End();
        game.GraphicsDevice.SetRenderTarget(null!);
        return target.RenderTexture.Texture.CopyToImage();
    }

    private static void AssertPixel(Image image, uint x, uint y, int r, int g, int b)
    {
        var p = image.GetPixel(x, y);
        // A tolerance of 8 per channel allows for rounding and smoothing at edges.
        Assert.True(Math.Abs(p.R - r) <= 8 && Math.Abs(p.G - g) <= 8 && Math.Abs(p.B - b) <= 8, $"({x},{y}) is {p}, expected {r},{g},{b}");
    }

    [Fact]
    public void Shapes_LandWhereAndInTheColourAsked()
    {
        var image = Render(d =>
        {
            d.DrawRectangle(new Rectangle(2, 2, 10, 10), new Color(255, 0, 0));
            d.DrawRectangle(new Rectangle(20, 2, 12, 12), new Color(0, 255, 0), filled: false, thickness: 2f);
            d.DrawRectangleRounded(new Rectangle(40, 2, 20, 20), 8f, new Color(0, 0, 255));
            d.DrawCircle(new Vector2(12, 30), 6f, new Color(255, 255, 0));
            d.DrawCircle(new Vector2(40, 34), 8f, new Color(255, 0, 255), filled: false, thickness: 2f);
            d.DrawLine(new Vector2(2, 50), new Vector2(60, 50), new Color(0, 255, 255), 3f);
            d.DrawPolygon(new[] { new Vector2(2, 56), new Vector2(20, 56), new Vector2(2, 63) }, new Color(255, 128, 0));
        });

        // The red square covers 2 to 12, so (6,6) is inside and (13,6) just outside; (20,8) lies
        // on the green outline's left edge and (26,8) in its empty middle; (40,2) is the corner
        // cut off by the 8-pixel rounding.
        AssertPixel(image, 6, 6, 255, 0, 0);
        AssertPixel(image, 13, 6, 0, 0, 0);
        AssertPixel(image, 20, 8, 0, 255, 0);
        AssertPixel(image, 26, 8, 0, 0, 0);
        AssertPixel(image, 50, 12, 0, 0, 255);
        AssertPixel(image, 40, 2, 0, 0, 0);
        AssertPixel(image, 12, 30, 255, 255, 0);
        // (12,22) is 8 above the centre of the radius-6 circle; (33,34) is 7 left of the ring's
        // centre, inside its 2-pixel band, while the centre itself stays empty.
        AssertPixel(image, 12, 22, 0, 0, 0);
        AssertPixel(image, 33, 34, 255, 0, 255);
        AssertPixel(image, 40, 34, 0, 0, 0);
        AssertPixel(image, 30, 50, 0, 255, 255);
        // (30,53) is 3 below the 3-pixel line; at y=62 the triangle's slanted edge is near x=4.6,
        // so (18,62) lies outside while (5,58) lies inside.
        AssertPixel(image, 30, 53, 0, 0, 0);
        AssertPixel(image, 5, 58, 255, 128, 0);
        AssertPixel(image, 18, 62, 0, 0, 0);
    }

    [Fact]
    public void Text_IsDrawnInsideTheBoxMeasureStringGives()
    {
        var font = game.Content.LoadFont("Fonts/DejaVuSans.ttf");
        var size = font.MeasureString("Hg", 20);
        var image = Render(d => d.DrawString("Hg", font, 20, new Vector2(10, 12), Color.White));

        int inside = 0, outside = 0;
        for (uint y = 0; y < 64; y++)
            for (uint x = 0; x < 64; x++)
            {
                // Lit pixels are those with red at 128 or more; every one must lie inside the
                // measured box placed at the draw position (10,12), and more than 20 must be found
                // there.
                if (image.GetPixel(x, y).R < 128)
                    continue;
                if (x >= 10 && x <= 10 + size.X && y >= 12 && y <= 12 + size.Y) inside++; else outside++;
            }

        Assert.True(inside > 20, $"{inside} lit pixels inside");
        Assert.Equal(0, outside);
    }

    [Fact]
    public void MeasureString_WidthGrowsWithLengthAndSize()
    {
        var font = game.Content.LoadFont("Fonts/DejaVuSans.ttf");
        float shortSmall = font.MeasureString("abc", 16).X;
        float longSmall = font.MeasureString("abcabc", 16).X;
        float longLarge = font.MeasureString("abcabc", 32).X;

        // Doubling the text or the size must more than nearly double the width (factor 1.8), and a
        // second line must add height.
        Assert.True(shortSmall > 0 && longSmall > shortSmall * 1.8f && longLarge > longSmall * 1.8f);
        Assert.True(font.MeasureString("abc", 16).Y < font.MeasureString("abc\nabc", 16).Y);
    }

    /// <summary>
    /// Logs each update with its focus and covered flags and each draw, and runs OnUpdate after
    /// logging.
    /// </summary>
    private sealed class RecordingScene : Scene
    {
        private readonly List<string> log;

        public RecordingScene(string name, bool popup, List<string> log) : base(name) { IsPopup = popup; this.log = log; }

        public Action? OnUpdate { get; set; }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            log.Add($"update {Name} focus={!otherScreenHasFocus} covered={coveredByOtherScreen}");
            OnUpdate?.Invoke();
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch) => log.Add($"draw {Name}");
    }

    [Fact]
    public void SceneStack_PopupGetsTheFocus_ScenesDrawBottomToTop_AndMayChangeTheStackDuringUpdate()
    {
        var log = new List<string>();
        var menu = new RecordingScene("menu", false, log);
        var popup = new RecordingScene("popup", true, log);
        game.SceneSystem.AddScene(new RecordingScene("world", false, log));
        game.SceneSystem.AddScene(menu);
        game.SceneSystem.AddScene(popup);

        game.GraphicsDevice.SetRenderTarget(new RenderTarget2D(8, 8));
        game.Update(new GameTime());
        game.Draw(new GameTime());
        // Updates run top to bottom: the popup has the focus, the menu under it loses focus but is
        // not covered by a popup, and the world under the full-screen menu is covered. Draws run
        // bottom to top.
        Assert.Equal(new[] { "update popup focus=True covered=False", "update menu focus=False covered=False", "update world focus=False covered=True", "draw world", "draw menu", "draw popup" }, log);

        log.Clear();
        var next = new RecordingScene("next", false, log);
        // The popup empties the stack and adds another scene during its own update.
        popup.OnUpdate = () => { game.SceneSystem.ClearScenes(); game.SceneSystem.AddScene(next); };
        game.Update(new GameTime());
        game.Update(new GameTime());
        // Only two entries appear over two frames: the first frame stops after the popup, so menu
        // and world are not updated, and the new scene runs with focus from the next frame.
        Assert.Equal(new[] { "update popup focus=True covered=False", "update next focus=True covered=False" }, log);
    }

    /// <summary>
    /// The target is cleared white, and Display finishes its render texture before the caller
    /// copies it.
    /// </summary>
    private static void Apply(PostProcessingEffect effect, RenderTarget2D source, RenderTarget2D target, Game game)
    {
        game.GraphicsDevice.SetRenderTarget(target);
        game.GraphicsDevice.Clear(Color.White);
        game.GraphicsDevice.Draw(new Sprite(source.RenderTexture.Texture), new RenderStates(effect.Shader.SFMLShader));
        target.RenderTexture.Display();
        game.GraphicsDevice.SetRenderTarget(null!);
    }

    [Fact]
    public void PostProcessingEffects_ChangeThePictureAsNamed()
    {
        // Inputs: one-pixel white columns at even x on black, a red left half and blue right half,
        // a white square from 16 to 32 on transparent, and a solid orange 4 by 4 displacement map.
        var stripes = new RenderTarget2D(64, 64);
        Render(d => { for (int x = 0; x < 64; x += 2) d.DrawRectangle(new Rectangle(x, 0, 1, 64), Color.White); }, target: stripes);
        var halves = new RenderTarget2D(64, 64);
        Render(d => d.DrawRectangle(new Rectangle(32, 0, 32, 64), new Color(0, 0, 255)), new Color(255, 0, 0), halves);
        var square = new RenderTarget2D(64, 64);
        Render(d => d.DrawRectangle(new Rectangle(16, 16, 16, 16), Color.White), Color.Transparent, square);
        var map = new RenderTarget2D(4, 4);
        Render(_ => { }, new Color(255, 128, 0), map);
        var output = new RenderTarget2D(64, 64);

        using var pixelation = new PixelationEffect();
        pixelation.SetTargetSize(64, 64);
        pixelation.SetPixelSize(8f);
        Apply(pixelation, stripes, output, game);
        var image = output.RenderTexture.Texture.CopyToImage();
        // Confirms neighbouring source columns differ, so the equal pixels below prove the effect
        // merged them.
        Assert.NotEqual(stripes.RenderTexture.Texture.CopyToImage().GetPixel(0, 5), stripes.RenderTexture.Texture.CopyToImage().GetPixel(1, 5));
        // With 8-pixel blocks, columns 8 to 15 must all match column 8.
        for (uint x = 8; x < 16; x++)
            Assert.Equal(image.GetPixel(8, 5), image.GetPixel(x, 5));

        using var displacement = new ScreenDisplacementEffect { DisplacementMap = map.RenderTexture.Texture, Strength = 0.25f };
        Apply(displacement, halves, output, game);
        image = output.RenderTexture.Texture.CopyToImage();
        // With a uniform map, x=20, red in the source, reads blue, so the picture is sampled from
        // further right, while x=4 stays red.
        AssertPixel(image, 20, 30, 0, 0, 255);
        AssertPixel(image, 4, 30, 255, 0, 0);

        using var shadow = new ShadowEffect(8f, 8f, 1f, 0f);
        shadow.SetViewportSize(64, 64);
        Apply(shadow, square, output, game);
        image = output.RenderTexture.Texture.CopyToImage();
        // (36,36) lies outside the square but inside it shifted by 8 each way, so it reads black;
        // (20,20) keeps the square's white and (44,44), beyond both, shows the white clear.
        AssertPixel(image, 36, 36, 0, 0, 0);
        AssertPixel(image, 20, 20, 255, 255, 255);
        AssertPixel(image, 44, 44, 255, 255, 255);
    }
}
