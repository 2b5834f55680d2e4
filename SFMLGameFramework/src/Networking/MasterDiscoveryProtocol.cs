/*
 * Holds two constant strings: a discovery message and a response prefix.
 */
namespace SFML.Game.Framework.Networking;

internal static class MasterDiscoveryProtocol
{
    public const string DiscoverMessage = "SGF_MASTER_DISCOVERY_V1";
    public const string ResponsePrefix = "SGF_MASTER_HERE_V1";
}
