namespace SFML.Game.Framework.Scene.UI;


/// <summary>
/// Represents a method that responds to keyboard input for <see cref="ControlBase"/>.
/// </summary>
/// <param name="e">Keyboard event data.</param>
public delegate void KeyEventHandler(ControlKeyEventArgs e);
