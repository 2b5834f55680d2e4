namespace SFML.Game.Framework.Networking;

/// <summary>
/// A server directory (master server) found on the network.
/// </summary>
public sealed class MasterServerEndpoint
{
    /// <summary>
    /// The host name or address of the directory.
    /// </summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// The TCP port of the directory.
    /// </summary>
    public int Port { get; set; }
}
