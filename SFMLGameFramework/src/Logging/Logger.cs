namespace SFML.Game.Framework.Logging;

/// <summary>
/// Writes timestamped log entries to the console.
/// </summary>
public class Logger
{
    private readonly object sync = new();

    /// <summary>
    /// Gets the name of the logger.
    /// </summary>
    public string Name { get; }

    internal Logger(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Writes an informational entry.
    /// </summary>
    /// <param name="message">The message to write.</param>
    /// <param name="sender">The object that writes the entry.</param>
    public void Write(string message, object sender) => Write(message, EntryType.Information, sender);

    /// <summary>
    /// Writes an entry of the given severity.
    /// </summary>
    /// <param name="message">The message to write.</param>
    /// <param name="type">The severity of the entry.</param>
    /// <param name="sender">The object that writes the entry.</param>
    public void Write(string message, EntryType type, object sender)
    {
        string line = Format(message, type, sender);
        // Formatting happens outside the lock; the lock only keeps concurrent lines from
        // interleaving.
        lock (sync)
        {
            // Informational entries go to standard output, every other severity to standard error.
            if (type == EntryType.Information)
                Console.WriteLine(line);
            else
                Console.Error.WriteLine(line);
        }
    }

    internal string Format(string message, EntryType type, object sender)
    {
        // A string sender is used as given, a Type by its name, any other object by its runtime
        // type name, and null as "?".
        string source = sender as string ?? (sender as Type)?.Name ?? sender?.GetType().Name ?? "?";
        // The timestamp is local time with milliseconds.
        return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{type}] [{Name}] {source}: {message}";
    }
}
