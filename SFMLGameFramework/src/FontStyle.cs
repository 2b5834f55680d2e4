using System;

/// <summary>
/// Identifies the style flags applied to text.
/// </summary>
[Flags]
public enum FontStyle
{
    /// <summary>
    /// Flags combine with OR; for example, Bold | Italic is 3.
    /// </summary>
    Regular = 0,
    Bold = 1,
    Italic = 2,
    Underlined = 4,
    StrikeThrough = 8,
}
