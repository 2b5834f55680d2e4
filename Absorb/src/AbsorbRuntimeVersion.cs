/*
 * Exposes the client's version constants and passes server compatibility checks to the shared
 * network version policy.
 */
using SFML.Game.Framework.Networking;

namespace Absorb;

internal static class AbsorbRuntimeVersion
{
    public const string CurrentVersion = "1.2.2.0";
    public const string MinCompatibleVersion = NetworkVersionPolicy.MinimumSupportedVersion;

    public static bool IsServerCompatibleForPlay(string serverVersion) => NetworkVersionPolicy.IsCompatible(serverVersion);
}
