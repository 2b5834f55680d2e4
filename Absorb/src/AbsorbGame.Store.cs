using SFML.Game.Framework;

namespace Absorb;

public sealed partial class AbsorbGame : Game
{
    public enum PowerUpKind
    {
        SpeedBoost,
        StartMassBoost,
        Teleport,
        CoinBoost2,
        CoinBoost6,
        CoinBoost8,
        CoinBoost10
    }

    public enum SkinEffect
    {
        None,
        Pulse,
        Orbit,
        Sparks,
        Ripple,
        Halo
    }

    internal sealed record SkinDefinition(string Id, string Name, int Cost, SkinShape Shape, Color Primary, Color Accent, SkinEffect Effect);

    internal readonly record struct PowerUpDefinition(string Id, string Name, int Cost, PowerUpKind Kind, string Description, TimeSpan Duration);

    private static readonly SkinDefinition[] SkinCatalog =
    [
        new(DefaultSkinId, "Classic", 0, SkinShape.Circle, new Color(86, 170, 232), new Color(40, 110, 180), SkinEffect.None),
        new("smiley", "Smiley", 120, SkinShape.Circle, new Color(255, 214, 64), new Color(196, 150, 20), SkinEffect.None),
        new("pig", "Pig", 160, SkinShape.Oval, new Color(246, 170, 190), new Color(206, 110, 138), SkinEffect.None),
        new("cat", "Cat", 180, SkinShape.Circle, new Color(242, 168, 96), new Color(180, 108, 48), SkinEffect.Pulse),
        new("dog", "Dog", 200, SkinShape.RoundedSquare, new Color(196, 150, 108), new Color(120, 86, 56), SkinEffect.None),
        new("fox", "Fox", 220, SkinShape.Teardrop, new Color(236, 124, 52), new Color(160, 72, 24), SkinEffect.Sparks),
        new("frog", "Frog", 240, SkinShape.Circle, new Color(120, 200, 90), new Color(60, 140, 50), SkinEffect.Ripple),
        new("owl", "Owl", 260, SkinShape.Oval, new Color(150, 120, 92), new Color(92, 70, 50), SkinEffect.Halo),
        new("bee", "Bee", 280, SkinShape.Oval, new Color(250, 206, 60), new Color(60, 50, 30), SkinEffect.Orbit),
        new("panda", "Panda", 300, SkinShape.Circle, new Color(244, 244, 246), new Color(40, 40, 46), SkinEffect.Halo),
        new("jelly", "Jelly", 320, SkinShape.Teardrop, new Color(190, 140, 240), new Color(130, 80, 200), SkinEffect.Ripple),
        new("ladybug", "Ladybug", 340, SkinShape.Circle, new Color(220, 50, 50), new Color(24, 24, 28), SkinEffect.Pulse),
        new("shark", "Shark", 360, SkinShape.Diamond, new Color(120, 150, 180), new Color(70, 96, 126), SkinEffect.Sparks),
        new("octopus", "Octopus", 380, SkinShape.Hexagon, new Color(170, 110, 210), new Color(110, 60, 150), SkinEffect.Orbit),
        new("spider", "Spider", 400, SkinShape.Hexagon, new Color(70, 60, 80), new Color(180, 40, 60), SkinEffect.Pulse)
    ];

    private static readonly PowerUpDefinition[] PowerUpCatalog =
    [
        new("speed_boost", "Speed Boost", 150, PowerUpKind.SpeedBoost, "Move faster for 10 minutes", TimeSpan.FromMinutes(10)),
        new("start_mass_boost", "Start Mass Boost", 200, PowerUpKind.StartMassBoost, "Spawn bigger for 10 minutes", TimeSpan.FromMinutes(10)),
        new("coin_boost_2", "Coin Booster x2", 100, PowerUpKind.CoinBoost2, "Double coin rewards for 30 minutes", TimeSpan.FromMinutes(30)),
        new("coin_boost_6", "Coin Booster x6", 400, PowerUpKind.CoinBoost6, "6x coin rewards for 30 minutes", TimeSpan.FromMinutes(30)),
        new("coin_boost_8", "Coin Booster x8", 600, PowerUpKind.CoinBoost8, "8x coin rewards for 30 minutes", TimeSpan.FromMinutes(30)),
        new("coin_boost_10", "Coin Booster x10", 900, PowerUpKind.CoinBoost10, "10x coin rewards for 30 minutes", TimeSpan.FromMinutes(30))
    ];

    internal IReadOnlyList<SkinDefinition> GetSkinCatalog() => SkinCatalog;

    internal IReadOnlyList<PowerUpDefinition> GetPowerUpCatalog() => PowerUpCatalog;

    /// <summary>
    /// Surrounding whitespace and letter case are ignored. An id that matches no entry returns
    /// null. Ids must stay unique because only the first match is returned.
    /// </summary>
    private static SkinDefinition? FindSkin(string? id) =>
        Array.Find(SkinCatalog, s => string.Equals(s.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The default skin counts as owned even when it is absent from the owned list. Unlike
    /// FindSkin, this does not trim the id, so callers pass a catalog Id.
    /// </summary>
    public bool IsSkinOwned(string id) =>
        string.Equals(id, DefaultSkinId, StringComparison.OrdinalIgnoreCase) ||
        clientSettings.AccountOwnedSkins.Any(s => string.Equals(s, id, StringComparison.OrdinalIgnoreCase));

    public bool IsSkinEquipped(string id) => string.Equals(GetEquippedSkinId(), id, StringComparison.OrdinalIgnoreCase);

    public string GetEquippedSkinId()
    {
        // This runs on every read, so the id returned is normalized against the owned list and not
        // taken as stored.
        EnsureDefaultSkinOwnership(clientSettings.AccountOwnedSkins);
        return NormalizeEquippedSkinId(clientSettings.AccountEquippedSkinId, clientSettings.AccountOwnedSkins);
    }

    public void EquipSkin(string id)
    {
        var skin = FindSkin(id);
        // Unknown or unowned ids are ignored without a message, and nothing is saved.
        if (skin == null || !IsSkinOwned(skin.Id))
        {
            return;
        }

        // The catalog's spelling of the id is stored, not the caller's.
        clientSettings.AccountEquippedSkinId = skin.Id;
        SaveClientSettings();
        QueueAccountProfileSync();
    }

    public bool TryPurchaseSkin(string id, out string message)
    {
        var skin = FindSkin(id);
        if (skin == null)
        {
            message = "Unknown skin.";
            return false;
        }

        if (IsSkinOwned(skin.Id))
        {
            message = $"You already own {skin.Name}.";
            return false;
        }

        // Coins equal to the cost are enough. For example, 120 coins buy Smiley and leave 0.
        if (clientSettings.AccountMmr < skin.Cost)
        {
            message = $"Not enough coins: {skin.Name} costs {skin.Cost}.";
            return false;
        }

        // Coins, ownership and the equipped skin are all set before saving and syncing, so both
        // see the whole purchase.
        clientSettings.AccountMmr -= skin.Cost;
        clientSettings.AccountOwnedSkins.Add(skin.Id);
        clientSettings.AccountEquippedSkinId = skin.Id;
        SaveClientSettings();
        QueueAccountProfileSync();
        message = $"Bought and equipped {skin.Name}.";
        return true;
    }

    public bool IsPowerUpActive(PowerUpKind kind, out TimeSpan remaining)
    {
        // Teleport and any other unlisted kind read as 0 ticks, so they are always reported as
        // inactive.
        var ticks = kind switch
        {
            PowerUpKind.SpeedBoost => clientSettings.AccountSpeedBoostExpiresUtcTicks,
            PowerUpKind.StartMassBoost => clientSettings.AccountStartMassBoostExpiresUtcTicks,
            PowerUpKind.CoinBoost2 => clientSettings.AccountCoinBoost2ExpiresUtcTicks,
            PowerUpKind.CoinBoost6 => clientSettings.AccountCoinBoost6ExpiresUtcTicks,
            PowerUpKind.CoinBoost8 => clientSettings.AccountCoinBoost8ExpiresUtcTicks,
            PowerUpKind.CoinBoost10 => clientSettings.AccountCoinBoost10ExpiresUtcTicks,
            _ => 0L
        };
        var now = DateTime.UtcNow.Ticks;
        // An expiry in the past clamps to zero, so remaining is never negative.
        remaining = ticks > now ? TimeSpan.FromTicks(ticks - now) : TimeSpan.Zero;
        return remaining > TimeSpan.Zero;
    }

    public float GetPowerUpRemainingSeconds(PowerUpKind kind) =>
        IsPowerUpActive(kind, out var remaining) ? (float)remaining.TotalSeconds : 0f;

    public bool TryPurchasePowerUp(PowerUpKind kind, out string message)
    {
        // Teleport has no catalog entry, so buying it always fails here with "not available".
        var index = Array.FindIndex(PowerUpCatalog, p => p.Kind == kind);
        if (index < 0)
        {
            message = "This item is not available.";
            return false;
        }

        var item = PowerUpCatalog[index];
        if (clientSettings.AccountMmr < item.Cost)
        {
            message = $"Not enough coins: {item.Name} costs {item.Cost}.";
            return false;
        }

        // Only the remaining time is used. The bool result is ignored because a zero TimeSpan
        // already means inactive.
        IsPowerUpActive(kind, out var remaining);
        // Buying while active stacks onto the time left. With 4 minutes left, a 10-minute Speed
        // Boost expires 14 minutes from now. Otherwise it expires Duration from now.
        var expires = (DateTime.UtcNow + remaining + item.Duration).Ticks;
        switch (kind)
        {
            case PowerUpKind.SpeedBoost:
                clientSettings.AccountSpeedBoostExpiresUtcTicks = expires;
                break;
            case PowerUpKind.StartMassBoost:
                clientSettings.AccountStartMassBoostExpiresUtcTicks = expires;
                break;
            case PowerUpKind.CoinBoost2:
                clientSettings.AccountCoinBoost2ExpiresUtcTicks = expires;
                break;
            case PowerUpKind.CoinBoost6:
                clientSettings.AccountCoinBoost6ExpiresUtcTicks = expires;
                break;
            case PowerUpKind.CoinBoost8:
                clientSettings.AccountCoinBoost8ExpiresUtcTicks = expires;
                break;
            case PowerUpKind.CoinBoost10:
                clientSettings.AccountCoinBoost10ExpiresUtcTicks = expires;
                break;
        }

        // The charge is applied after the new expiry is written and before the save, so one save
        // covers both.
        clientSettings.AccountMmr -= item.Cost;
        SaveClientSettings();
        QueueAccountProfileSync();
        // The wording depends on whether time was stacked onto an active boost.
        message = remaining > TimeSpan.Zero ? $"{item.Name} extended." : $"{item.Name} activated.";
        return true;
    }
}
