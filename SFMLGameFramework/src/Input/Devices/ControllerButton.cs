namespace SFML.Game.Framework.Input.Devices;

/// <summary>
/// Identifies a gamepad button (Xbox layout). <see cref="Dpad"/> is any direction of the D-pad;
/// the Primary values name the buttons menus use for confirm (A), back (B) and the secondary action (Y).
/// </summary>
public enum ControllerButton
{
    /// <summary>
    /// A through RStick must keep SFML's button numbers, since Controller reads buttons by these
    /// values.
    /// </summary>
    A,
    B,
    X,
    Y,
    LBumper,
    RBumper,
    Back,
    Start,
    Guide,
    LStick,
    RStick,
    LTrigger,
    RTrigger,
    DPadRight,
    Dpad,
    PrimaryConfirm,
    PrimaryBack,
    PrimarySecondary,
}
