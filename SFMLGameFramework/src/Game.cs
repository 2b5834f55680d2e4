using System.Diagnostics;
using System.Reflection;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Logging;
using SFML.Game.Framework.Scene;
using SFML.Game.Framework.Window;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace SFML.Game.Framework;

/// <summary>
/// The application object: opens the window, runs the game loop and owns the graphics device, content, input and scenes.
/// </summary>
public class Game : IGameWindow
{
    private const float FixedStepSeconds = 1f / 60f;

    /// <summary>
    /// Static, so the window and logger are shared by every Game instance in the process.
    /// </summary>
    internal static RenderWindow? window;
    internal static Logger? logger;

    private readonly GameTime gameTime = new();
    private readonly GameTime fixedTime = new();
    private GraphicsDrawer? drawer;
    private bool running;

    /// <summary>
    /// Creates the game with its graphics device, content manager, scene system, input and default window properties.
    /// </summary>
    public Game()
    {
        logger ??= LogFactory.GetLogger("game");
        Properties = new GameProperties();
        GraphicsDevice = new GraphicsDevice(this);
        Content = new ContentManager();
        SceneSystem = new SceneSystem();
        Input = new GameInput();
    }

    /// <summary>
    /// Gets the graphics device that draws to the window or the active render target.
    /// </summary>
    public GraphicsDevice GraphicsDevice { get; }

    /// <summary>
    /// Gets the content manager that loads fonts, textures, sounds and music from the Content folder.
    /// </summary>
    public ContentManager Content { get; }

    /// <summary>
    /// Gets the scene stack that is updated and drawn each frame.
    /// </summary>
    public SceneSystem SceneSystem { get; }

    /// <summary>
    /// Gets the keyboard, gamepad and text input of the game.
    /// </summary>
    public GameInput Input { get; }

    /// <summary>
    /// Gets the window properties: size, mode, vertical sync and anti-aliasing.
    /// </summary>
    public GameProperties Properties { get; }

    /// <summary>
    /// Gets a value indicating whether the window has the focus.
    /// </summary>
    public bool IsFocused { get; private set; }

    /// <summary>
    /// Gets the current width of the window in pixels.
    /// </summary>
    public int ScreenWidth => window is null ? Properties.Width : (int)window.Size.X;

    /// <summary>
    /// Gets the current height of the window in pixels.
    /// </summary>
    public int ScreenHeight => window is null ? Properties.Height : (int)window.Size.Y;

    /// <summary>
    /// Opens the window and runs the game loop until the window closes or <see cref="Exit"/> is called.
    /// </summary>
    public void Run()
    {
        // The window must exist before Initialize and LoadContent, so ScreenWidth and focus come
        // from the real window.
        OpenWindow();
        running = true;
        Initialize();
        LoadContent();

        var clock = Stopwatch.StartNew();
        var previous = clock.Elapsed;
        float fixedAccumulator = 0f;
        while (running && window!.IsOpen)
        {
            // Runs before DispatchEvents, whose handlers pass key, mouse and text events to Input
            // during this frame.
            Input.BeginFrame();
            window.DispatchEvents();
            // Closing the window clears running during dispatch; breaking here skips that frame's
            // update and draw.
            if (!running)
                break;

            Input.Update(IsFocused);

            var now = clock.Elapsed;
            // Capping a frame at 0.25 s limits catch-up after a stall to at most 15 fixed steps.
            float delta = Math.Min((float)(now - previous).TotalSeconds, 0.25f);
            previous = now;
            gameTime.Advance(delta);

            // Leftover time under one step carries over; e.g. 0.02 s frames run one step each and
            // roughly every fifth frame runs two.
            fixedAccumulator += delta;
            while (fixedAccumulator >= FixedStepSeconds)
            {
                fixedTime.Advance(FixedStepSeconds);
                FixedUpdate(fixedTime);
                fixedAccumulator -= FixedStepSeconds;
            }

            Update(gameTime);
            Draw(gameTime);
            window.Display();
        }

        UnloadContent();
        window?.Close();
    }

    /// <summary>
    /// Stops the game loop; the loop unloads content and closes the window.
    /// </summary>
    public void Exit() => running = false;

    /// <summary>
    /// Called once after the window opens, before content is loaded.
    /// </summary>
    public virtual void Initialize()
    {
    }

    /// <summary>
    /// Called once to load content before the loop starts.
    /// </summary>
    public virtual void LoadContent()
    {
    }

    /// <summary>
    /// Called once after the loop ends to release content.
    /// </summary>
    public virtual void UnloadContent()
    {
        // Releases the drawer that Draw creates lazily; overrides must call the base to release
        // it.
        drawer?.Dispose();
        drawer = null;
    }

    /// <summary>
    /// Updates the scene system once per frame.
    /// </summary>
    /// <param name="gameTime">Timing information for the current frame.</param>
    public virtual void Update(GameTime gameTime)
    {
        SceneSystem.Update(gameTime);
    }

    /// <summary>
    /// Clears the window and draws the scenes bottom to top.
    /// </summary>
    /// <param name="gameTime">Timing information for the current frame.</param>
    public virtual void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(Color.Black);
        // Created on the first draw, once the window exists, and reused every later frame.
        drawer ??= new GraphicsDrawer(GraphicsDevice);
        SceneSystem.Draw(gameTime, drawer);
    }

    /// <summary>
    /// Called at a fixed rate of 60 steps per second.
    /// </summary>
    /// <param name="gameTime">Timing information for the fixed step.</param>
    public virtual void FixedUpdate(GameTime gameTime)
    {
    }

    private void OpenWindow()
    {
        // Sizes below 1 are raised to 1 so the uint casts never wrap negative values.
        var mode = new VideoMode((uint)Math.Max(1, Properties.Width), (uint)Math.Max(1, Properties.Height));
        var style = Properties.ResolutionMode switch
        {
            ResulotionMode.Fullscreen => Styles.Fullscreen,
            ResulotionMode.Borderless => Styles.None,
            _ => Styles.Default,
        };
        var title = Assembly.GetEntryAssembly()?.GetName().Name ?? nameof(Game);
        window = new RenderWindow(mode, title, style, new ContextSettings(0, 0, Properties.Settings.Antialising));
        // Windowed and borderless windows are centred on the desktop, pinned to the top-left when
        // larger than it.
        if (style != Styles.Fullscreen)
        {
            var desktop = VideoMode.DesktopMode;
            window.Position = new Vector2i(Math.Max(0, ((int)desktop.Width - (int)mode.Width) / 2), Math.Max(0, ((int)desktop.Height - (int)mode.Height) / 2));
        }

        window.SetVerticalSyncEnabled(Properties.VSyncronization);
        IsFocused = window.HasFocus();
        window.Closed += (_, _) => running = false;
        window.GainedFocus += (_, _) => IsFocused = true;
        window.LostFocus += (_, _) => IsFocused = false;
        // Resets the view to the new size so drawing keeps a 1:1 pixel scale instead of
        // stretching.
        window.Resized += (_, e) => window.SetView(new View(new FloatRect(0f, 0f, e.Width, e.Height)));
        // SFML reports the character as a string; ConvertToUtf32 reads its first code point,
        // surrogate pair included.
        window.TextEntered += (_, e) => Input.OnTextEntered((uint)char.ConvertToUtf32(e.Unicode, 0));
        window.MouseWheelScrolled += (_, e) => Input.OnMouseWheelScrolled(e.Delta);
        window.KeyPressed += (_, e) => Input.OnKeyPressed((int)e.Code);
        window.MouseButtonPressed += (_, e) => Input.OnMouseButtonPressed((int)e.Button);
        logger?.Write($"Window opened ({mode.Width}x{mode.Height}, {Properties.ResolutionMode})", this);
    }
}
