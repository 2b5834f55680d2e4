namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Represents a method that responds to tab control selection changes.
/// </summary>
/// <param name="sender">The tab control that raised the event.</param>
/// <param name="selectedIndex">The selected tab index.</param>
/// <param name="selectedText">The selected tab text.</param>
public delegate void TabControlChangedEventHandler(TabControl sender, int selectedIndex, string selectedText);
