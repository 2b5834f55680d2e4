namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to ToggleSwitch value changes.
/// </summary>
/// <param name="sender">The ToggleSwitch that raised the event.</param>
/// <param name="value">The new ToggleSwitch value.</param>
public delegate void ToggleSwitchChangedEventHandler(ToggleSwitch sender, bool value);
