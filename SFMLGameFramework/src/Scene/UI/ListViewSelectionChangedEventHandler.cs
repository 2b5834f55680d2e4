namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to selection changes in a list view.
/// </summary>
/// <param name="sender">The list view that raised the event.</param>
/// <param name="selectedIndex">The index of the selected row.</param>
/// <param name="row">The selected row instance.</param>
public delegate void ListViewSelectionChangedEventHandler(ListView sender, int selectedIndex, ListViewRow row);
