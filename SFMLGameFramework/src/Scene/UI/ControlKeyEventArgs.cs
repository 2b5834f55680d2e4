/*
 * Event data for a key event: the sending control and key.
 */
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Scene.UI;

public record ControlKeyEventArgs(ControlBase Sender, Keys Key);
