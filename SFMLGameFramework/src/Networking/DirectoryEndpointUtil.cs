namespace SFML.Game.Framework.Networking;

/// <summary>
/// Tells web (HTTP) directory endpoints from plain TCP directory hosts.
/// </summary>
public static class DirectoryEndpointUtil
{
    /// <summary>
    /// True when the endpoint is an HTTP(S) URL or names a .php script.
    /// </summary>
    public static bool IsWebDirectoryEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        string value = endpoint.Trim();
        // ".php" anywhere counts, so "host/list.php" is a web endpoint even without a scheme.
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(".php", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the endpoint as an absolute URL of the directory script: adds "http://" when no scheme is given and "/api.php" when no path is given.
    /// </summary>
    public static string Normalize(string endpoint)
    {
        string value = endpoint.Trim();
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "http://" + value;
        }

        // The Uri constructor throws for text that still does not form an absolute URI.
        Uri uri = new(value);
        if (uri.AbsolutePath == "/" && string.IsNullOrEmpty(uri.Query))
        {
            // Trimming keeps a trailing slash from doubling.
            value = value.TrimEnd('/') + "/api.php";
        }

        return value;
    }
}
