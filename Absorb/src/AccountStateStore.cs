/*
 * Holds an account's username, token and client id plus two overlay toggles; strings default to
 * null, toggles to false.
 */
namespace Absorb.Networking;

internal sealed class AccountStateStore
{
    public string? AccountUsername { get; set; }
    public string? AccountToken { get; set; }
    public string? ClientUniqueId { get; set; }
    public bool EnableNetworkStatsOverlay { get; set; }
    public bool EnableFpsStatsOverlay { get; set; }
}
