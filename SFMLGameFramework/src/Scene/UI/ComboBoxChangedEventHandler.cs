namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to combo-box selection changes.
/// </summary>
/// <param name="sender">The combo box that raised the event.</param>
/// <param name="selectedIndex">The selected item index.</param>
/// <param name="selectedItem">The selected item value.</param>
public delegate void ComboBoxChangedEventHandler(ComboBox sender, int selectedIndex, ComboBoxItem selectedItem);
