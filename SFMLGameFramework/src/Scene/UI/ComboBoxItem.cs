namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// An entry of a <see cref="ComboBox"/>: the text shown and the value it stands for.
/// </summary>
public class ComboBoxItem
{
    /// <summary>
    /// Gets the text shown for the entry.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Gets the value the entry stands for.
    /// </summary>
    public object? Value { get; }

    /// <summary>
    /// Initializes a new entry.
    /// </summary>
    public ComboBoxItem(string text, object? value)
    {
        // A null text is stored as an empty string, so Text is never null; Value may be null.
        Text = text ?? string.Empty;
        Value = value;
    }
}
