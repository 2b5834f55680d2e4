namespace SFML.Game.Framework.Logging;

/// <summary>
/// Records unhandled exceptions of the process in a log file.
/// </summary>
public static class GlobalExceptionLogger
{
    private static readonly object sync = new();
    private static Func<Logger>? loggerProvider;
    private static Func<string>? logFilePathProvider;
    private static Type? owner;
    private static bool hooked;

    /// <summary>
    /// Registers the handler for unhandled exceptions.
    /// </summary>
    /// <param name="loggerProvider">Supplies the logger the exception is reported to.</param>
    /// <param name="logFilePathProvider">Supplies the path of the file the exception is appended to.</param>
    /// <param name="owner">The type reported as the source of the entry.</param>
    public static void Register(Func<Logger> loggerProvider, Func<string> logFilePathProvider, Type owner)
    {
        lock (sync)
        {
            GlobalExceptionLogger.loggerProvider = loggerProvider;
            GlobalExceptionLogger.logFilePathProvider = logFilePathProvider;
            GlobalExceptionLogger.owner = owner;

            // A repeated Register replaces the providers but subscribes only once, so each
            // exception is logged once.
            if (hooked)
                return;

            // A thrown non-Exception object becomes null and logs with an empty exception text.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject as Exception);
            hooked = true;
        }
    }

    internal static void Log(Exception? exception)
    {
        lock (sync)
        {
            string message = $"Unhandled exception: {exception}";
            // Falls back to the "global" logger when no provider is registered.
            Logger logger = loggerProvider?.Invoke() ?? LogFactory.GetLogger("global");
            logger.Write(message, EntryType.Fatel, owner ?? typeof(GlobalExceptionLogger));

            // Only IO and permission failures are swallowed, so a broken log path cannot raise a
            // second exception inside the handler.
            try
            {
                string? path = logFilePathProvider?.Invoke();
                // A blank path skips the file and writes to the logger only.
                if (!string.IsNullOrWhiteSpace(path))
                    File.AppendAllText(path, logger.Format(message, EntryType.Fatel, owner ?? typeof(GlobalExceptionLogger)) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
