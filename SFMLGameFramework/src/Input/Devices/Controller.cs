using global::SFML.Window;

namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// The first connected gamepad, sampled once per frame (Xbox button order, axes from -1 to 1).
/// </summary>
public sealed class Controller
{
    /// <summary>
    /// Axis readings are scaled to -1..1, so triggers and the D-pad count as pressed past 0.5.
    /// </summary>
    private const float PressThreshold = 0.5f;
    /// <summary>
    /// Values after RStick are answered from axes or as aliases in IsButtonDown, so this array
    /// stops at RStick.
    /// </summary>
    internal readonly bool[] buttons = new bool[(int)ControllerButton.RStick + 1];
    internal readonly float[] axes = new float[(int)Joystick.Axis.PovY + 1];

    /// <summary>
    /// Gets a value indicating whether a gamepad is connected.
    /// </summary>
    public bool IsConnected { get; internal set; }

    /// <summary>
    /// Gets whether a button is held. Triggers and the D-pad count as held past half way.
    /// </summary>
    public bool IsButtonDown(ControllerButton button) => button switch
    {
        ControllerButton.PrimaryConfirm => buttons[(int)ControllerButton.A],
        ControllerButton.PrimaryBack => buttons[(int)ControllerButton.B],
        ControllerButton.PrimarySecondary => buttons[(int)ControllerButton.Y],
        ControllerButton.LTrigger => axes[(int)Joystick.Axis.Z] > PressThreshold,
        ControllerButton.RTrigger => axes[(int)Joystick.Axis.R] > PressThreshold,
        ControllerButton.DPadRight => axes[(int)Joystick.Axis.PovX] > PressThreshold,
        ControllerButton.Dpad => MathF.Abs(axes[(int)Joystick.Axis.PovX]) > PressThreshold ||
                                 MathF.Abs(axes[(int)Joystick.Axis.PovY]) > PressThreshold,
        _ => buttons[(int)button]
    };

    /// <summary>
    /// Gets the position of an axis, from -1 to 1.
    /// </summary>
    public float GetAxisNormalized(ControllerAxis axis) => axes[(int)(axis switch
    {
        ControllerAxis.X => Joystick.Axis.X,
        ControllerAxis.Y => Joystick.Axis.Y,
        ControllerAxis.PovX => Joystick.Axis.PovX,
        _ => Joystick.Axis.PovY
    })];

    internal void Update()
    {
        // SFML's joystick state is refreshed here before it is read.
        Joystick.Update();
        uint index = 0;
        // Picks the lowest connected index; with none, index ends equal to Joystick.Count.
        while (index < Joystick.Count && !Joystick.IsConnected(index))
            index++;

        IsConnected = index < Joystick.Count;
        for (uint b = 0; b < buttons.Length; b++)
            buttons[b] = IsConnected && Joystick.IsButtonPressed(index, b);
        for (int a = 0; a < axes.Length; a++)
            axes[a] = IsConnected ? Math.Clamp(Joystick.GetAxisPosition(index, (Joystick.Axis)a) / 100f, -1f, 1f) : 0f;
    }
}
