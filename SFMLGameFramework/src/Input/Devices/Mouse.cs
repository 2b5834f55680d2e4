using System.Linq;

namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// The mouse, sampled once per frame; the position is relative to the game window.
/// </summary>
public sealed class Mouse
{
    private const int ButtonCount = (int)MouseButton.XButton2 + 1;
    private bool[] down = new bool[ButtonCount];
    private bool[] downBefore = new bool[ButtonCount];
    private readonly bool[] pressed = new bool[ButtonCount];

    /// <summary>
    /// Gets the cursor position in window pixels.
    /// </summary>
    public Point Position { get; private set; } = Point.Zero;

    /// <summary>
    /// Gets the sum of all wheel movement so far; take the difference to a previous value for one frame's movement.
    /// </summary>
    public float WheelDelta { get; private set; }

    /// <summary>
    /// Gets whether a button went down this frame, or, with <paramref name="read"/> or <paramref name="previous"/>,
    /// whether it is held.
    /// </summary>
    /// <param name="button">The button.</param>
    /// <param name="read">Reads the held state.</param>
    /// <param name="previous">Reads the held state, to continue a drag begun earlier.</param>
    public bool IsButtonDown(MouseButton button, bool read = false, bool previous = false)
    {
        int index = (int)button;
        return index >= 0 && index < ButtonCount && down[index] && (read || previous || !downBefore[index]);
    }

    internal void Update(bool focused)
    {
        // Read once so the position and the button sampling use the same window.
        var window = Game.window;
        if (window is not null)
        {
            // GetPosition with the window gives coordinates relative to it, not to the screen.
            var position = global::SFML.Window.Mouse.GetPosition(window);
            Position = new Point(position.X, position.Y);
        }

        // Unfocused, buttons read up, but the cursor position is still updated.
        Advance(index => focused && window is not null && global::SFML.Window.Mouse.IsButtonPressed((global::SFML.Window.Mouse.Button)index));
    }

    /// <summary>
    /// Starts a frame with the cursor at <paramref name="position"/> and exactly the given buttons held.
    /// </summary>
    internal void Inject(Point position, params MouseButton[] held)
    {
        Position = position;
        Advance(index => held.Contains((MouseButton)index));
    }

    /// <summary>
    /// Records a button press from the window's events, so a click released before the next sample still counts.
    /// </summary>
    internal void OnButtonPressed(int index)
    {
        if (index >= 0 && index < ButtonCount)
            pressed[index] = true;
    }

    /// <summary>
    /// The sum is never reset; readers keep their own previous value.
    /// </summary>
    internal void Scroll(float delta) => WheelDelta += delta;

    /// <summary>
    /// Takes this frame's press of <paramref name="button"/>, so later readers see it held but not newly pressed.
    /// </summary>
    internal void Consume(MouseButton button) => downBefore[(int)button] = true;

    private void Advance(Func<int, bool> isDown)
    {
        (downBefore, down) = (down, downBefore);
        for (int index = 0; index < ButtonCount; index++)
        {
            // Event presses are combined with the sampled state so a quick click is seen for one
            // frame.
            down[index] = pressed[index] || isDown(index);
            pressed[index] = false;
        }
    }
}
