namespace SFML.Game.Framework.Networking;

/// <summary>
/// Describes the shared token that game connectors and game hosts must exchange to start a connection.
/// </summary>
public static class DirectoryAuth
{
    /// <summary>
    /// The shared token that game hosts use to identify whether a connector is allowed to talk to the directory.
    /// </summary>
    public const string SharedToken =
        "YOUR_SHARED_TOKEN";
}
