namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents the method that responds to item activation, such as pressing Enter.
/// </summary>
/// <param name="sender">The list view that raised the event.</param>
/// <param name="selectedIndex">The selected row index.</param>
/// <param name="row">The selected row instance.</param>
public delegate void ListViewItemActivatedEventHandler(ListView sender, int selectedIndex, ListViewRow row);
