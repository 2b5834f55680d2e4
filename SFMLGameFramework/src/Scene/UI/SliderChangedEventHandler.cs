namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to slider value changes.
/// </summary>
/// <param name="sender">The slider that raised the event.</param>
/// <param name="value">The new slider value.</param>
public delegate void SliderChangedEventHandler(Slider sender, float value);
