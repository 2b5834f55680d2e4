/*
 * Event data for a mouse event: sender, pointer position and button.
 */
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Scene.UI;

public record ControlMouseEventArgs(ControlBase Sender, Point Position, MouseButton Button);
