namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to text box value changes.
/// </summary>
/// <param name="sender">The text box that raised the event.</param>
/// <param name="value">The new text value.</param>
public delegate void TextBoxChangedEventHandler(TextBox sender, string value);
