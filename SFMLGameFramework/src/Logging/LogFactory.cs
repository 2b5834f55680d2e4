using System.Collections.Concurrent;

namespace SFML.Game.Framework.Logging;

/// <summary>
/// Creates and hands out named loggers.
/// </summary>
public static class LogFactory
{
    /// <summary>
    /// Names compare case-insensitively, so "Net" and "net" share one logger.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Logger> loggers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the logger with the given name, or returns it when it already exists.
    /// </summary>
    public static Logger CreateLogger(string name) => loggers.GetOrAdd(name ?? string.Empty, n => new Logger(n));

    /// <summary>
    /// Gets the logger with the given name, creating it when needed.
    /// </summary>
    public static Logger GetLogger(string name) => CreateLogger(name);
}
