namespace SFML.Game.Framework.Parsers
{
    /// <summary>
    /// The inline comment of a <see cref="ConfigSectionItem"/>.
    /// </summary>
    public class ConfigSectionComment
    {
        public string Text { get; }

        public ConfigSectionComment(string text)
        {
            // A null text becomes empty, so Text is never null.
            Text = text ?? string.Empty;
        }
    }
}
