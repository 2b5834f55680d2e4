/*
 * Reads and writes INI-style settings. The constructor parses an existing file into ordered
 * sections of name/value items. Add, Set and the indexer edit them, the typed getters read them
 * with defaults, and Save writes everything back. Lines before any [Header] go to the General
 * section, and headers and names match ignoring case. Comments after " #" or " ;" are kept on
 * their item and written back, while full-line comments are dropped when reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SFML.Game.Framework.Parsers
{
    public class ConfigFile
    {
        public const string DefaultSectionHeader = "General";

        public IReadOnlyList<ConfigSection> Sections => sections;
        private readonly List<ConfigSection> sections = new List<ConfigSection>();
        /// <summary>
        /// Target of Save; empty when built without a path, in which case Save does nothing until
        /// SaveAs supplies one.
        /// </summary>
        private string fileName = string.Empty;

        public ConfigFile(string fileName)
        {
            this.fileName = fileName ?? string.Empty;

            // A blank or missing path gives an empty config; sections are then created as values
            // are set.
            if (string.IsNullOrWhiteSpace(this.fileName) || !File.Exists(this.fileName))
                return;

            Parse(File.ReadAllLines(this.fileName));
        }

        // Add(name, value) => General/Name
        public void Add(string name, string value)
        {
            Set(DefaultSectionHeader, name, value);
        }

        // Add(sectionHeader, name, value)
        public void Add(string sectionHeader, string name, string value)
        {
            Set(sectionHeader, name, value);
        }

        // Add(ConfigSection) replaces the items of that section
        public void Add(ConfigSection section)
        {
            // Sections without a header are ignored; the items are copied to a list before Clear,
            // so passing the very section already held here still keeps its items.
            if (section == null || string.IsNullOrWhiteSpace(section.Header))
                return;

            ConfigSection target = EnsureSection(section.Header);
            List<ConfigSectionItem> items = section.Items.ToList();

            target.Items.Clear();

            foreach (ConfigSectionItem item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Name))
                    continue;

                // Each item is copied with trimmed name and comment, so later edits to the passed
                // section do not affect this config.
                target.Items.Add(new ConfigSectionItem
                {
                    Name = item.Name.Trim(),
                    Value = item.Value ?? string.Empty,
                    Comment = item.Comment == null || string.IsNullOrWhiteSpace(item.Comment.Text)
                        ? null
                        : new ConfigSectionComment(item.Comment.Text.Trim())
                });
            }
        }

        // Set(name, value) => General/Name
        public void Set(string name, string value)
        {
            Set(DefaultSectionHeader, name, value, null);
        }

        // Set(sectionHeader, name, value)
        public void Set(string sectionHeader, string name, string value)
        {
            Set(sectionHeader, name, value, null);
        }

        // Set with comment preservation
        public void Set(string sectionHeader, string name, string value, string commentText)
        {
            // Blank names are ignored and a missing section is created; the lookup ignores case,
            // so Set("Video", "width", ...) updates an existing "Width" item and keeps its
            // spelling.
            if (string.IsNullOrWhiteSpace(name))
                return;

            ConfigSection section = EnsureSection(sectionHeader);

            ConfigSectionItem existing = section.Items
                .FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                section.Items.Add(new ConfigSectionItem
                {
                    Name = name.Trim(),
                    Value = value ?? string.Empty,
                    Comment = string.IsNullOrWhiteSpace(commentText) ? null : new ConfigSectionComment(commentText.Trim())
                });

                return;
            }

            existing.Value = value ?? string.Empty;

            // Only replace comment when explicitly provided
            if (commentText != null)
            {
                // Whitespace-only text removes the existing comment, while null, as passed by the
                // shorter overloads, keeps it.
                existing.Comment = string.IsNullOrWhiteSpace(commentText)
                    ? null
                    : new ConfigSectionComment(commentText.Trim());
            }
        }

        // this[name] = item => General/Name = item.Value
        public ConfigSectionItem this[string name]
        {
            // The getter searches every section in order and returns the first match, while the
            // setter writes to General, so a same-named item in a section listed before General is
            // what the getter returns.
            get => GetItem(name);
            set
            {
                if (value == null)
                    return;

                Set(DefaultSectionHeader, name, value.Value, value.Comment?.Text);
            }
        }

        public bool Contains(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Matches the name in any section, ignoring case.
            return sections.Any(s => s.Items.Any(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
        }

        public bool Contains(string sectionHeader, string name)
        {
            return GetItem(sectionHeader, name) != null;
        }

        public string GetString(string name, string defaultValue = "")
        {
            ConfigSectionItem item = GetItem(name);

            // Missing items and blank values both yield defaultValue; found values come back
            // trimmed.
            if (item == null || string.IsNullOrWhiteSpace(item.Value))
                return defaultValue;

            return item.Value.Trim();
        }

        public string GetString(string sectionHeader, string name, string defaultValue = "")
        {
            ConfigSectionItem item = GetItem(sectionHeader, name);

            if (item == null || string.IsNullOrWhiteSpace(item.Value))
                return defaultValue;

            return item.Value.Trim();
        }

        public int GetInt(string name, int defaultValue = 0)
        {
            // Goes through GetString, so a missing item, a blank value and unparsable text all
            // return defaultValue.
            return ParseIntOrDefault(GetString(name), defaultValue);
        }

        public int GetInt(string sectionHeader, string name, int defaultValue = 0)
        {
            return ParseIntOrDefault(GetString(sectionHeader, name, string.Empty), defaultValue);
        }

        public float GetFloat(string name, float defaultValue = 0f)
        {
            return ParseFloatOrDefault(GetString(name), defaultValue);
        }

        public float GetFloat(string sectionHeader, string name, float defaultValue = 0f)
        {
            return ParseFloatOrDefault(GetString(sectionHeader, name, string.Empty), defaultValue);
        }

        public bool GetBool(string name, bool defaultValue = false)
        {
            return ParseBoolOrDefault(GetString(name), defaultValue);
        }

        public bool GetBool(string sectionHeader, string name, bool defaultValue = false)
        {
            return ParseBoolOrDefault(GetString(sectionHeader, name, string.Empty), defaultValue);
        }

        public ConfigSection? GetSection(string header)
        {
            // Blank headers map to General and comparison ignores case, e.g. " video " finds
            // [Video].
            return sections.FirstOrDefault(s => s.Header.Equals(NormalizeSectionHeader(header), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the existing section or appends a new one, so section order in the saved file
        /// follows first use.
        /// </summary>
        public ConfigSection EnsureSection(string header)
        {
            string normalized = NormalizeSectionHeader(header);

            ConfigSection? existing = sections.FirstOrDefault(s => s.Header.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            ConfigSection created = new ConfigSection
            {
                Header = normalized
            };

            sections.Add(created);
            return created;
        }

        /// <summary>
        /// Sections are searched in list order, so the first section holding the name wins.
        /// </summary>
        public ConfigSectionItem? GetItem(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            foreach (ConfigSection section in sections)
            {
                ConfigSectionItem? item = section.Items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (item != null)
                    return item;
            }

            return null;
        }

        public ConfigSectionItem? GetItem(string sectionHeader, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            ConfigSection? section = GetSection(sectionHeader);
            if (section == null)
                return null;

            return section.Items.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void Clear()
        {
            // Removes General as well; a Save afterwards writes only an empty [General] header.
            sections.Clear();
        }

        public void Save()
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            string? folder = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Rewrites the whole file from memory, so full-line comments from the original file,
            // already discarded by Parse, are not written.
            File.WriteAllLines(fileName, BuildLines());
        }

        public void SaveAs(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            // The new path also becomes the target of later Save calls.
            this.fileName = fileName;
            Save();
        }

        private void Parse(IEnumerable<string> lines)
        {
            // Keys before the first header go to General, which also makes General the first
            // section of a parsed file.
            ConfigSection currentSection = EnsureSection(DefaultSectionHeader);

            foreach (string rawLine in lines)
            {
                // The trimmed copy serves the blank, comment and header checks; the key/value
                // split below works on rawLine and trims each part.
                string line = rawLine?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                if (IsCommentLine(line))
                    continue;

                // Section header support: [Section]
                if (TryParseSectionHeader(line, out string sectionHeader))
                {
                    currentSection = EnsureSection(sectionHeader);
                    continue;
                }

                // Key/value support:
                // Key = Value
                // Key = Value  # comment
                int idx = rawLine.IndexOf('=');

                // Lines with no '=' or starting with it are skipped, e.g. "=5" has no name.
                if (idx <= 0)
                    continue;

                string name = rawLine.Substring(0, idx).Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                string rightSide = rawLine.Substring(idx + 1).Trim();
                SplitInlineComment(rightSide, out string value, out string? commentText);
                // Undoes the escaping BuildLines applies, so a value saved as "a \# b" reads back
                // as "a # b".
                value = value.Replace(" \\#", " #").Replace(" \\;", " ;");

                // Going through Set means a repeated key in one section overwrites the earlier
                // value, and a repeated [Header] continues the existing section.
                Set(currentSection.Header, name, value, commentText);
            }
        }

        private IEnumerable<string> BuildLines()
        {
            List<string> lines = new List<string>();
            bool wroteSection = false;

            foreach (ConfigSection section in sections)
            {
                // If header is empty, skip.
                if (string.IsNullOrWhiteSpace(section.Header))
                    continue;

                // A blank line goes between sections but not before the first.
                if (wroteSection)
                    lines.Add(string.Empty);

                lines.Add("[" + section.Header + "]");

                foreach (ConfigSectionItem item in section.Items)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Name))
                        continue;

                    // " #" and " ;" inside a value are written as " \#" and " \;" so that reading does not take them for a comment.
                    string entry = item.Name + " = " + (item.Value ?? string.Empty).Replace(" #", " \\#").Replace(" ;", " \\;");

                    // Comments are written after " # " even when they were read after " ;".
                    if (item.Comment != null && !string.IsNullOrWhiteSpace(item.Comment.Text))
                        entry += "  # " + item.Comment.Text.Trim();

                    lines.Add(entry);
                }

                wroteSection = true;
            }

            if (!wroteSection)
            {
                // Fallback so file is always valid
                lines.Add("[" + DefaultSectionHeader + "]");
            }

            return lines;
        }

        private static bool IsCommentLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return true;

            // "//" marks a comment only at the start of a line; inside values it has no special
            // meaning.
            return line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("//");
        }

        private static bool TryParseSectionHeader(string line, out string sectionHeader)
        {
            sectionHeader = string.Empty;

            if (string.IsNullOrWhiteSpace(line))
                return false;

            // Needs at least three characters, so "[]" is rejected; "[ ]" passes here but fails on
            // its blank inner text.
            if (line.Length < 3)
                return false;

            if (!line.StartsWith("[") || !line.EndsWith("]"))
                return false;

            string inner = line.Substring(1, line.Length - 2).Trim();

            if (string.IsNullOrWhiteSpace(inner))
                return false;

            sectionHeader = inner;
            return true;
        }

        /// <summary>
        /// Cuts at the first " #" or " ;"; the space is required, so "a#b" stays one value. E.g.
        /// "800  # width ; px" gives value "800" and comment "width ; px".
        /// </summary>
        private static void SplitInlineComment(string rawValue, out string value, out string? comment)
        {
            value = rawValue?.Trim() ?? string.Empty;
            comment = null;

            if (string.IsNullOrWhiteSpace(value))
                return;

            // Supports both:
            // Value  # comment
            // Value  ; comment
            int hash = value.IndexOf(" #", StringComparison.Ordinal);
            int semi = value.IndexOf(" ;", StringComparison.Ordinal);

            int cut;

            // With only one marker found, the other index is -1 and Max picks the found one; with
            // neither, cut stays -1.
            if (hash >= 0 && semi >= 0)
                cut = Math.Min(hash, semi);
            else
                cut = Math.Max(hash, semi);

            if (cut < 0)
                return;

            string left = value.Substring(0, cut).TrimEnd();
            string right = value.Substring(cut + 2).Trim();

            value = left;
            comment = string.IsNullOrWhiteSpace(right) ? null : right;
        }

        private static string NormalizeSectionHeader(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
                return DefaultSectionHeader;

            return header.Trim();
        }

        private static int ParseIntOrDefault(string text, int fallback)
        {
            // Invariant culture is tried first so files parse the same on every machine; the
            // current culture is only a fallback.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int a))
                return a;

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int b))
                return b;

            return fallback;
        }

        private static float ParseFloatOrDefault(string text, float fallback)
        {
            // E.g. "1,5" fails invariant parsing under NumberStyles.Float and then parses as 1.5
            // under a culture that uses a decimal comma.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
                return a;

            if (float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out float b))
                return b;

            return fallback;
        }

        private static bool ParseBoolOrDefault(string value, bool defaultValue)
        {
            // bool.TryParse accepts "true" and "false" in any case; yes/no, on/off, y/n and 1/0
            // are mapped below, and anything else returns defaultValue.
            if (bool.TryParse(value, out bool b))
                return b;

            string raw = (value ?? string.Empty).Trim().ToLowerInvariant();

            return raw switch
            {
                "yes" or "on" or "1" or "y" => true,
                "no" or "off" or "0" or "n" => false,
                _ => defaultValue
            };
        }
    }
}
