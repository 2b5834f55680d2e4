namespace SFML.Game.Framework.Parsers
{
    /// <summary>
    /// A name/value entry of a <see cref="ConfigSection"/> with an optional inline comment.
    /// </summary>
    public class ConfigSectionItem
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// Null when the item has no inline comment.
        /// </summary>
        public ConfigSectionComment? Comment { get; set; }
    }
}
