namespace SFML.Game.Framework.Logging
{
    /// <summary>
    /// Represents the structural format of a log entry.
    /// </summary>
    /// <remarks>
    /// Verbosity levels define how much information is included when generating a log entry.
    /// These levels are intended to be cumulative, such that higher verbosity includes all information
    /// from lower levels plus additional detail.
    /// </remarks>
    public enum VerboseType
    {
        /// <summary>
        /// Simple is 0, so an unset verbosity is Simple. EntryType below starts with Warning at 0,
        /// so an unset entry type reads Warning.
        /// </summary>
        Simple,
        Detailed
    }

    /// <summary>
    /// Represents the severity level associated with a log entry.
    /// Each level is cumulative and includes all lower severities.
    /// </summary>
    public enum EntryType
    {
        /// <summary>
        /// Represents an error that requires attention, but the system may continue operating.
        /// </summary>
        Warning,


        /// <summary>
        /// Represents a critical failure that may prevent further execution or require immediate shutdown.
        /// </summary>
        Fatel,

        /// <summary>
        /// Represents a critical failure that may prevent further execution or require immediate shutdown.
        /// </summary>
        Critical,

        /// <summary>
        /// Represents general informational messages, such as system status or state changes.
        /// </summary>
        Information,
        
    }
}
