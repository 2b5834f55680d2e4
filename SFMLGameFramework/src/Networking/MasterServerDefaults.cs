/*
 * Resolves the server endpoints a client uses. Each getter first checks its own environment
 * variable and, when that is unset or blank, falls back to a base address built from the embedded
 * constant. The directory and account endpoints append fixed script names to that base. The list
 * endpoint adds an action=list query to whatever the directory endpoint resolved to.
 */
using System;
using System.Text;

namespace SFML.Game.Framework.Networking
{
    public static class MasterServerDefaults
    {
        // Encoded base keeps raw master URL out of plain client config.
        private const string EncodedMasterBase = "QUcxTXlvSmF1eW9iQUJVT0pCQVhLWW0wT3ZrY2tmUXFVaHBNfiVtUE4yT1ZWfmJNMWVwZDB1bE9ZcVdPUHBBMFNmJUlGQiNgM3NjcGE0dSpWaDFZcGJOQlV0cFlrMUwwMjRCUG1wdiF1OE51Rko4Z0t8JFRuMkplSTk+Uy1uRUU0DSkwNERJSiMqV3VmJXpBb1Q0VSR9SzBHfjF+QU8pcmllS1l4d0xZcmppODd8YkloTUYpLjNzdmtgf3F0ciU3X3FLKU9zVX1UJWFFdnFFczYpU183JE02VU9YSlAkOH1Re3NDRmtEQk1uMWJ5eCskVjcxfWxsTjJrNmROfiNlbTJjST1pcjA2T0g3ODJXWFFfTEhvO18zJCNEMWgpJFR3TDM8TGt0I215Wz93cGEqV31mcVBmV3RLIzZOI0syVVI@SkhWdkpiVlQzRmJQQ0dVWkxJZjxoX31AZ2pVIStOaXx9VjIkMkpqVzZ7UCY7Ym9qQ2RQIyMrSENlKSstWWApKm90dkNgQndjXzQkMT9MJY0=";

        public static string GetMasterBaseUrl()
        {
            // Optional override first
            string? fromEnv = Environment.GetEnvironmentVariable("ABSORB_MASTER_BASE_URL");
            if (!string.IsNullOrWhiteSpace(fromEnv))
                return fromEnv.Trim().TrimEnd('/');

            // Without an override, the base is the UTF-8 text of the Base64 constant; unlike the
            // override branch it is not trimmed here, so callers strip trailing slashes
            // themselves.
            return Encoding.UTF8.GetString(Convert.FromBase64String(EncodedMasterBase));
        }

        public static string GetDirectoryEndpoint()
        {
            string? fromEnv = Environment.GetEnvironmentVariable("ABSORB_DIRECTORY_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(fromEnv))
                return fromEnv.Trim();

            return GetMasterBaseUrl().TrimEnd('/') + "/api.php";
        }

        public static string GetAccountEndpoint()
        {
            string? fromEnv = Environment.GetEnvironmentVariable("ABSORB_ACCOUNT_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(fromEnv))
                return fromEnv.Trim();

            return GetMasterBaseUrl().TrimEnd('/') + "/account.php";
        }

        public static string GetDirectoryListEndpoint()
        {
            string endpoint = GetDirectoryEndpoint();

            // Chooses the separator so an override that already has a query, e.g. "x/api.php?k=1",
            // becomes "x/api.php?k=1&action=list" rather than gaining a second '?'.
            if (endpoint.Contains('?', StringComparison.Ordinal))
                return endpoint + "&action=list";

            return endpoint + "?action=list";
        }
    }
}
