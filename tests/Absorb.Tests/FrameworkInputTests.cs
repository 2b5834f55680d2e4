/*
 * Drives the framework's input layer and several UI controls by injecting keyboard, mouse and
 * controller state into the shared input devices, then checking the text, selections, values and
 * events the controls report. Each test feeds frames through the two Frame helpers. Each helper
 * injects a complete keyboard and mouse state and then lets the control handle it, so a key held
 * over two consecutive frames counts as a single press. The devices are process-wide, so the
 * collection runs without parallelization. The constructor clears wheel movement and mouse
 * buttons, and Dispose disconnects the controller and clears its buttons.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene.UI;
using Xunit;

namespace Absorb.Tests;

/// <summary>
/// Input devices are global to the process, so tests in this collection must not run alongside each
/// other or they would overwrite one another's injected state.
/// </summary>
[CollectionDefinition(nameof(FrameworkInputTests), DisableParallelization = true)]
public class FrameworkInputCollection { }

[Collection(nameof(FrameworkInputTests))]
public class FrameworkInputTests : IDisposable
{
    /// <summary>
    /// The devices are fetched from InputSystem and shared with every other user of it; the
    /// null-forgiving operator asserts that each device type is registered.
    /// </summary>
    private readonly Keyboard keyboard = InputSystem.GetDevice<Keyboard>()!;
    private readonly Mouse mouse = InputSystem.GetDevice<Mouse>()!;
    private readonly Controller controller = InputSystem.GetDevice<Controller>()!;

    public FrameworkInputTests()
    {
        // Undoes any wheel movement left by an earlier test, then injects two button-less frames
        // at an off-screen point so the test starts with no mouse button held and the cursor over
        // no control.
        mouse.Scroll(-mouse.WheelDelta);
        Frame(null, -50, -50);
        Frame(null, -50, -50);
    }

    public void Dispose()
    {
        // The notification test sets the controller's connection and button array directly, so
        // both are reset here to keep later tests from seeing a held A button.
        controller.IsConnected = false;
        Array.Clear(controller.buttons);
    }

    /// <summary>
    /// Keyboard frame: only the listed keys are held, and the mouse is re-injected at its current
    /// position with no buttons, which releases any button. The control must not be null here
    /// because it is called directly.
    /// </summary>
    private void Frame(ControlBase control, params Keys[] held)
    {
        keyboard.Inject(held);
        mouse.Inject(mouse.Position);
        control.HandleInput();
    }

    /// <summary>
    /// Mouse frame: releases every key, moves the cursor to (x, y) and holds only the given
    /// buttons. A null control just advances the devices, as the constructor and the notification
    /// test need.
    /// </summary>
    private void Frame(ControlBase? control, int x, int y, params MouseButton[] held)
    {
        keyboard.Inject();
        mouse.Inject(new Point(x, y), held);
        control?.HandleInput();
    }

    [Fact]
    public void GameInput_CountsATapShorterThanAFrame_AndKeepsTypedTextForOneFrame()
    {
        var input = new GameInput();
        // Enter is pressed and 'k' typed between BeginFrame and Update with no release event.
        // Update must still report the press, and the next BeginFrame/Update pair must clear both
        // the press and the typed text.
        input.BeginFrame();
        input.OnKeyPressed((int)Keys.Enter);
        input.OnTextEntered('k');
        input.Update(focused: true);
        Assert.True(input.WasKeyPressed(Keys.Enter));
        Assert.Equal("k", string.Concat(input.GetTypedCharacters()));

        input.BeginFrame();
        input.Update(focused: true);
        Assert.False(input.WasKeyPressed(Keys.Enter));
        Assert.Empty(input.GetTypedCharacters());
    }

    [Fact]
    public void TextBox_TypesEachKeyOnce_WithShiftAndAliases_AndBackspaceDeletes()
    {
        using var content = new ContentManager();
        var box = new TextBox { Font = content.LoadFont("Fonts/DejaVuSans.ttf") };
        var changes = 0;
        box.TextChanged += (_, _) => changes++;
        box.Focus();

        Frame(box, Keys.H);
        Frame(box, Keys.H);
        Frame(box);
        Frame(box, Keys.LShift, Keys.I);
        Frame(box, Keys.LShift, Keys.D1);
        Frame(box, Keys.Num2);
        Frame(box, Keys.Hyphen);
        Frame(box, Keys.Numpad3);
        Frame(box, Keys.X);
        Frame(box, Keys.Backspace);

        Assert.Equal("hI!2-3", box.Text);
        Assert.Equal(8, changes);
        // Backspace, BackSpace and Back name the same key here. Both lookups, with and without
        // read, report it still held after the last frame.
        Assert.True(keyboard.IsKeyDown(Keys.BackSpace) && keyboard.IsKeyDown(Keys.Back, read: true));

        // The empty frame releases the Backspace that was held at the end of the first part, so
        // the next frame counts as a fresh press and deletes one character.
        box.Text = "hI";
        Frame(box);
        Frame(box, Keys.Backspace);
        Assert.Equal("h", box.Text);
    }

    [Fact]
    public void ComboBox_SelectsWithClickWheelAndKeys_RaisingSelectionChanged()
    {
        var combo = new ComboBox { MaxVisibleItems = 2 };
        combo.AddItems(new[] { "640x480", "1280x720", "1920x1080" });
        var selected = new List<int>();
        combo.SelectionChanged += (_, index, item) => selected.Add(index);

        // A click at (10, 10) opens the list. With MaxVisibleItems at 2, the wheel step of -1
        // between the hover frames shifts the rows, and the test expects the click at (20, 80) to
        // select index 2 and close the list. Up then held over two frames is one press, which
        // moves to index 1.
        Frame(combo, 10, 10, MouseButton.Left);
        Assert.True(combo.IsDropDownOpen);
        Frame(combo, 20, 80);
        mouse.Scroll(-1f);
        Frame(combo, 20, 80);
        Frame(combo, 20, 80, MouseButton.Left);
        Assert.False(combo.IsDropDownOpen);
        Frame(combo, Keys.Up);
        Frame(combo, Keys.Up);

        Assert.Equal(new[] { 2, 1 }, selected);
        Assert.Equal("1280x720", combo.SelectedText);
    }

    [Fact]
    public void ListView_SelectsByClickAndKeys_ActivatesOnDoubleClickAndEnter()
    {
        var list = new ListView();
        list.AddColumn("Server");
        foreach (var name in new[] { "alpha", "beta", "gamma" })
            list.AddRow(name);
        var selected = new List<int>();
        var activated = new List<int>();
        list.SelectionChanged += (_, index, _) => selected.Add(index);
        list.ItemActivated += (_, index, _) => activated.Add(index);

        // Press, release and press on the same row (y = 90) select index 1 and activate it as a
        // double click. Down moves the selection to index 2, and Enter activates it, which gives
        // [1, 2] for both lists.
        Frame(list, 50, 90, MouseButton.Left);
        Frame(list, 50, 90);
        Frame(list, 50, 90, MouseButton.Left);
        Frame(list, Keys.Down);
        Frame(list, Keys.Enter);

        Assert.Equal(new[] { 1, 2 }, selected);
        Assert.Equal(new[] { 1, 2 }, activated);
    }

    [Fact]
    public void Slider_FollowsDragUntilRelease_AndKeysStep_RaisingValueChanged()
    {
        var slider = new Slider();
        var values = new List<float>();
        slider.ValueChanged += (_, value) => values.Add(value);

        // Pressing at x = 130 sets 0.5 and dragging to x = 67 with the button held sets 0.25.
        // Releasing raises nothing, and moving to x = 200 with no button changes nothing. Left
        // steps down to 0.24, so exactly three values are expected.
        Frame(slider, 130, 18, MouseButton.Left);
        Frame(slider, 67, 18, MouseButton.Left);
        Frame(slider, 67, 18);
        Frame(slider, 200, 18);
        Frame(slider, Keys.Left);

        Assert.Equal(new[] { 0.5f, 0.25f, 0.24f }, values, new FloatComparer());
    }

    [Fact]
    public void Notification_Appears_RunsButtonActionOncePerGamepadPress_ExpiresAndClears()
    {
        // The toast is shown after the prompt and is expected first in Notifications. Prompt's
        // OnClosed shows Follow, and Follow's OnClosed shows another message, which lets the test
        // check what happens to notifications opened from close callbacks.
        var notifications = new NotificationComponent();
        var clicks = 0;
        var closed = new List<string>();
        notifications.NotificationClosed += message => closed.Add(message.Title);
        var prompt = new NotificationMessage { Title = "Restart", AutoDismiss = false };
        prompt.AddButton("Restart", _ => clicks++, closeAfterClick: true);
        var follow = new NotificationMessage { Title = "Follow", AutoDismiss = false };
        prompt.OnClosed = _ => notifications.Show(follow);
        follow.OnClosed = _ => notifications.Show("Queued", "Shown while clearing.");
        notifications.Show(prompt);
        var toast = notifications.Show("Saved", "Settings saved.", durationSeconds: 0.5f);
        Assert.Equal(new[] { toast, prompt }, notifications.Notifications);

        var time = new GameTime();
        // The GameTime is advanced once, and the same instance is passed to every Update in this
        // test.
        time.Advance(0.05f);
        notifications.Update(time);
        // A is held for three updates, and the button action must run only once.
        controller.IsConnected = true;
        controller.buttons[(int)ControllerButton.A] = true;
        for (var frame = 0; frame < 3; frame++)
            notifications.Update(time);
        controller.buttons[(int)ControllerButton.A] = false;
        Assert.Equal(1, clicks);

        // Updates until only one notification is left, with 60 updates as a cap. The prompt closed
        // through its button and the toast expired, in that order, and the Follow shown from the
        // prompt's OnClosed remains.
        for (var frame = 0; frame < 60 && notifications.Notifications.Count > 1; frame++)
            notifications.Update(time);

        Assert.Equal(new[] { follow }, notifications.Notifications);
        Assert.Equal(new[] { "Restart", "Saved" }, closed);
        Assert.Equal(1, clicks);

        // Clearing immediately closes Follow and reports it. The message that Follow's OnClosed
        // shows during the clear is not left in the list.
        notifications.Clear(immediate: true);
        Assert.Empty(notifications.Notifications);
        Assert.Equal(new[] { "Restart", "Saved", "Follow" }, closed);
    }

    [Fact]
    public void Notification_TakesALeftPressInsideIt_FromTheScreensBeneath_AndLeavesOneOutside()
    {
        var notifications = new NotificationComponent { Size = new Point(800, 600) };
        notifications.Show(new NotificationMessage { Title = "Credits", AutoDismiss = false, Anchor = NotificationAnchor.Center });
        var time = new GameTime();
        time.Advance(0.05f);
        // Ten updates let the centered notification appear before the mouse is tested against it.
        for (var frame = 0; frame < 10; frame++)
            notifications.Update(time);
        // Uses the real window's size when a window exists, otherwise the component's 800×600, so
        // the click lands on the centered notification.
        var size = Game.window is { } window ? new Point((int)window.Size.X, (int)window.Size.Y) : notifications.Size;

        Frame(null, size.X / 2, size.Y / 2, MouseButton.Left);
        notifications.Update(time);
        // The update claimed the left press inside the notification, so a plain query reports it
        // up, while a query with read: true still sees the raw button.
        Assert.False(mouse.IsButtonDown(MouseButton.Left));
        Assert.True(mouse.IsButtonDown(MouseButton.Left, read: true));

        // The button is released off-screen first, so the next frame is a fresh press at (1, 1),
        // outside the notification, which must stay visible to callers.
        Frame(null, -50, -50);
        Frame(null, 1, 1, MouseButton.Left);
        notifications.Update(time);
        Assert.True(mouse.IsButtonDown(MouseButton.Left));
    }

    /// <summary>
    /// Treats floats within 0.001 as equal. GetHashCode returns a constant so that values counted
    /// equal never hash apart.
    /// </summary>
    private sealed class FloatComparer : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => MathF.Abs(a - b) < 0.001f;
        public int GetHashCode(float value) => 0;
    }
}
