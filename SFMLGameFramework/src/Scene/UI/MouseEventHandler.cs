namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to pointer input for <see cref="ControlBase"/> instances.
/// </summary>
/// <param name="e">Pointer event data.</param>
public delegate void MouseEventHandler(ControlMouseEventArgs e);
