/*
 * Declares a parameterless void callback type for control events.
 */
namespace SFML.Game.Framework.Scene.UI;
public delegate void ControlEventHandler();
