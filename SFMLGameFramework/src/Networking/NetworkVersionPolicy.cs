/*
 * Decides whether a peer's version string meets a fixed minimum, and builds the text shown when it
 * does not.
 */
using System;
using SFML.Game.Framework.Update;

namespace SFML.Game.Framework.Networking
{
    public static class NetworkVersionPolicy
    {
        public const string MinimumSupportedVersion = "1.2.2.0";

        public static bool IsCompatible(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return false;

            // Blank versions already failed above; otherwise the trimmed text is compared with the
            // minimum, and a result of zero or more counts as compatible.
            return RuntimeVersionUtil.CompareVersions(version.Trim(), MinimumSupportedVersion) >= 0;
        }

        public static string BuildRejectedVersionMessage(string version)
        {
            string shown = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
            return $"Incompatible version ({shown}). Minimum required: {MinimumSupportedVersion}.";
        }
    }
}
