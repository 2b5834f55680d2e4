namespace SFML.Game.Framework.Parsers
{
    /// <summary>
    /// A named section of a <see cref="ConfigFile"/> and its items.
    /// </summary>
    public class ConfigSection
    {
        public string Header { get; set; } = string.Empty;
        /// <summary>
        /// The list reference is fixed; items are added to and removed from it, never replaced.
        /// </summary>
        public List<ConfigSectionItem> Items { get; } = new List<ConfigSectionItem>();
    }
}
