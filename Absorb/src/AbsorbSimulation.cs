/*
 * Holds the state of one match and the calls that set it up or change it from outside. The state
 * is a world of fixed size with cells, pellets, flowers, viruses and ejected blobs. Owners are
 * humans with positive ids and bots with negative ids, and each is kept both in a list and in a
 * dictionary by id. Reset rebuilds the bots and calls StartRound, which clears the entities, seeds
 * flowers, pellets and viruses, then assigns teams and powers and spawns one cell per owner. The
 * public setters look owners up by id and ignore unknown ids. They pass outside numbers through
 * ClampFinite and positions through ClampToWorld.
 */
using SFML.Game.Framework;

namespace Absorb;

/// <summary>
/// The world of one match: cells, food, viruses, bots, rounds and teams. Single player and every hosted match step it.
/// </summary>
public sealed partial class AbsorbSimulation
{
    /// <summary>
    /// Byte-sized, so the snapshot can send it directly as a virus Type.
    /// </summary>
    public enum VirusKind : byte { Regular = 0, Classic = 1, Cancer = 2, Leech = 3, Rift = 4, Splitter = 5 }

    /// <summary>
    /// Values index PowerNames. Rift is only ever assigned by StartRound, because
    /// TrySelectTeamPower refuses it.
    /// </summary>
    public enum TeamPowerKind : byte { None = 0, Classic = 1, Cancer = 2, Leech = 3, Rift = 4 }

    private const float StartMass = 10f;
    /// <summary>
    /// Used instead of StartMass while the owner's StartMassBoostSeconds is above zero.
    /// </summary>
    private const float BoostedStartMass = 30f;
    private const float MinSplitMass = 36f;
    private const float MinEjectMass = 32f;
    private const float EjectCost = 14f;
    private const float EjectedBlobMass = 12f;
    private const int MaxCellsPerOwner = 16;
    private const float RoundEndPauseSeconds = 5f;
    /// <summary>
    /// Length of the power-pick window that StartRound opens in team mode.
    /// </summary>
    private const float PowerSelectionSeconds = 12f;
    private const float EventRetentionSeconds = 3f;
    private const float VirusBurstStoredMass = 14f;

    /// <summary>
    /// Indexed by (byte)TeamPowerKind, so its order must follow the enum.
    /// </summary>
    private static readonly string[] PowerNames = { "No Power", "Classic Pulse", "Cancer Burst", "Leech Drain", "Rift Warp" };
    /// <summary>
    /// TeamNames and TeamColors are both indexed by an owner's TeamIndex of 0 or 1.
    /// </summary>
    private static readonly string[] TeamNames = { "Red Team", "Blue Team" };
    private static readonly Color[] TeamColors = { new Color(226, 74, 74), new Color(64, 128, 230) };
    /// <summary>
    /// Base colors for owners. They show only when the owner has no team, because ColorOf prefers
    /// TeamColors.
    /// </summary>
    private static readonly Color[] Palette =
    {
        new Color(231, 76, 60), new Color(46, 204, 113), new Color(52, 152, 219), new Color(155, 89, 182), new Color(241, 196, 15),
        new Color(230, 126, 34), new Color(26, 188, 156), new Color(236, 94, 163), new Color(120, 200, 80), new Color(90, 110, 240)
    };

    private readonly Random random = new();
    private readonly List<Cell> cells = new();
    private readonly List<Pellet> pellets = new();
    private readonly List<Virus> viruses = new();
    private readonly List<Flower> flowers = new();
    private readonly List<EjectedMass> ejectedMasses = new();
    private readonly List<Owner> owners = new();
    /// <summary>
    /// Mirrors owners. AddOwner and RemoveOwner update both, so lookups by id and list scans agree.
    /// </summary>
    private readonly Dictionary<int, Owner> ownerById = new();
    private readonly Dictionary<int, int> virusFeeders = new();
    /// <summary>
    /// A key present here is what the snapshot counts as an alive owner.
    /// </summary>
    private readonly Dictionary<int, float> massByOwner = new();
    private readonly List<(float Time, BurstEventSnapshot Event)> burstEvents = new();
    private readonly List<(float Time, KillEventSnapshot Event)> killEvents = new();
    /// <summary>
    /// configuredMode can be "rotation", while currentMode is only ever "ffa" or "teams".
    /// </summary>
    private string configuredMode = "ffa";
    private string currentMode = "ffa";
    private int targetWinMass = 1200;
    private int botCount;
    private int pelletTarget;
    private int virusTarget;
    private int roundNumber = 1;
    /// <summary>
    /// One counter is shared by cells, pellets, viruses and flowers, so ids are unique across all
    /// of them.
    /// </summary>
    private int nextEntityId = 1;
    private int nextEventId = 1;
    /// <summary>
    /// Not reset by Reset, so bot numbers keep rising across resets. A bot's owner id is the
    /// negation of its number.
    /// </summary>
    private int nextBotId = 1;
    /// <summary>
    /// Index of the team that picks powers, or -1 outside team mode.
    /// </summary>
    private int powerTeamIndex = -1;
    private bool roundEnded;
    private string roundWinnerText = string.Empty;
    private float roundRestartSeconds;
    private float powerSelectionSeconds;
    private float virusRespawnSeconds;
    private float time;

    public AbsorbSimulation(float worldWidth, float worldHeight)
    {
        // Sizes below 200 are raised to 200, so spawn margins and clamping keep some room.
        WorldWidth = Math.Max(200f, worldWidth);
        WorldHeight = Math.Max(200f, worldHeight);
    }

    public float WorldWidth { get; }

    public float WorldHeight { get; }

    public IReadOnlyList<Cell> Cells => cells;

    public IReadOnlyList<Pellet> Pellets => pellets;

    /// <summary>Counts 1/120 s ticks.</summary>
    public int TickValue { get; private set; }

    public bool RespawnHumanPlayers { get; set; }

    private bool IsTeams => currentMode == "teams";

    /// <summary>
    /// Open only in team mode while the round runs and the timer has time left. It also needs at
    /// least one human on the power team who has not submitted, so it closes as soon as all have
    /// picked.
    /// </summary>
    private bool PowerSelectionActive => IsTeams && !roundEnded && powerSelectionSeconds > 0f && owners.Any(NeedsPower);

    /// <summary>
    /// Radius grows with the square root of mass, so mass 100 gives 56. Masses below 1 count as 1,
    /// which gives 5.6.
    /// </summary>
    internal static float GetCellRadius(float mass) => 5.6f * MathF.Sqrt(Math.Max(1f, mass));

    /// <summary>
    /// The ring sits at 1.75 times the virus radius, so a radius of 48 gives 84. Radii below 1
    /// count as 1.
    /// </summary>
    public static float GetCancerOrbitRingRadius(float virusRadius) => Math.Max(1f, virusRadius) * 1.75f;

    public Vector2 RandomDirection()
    {
        // Draws a uniform angle in [0, 2π) and returns a unit vector.
        float angle = (float)(random.NextDouble() * Math.PI * 2.0);
        return new Vector2(MathF.Cos(angle), MathF.Sin(angle));
    }

    public void ConstrainToWorldBounds(Cell cell) => cell.Position = ClampToWorld(cell.Position, GetCellRadius(cell.Mass));

    public void SetMode(string mode)
    {
        // A null mode is treated as empty, and the text is trimmed and lowercased before it is
        // matched.
        string normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // Anything other than "teams" or "rotation" becomes "ffa". A "rotation" setting still runs
        // as "ffa" for now.
        configuredMode = normalized is "teams" or "rotation" ? normalized : "ffa";
        currentMode = configuredMode == "teams" ? "teams" : "ffa";
    }

    public void SetTargetWinMass(int targetWinMass) => this.targetWinMass = Math.Max(1, targetWinMass);

    public void Reset(int botCount, int pelletCount, int virusCount)
    {
        // Negative counts are raised to 0.
        this.botCount = Math.Max(0, botCount);
        pelletTarget = Math.Max(0, pelletCount);
        virusTarget = Math.Max(0, virusCount);
        // Copied with ToList because RemoveOwner changes owners during the loop.
        foreach (var bot in owners.Where(o => o.IsBot).ToList())
        {
            RemoveOwner(bot);
        }

        for (int i = 0; i < this.botCount; i++)
        {
            // For example, a nextBotId of 3 gives owner id -3 named "Bot 3". Humans are limited to
            // positive ids, so the two never collide.
            int id = nextBotId++;
            AddOwner(new Owner { Id = -id, Name = $"Bot {id}", IsBot = true, BaseColor = Palette[random.Next(Palette.Length)] });
        }

        roundNumber = 1;
        StartRound();
    }

    public void AddOrRespawnPlayer(int ownerId, string name)
    {
        // Ids of zero or less are kept for bots, so such calls do nothing.
        if (ownerId <= 0)
        {
            return;
        }

        if (!ownerById.TryGetValue(ownerId, out var owner))
        {
            owner = new Owner { Id = ownerId, BaseColor = Palette[random.Next(Palette.Length)] };
            AddOwner(owner);
            if (IsTeams)
            {
                // The new owner still has TeamIndex -1 while it is counted. It joins team 0 unless
                // team 0 already has more members, so counts of 2 and 1 send it to team 1.
                owner.TeamIndex = owners.Count(o => o.TeamIndex == 0) <= owners.Count(o => o.TeamIndex == 1) ? 0 : 1;
            }
        }

        // A blank or null name falls back to "Player {id}". A rename does not update cells that
        // already exist.
        owner.Name = string.IsNullOrWhiteSpace(name) ? $"Player {ownerId}" : name.Trim();
        // Spawns only when the owner has no cells, so calling this for a living player only
        // renames them.
        if (!cells.Any(c => c.OwnerId == ownerId))
        {
            Spawn(owner);
        }
    }

    public void RemovePlayer(int ownerId)
    {
        if (ownerById.TryGetValue(ownerId, out var owner))
        {
            RemoveOwner(owner);
        }
    }

    public void SetOwnerSkinId(int ownerId, string skinId)
    {
        // A null skin is treated as empty, and an unchanged skin returns early.
        if (!ownerById.TryGetValue(ownerId, out var owner) || owner.SkinId == (skinId ?? string.Empty))
        {
            return;
        }

        owner.SkinId = skinId ?? string.Empty;
        // Updates the cells that already exist. Later spawns read owner.SkinId directly.
        foreach (var cell in cells.Where(c => c.OwnerId == ownerId))
        {
            cell.SkinId = owner.SkinId;
        }
    }

    public void SetOwnerBoosts(int ownerId, float speedBoostSeconds, float startMassBoostSeconds)
    {
        if (ownerById.TryGetValue(ownerId, out var owner))
        {
            // Both boosts are kept between 0 and 86400 seconds, and NaN or infinity becomes 0.
            owner.SpeedBoostSeconds = ClampFinite(speedBoostSeconds, 0f, 86400f);
            owner.StartMassBoostSeconds = ClampFinite(startMassBoostSeconds, 0f, 86400f);
        }
    }

    public bool TrySelectTeamPower(int ownerId, TeamPowerKind power, out string reason)
    {
        reason = string.Empty;
        // The checks run in order, and the first one that fails sets the reason. Bots and members
        // of the other team are refused. None skips the uniqueness check, so several players may
        // submit None.
        if (!PowerSelectionActive)
            reason = "Power selection is closed.";
        else if (!ownerById.TryGetValue(ownerId, out var owner) || owner.IsBot || owner.TeamIndex != powerTeamIndex)
            reason = "Only the power team picks powers.";
        else if (!Enum.IsDefined(power) || power == TeamPowerKind.Rift)
            reason = "Unknown power.";
        else if (power != TeamPowerKind.None && owners.Any(o => o.Power == power && o != owner))
            reason = "Only one player per power.";
        else
        {
            owner.Power = power;
            owner.PowerSubmitted = true;
            return true;
        }

        return false;
    }

    public void SetInput(int ownerId, PlayerInput input)
    {
        if (ownerById.TryGetValue(ownerId, out var owner))
        {
            // Move axes are clamped to [-1, 1]. Split and Eject are combined with the pending
            // value using OR, so a press stays set until owner.Input itself is replaced, as
            // StartRound does with default.
            owner.Input = new PlayerInput(
                ClampFinite(input.MoveX, -1f, 1f),
                ClampFinite(input.MoveY, -1f, 1f),
                input.Boost,
                input.Split || owner.Input.Split,
                input.Eject || owner.Input.Eject);
        }
    }

    public void EnsurePelletCount(int count)
    {
        // Adds at most 16 pellets per call. Each one has a 1 in 4 chance, when flowers exist, of
        // landing 30 to 120 units from a random flower, and AddPellet then clamps it inside the
        // world.
        for (int n = 0; n < 16 && pellets.Count < count; n++)
        {
            Vector2 position = flowers.Count > 0 && random.Next(4) == 0
                ? flowers[random.Next(flowers.Count)].Position + RandomDirection() * (30f + (float)random.NextDouble() * 90f)
                : RandomPoint(6f);
            AddPellet(new FoodPellet(), position, 0f);
        }
    }

    public void EnsureVirusCount(int count)
    {
        // Adds at most one virus per call and then sets a one-second cooldown. Nothing is added
        // while virusRespawnSeconds is above zero or the round has ended.
        if (viruses.Count >= count || virusRespawnSeconds > 0f || roundEnded)
        {
            return;
        }

        viruses.Add(CreateVirus());
        virusRespawnSeconds = 1f;
    }

    private void StartRound()
    {
        // Clears every entity list but keeps owners, who are spawned again further down.
        cells.Clear();
        pellets.Clear();
        viruses.Clear();
        flowers.Clear();
        ejectedMasses.Clear();
        virusFeeders.Clear();
        roundEnded = false;
        roundWinnerText = string.Empty;
        roundRestartSeconds = 0f;
        powerTeamIndex = IsTeams ? random.Next(2) : -1;
        powerSelectionSeconds = IsTeams ? PowerSelectionSeconds : 0f;

        // One flower per 2,500,000 square units, with at least 2. A 4000 by 4000 world gives
        // 16,000,000 / 2,500,000 = 6.4, which truncates to 6.
        int flowerCount = Math.Max(2, (int)(WorldWidth * WorldHeight / 2500000f));
        for (int i = 0; i < flowerCount; i++)
        {
            flowers.Add(new Flower { Id = nextEntityId++, Position = RandomPoint(80f), Radius = 22f + (float)random.NextDouble() * 10f });
        }

        // Loops because EnsurePelletCount adds at most 16 per call. A pelletTarget of 0 skips the
        // loop.
        while (pellets.Count < pelletTarget)
        {
            EnsurePelletCount(pelletTarget);
        }

        // The first viruses are added directly, so they skip the respawn cooldown.
        for (int i = 0; i < virusTarget; i++)
        {
            viruses.Add(CreateVirus());
        }

        // Humans sort first because false orders before true, and the order within each group is
        // random. Teams then alternate by position, so 3 humans and 2 bots get teams 0, 1, 0 and
        // then 1, 0.
        var ordered = owners.OrderBy(o => o.IsBot).ThenBy(_ => random.Next()).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var owner = ordered[i];
            owner.TeamIndex = IsTeams ? i % 2 : -1;
            owner.Power = TeamPowerKind.None;
            owner.PowerSubmitted = false;
            owner.Eliminations = 0;
            owner.Input = default;
            Spawn(owner);
        }

        // Candidates come from the normal team. One random member of that team gets Rift, which it
        // cannot pick for itself.
        var riftCandidates = owners.Where(o => o.TeamIndex == 1 - powerTeamIndex).ToList();
        if (IsTeams && riftCandidates.Count > 0)
        {
            riftCandidates[random.Next(riftCandidates.Count)].Power = TeamPowerKind.Rift;
        }
    }

    private Virus CreateVirus()
    {
        // Percent chances are 40 Regular, 15 Classic, 12 Cancer, 12 Leech, 11 Rift and 10
        // Splitter.
        int roll = random.Next(100);
        Virus virus = roll < 40 ? new RegularVirus()
            : roll < 55 ? new ClassicVirus()
            : roll < 67 ? new CancerVirus()
            : roll < 79 ? new LeechVirus()
            : roll < 90 ? new RiftVirus()
            : new SplitVirus();
        virus.Id = nextEntityId++;
        // The radius falls between 48 and 62, and the spawn margin keeps the whole virus plus 20
        // units inside the world.
        virus.Radius = 48f + (float)random.NextDouble() * 14f;
        virus.Position = RandomPoint(virus.Radius + 20f);
        return virus;
    }

    private void Spawn(Owner owner)
    {
        float mass = owner.StartMassBoostSeconds > 0f ? BoostedStartMass : StartMass;
        Vector2 best = RandomPoint(60f);
        float bestScore = -1f;
        // Keeps the candidate whose closest cell is farthest away, where squared distance is
        // divided by mass. A mass-100 cell 300 units away scores 900, and a mass-10 cell 150 away
        // scores 2250, so the nearest score is 900.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            Vector2 candidate = RandomPoint(60f);
            float nearest = float.MaxValue;
            foreach (var cell in cells)
            {
                nearest = Math.Min(nearest, (cell.Position - candidate).LengthSquared() / Math.Max(1f, cell.Mass));
            }

            if (nearest > bestScore)
            {
                best = candidate;
                bestScore = nearest;
            }
        }

        var spawned = AddCell(owner.Id, owner.IsBot, owner.Name, owner.SkinId, ColorOf(owner), mass, best);
        spawned.BotWanderDirection = RandomDirection();
        spawned.LastBotProbePosition = best;
        // Set back to -1, the value a new Owner starts with.
        owner.RespawnSeconds = -1f;
    }

    private Cell AddCell(int ownerId, bool isBot, string name, string skinId, Color color, float mass, Vector2 position)
    {
        // Bot owners get a BotCell and everyone else gets a PlayerCell.
        Cell cell = isBot ? new BotCell() : new PlayerCell();
        cell.Id = nextEntityId++;
        cell.OwnerId = ownerId;
        cell.Name = name;
        cell.SkinId = skinId;
        cell.Color = color;
        cell.Mass = mass;
        // Clamped by the cell's radius, so the whole cell starts inside the world.
        cell.Position = ClampToWorld(position, GetCellRadius(mass));
        cells.Add(cell);
        return cell;
    }

    private void AddPellet(Pellet pellet, Vector2 position, float noConsumeSeconds)
    {
        pellet.Id = nextEntityId++;
        pellet.Position = ClampToWorld(position, 6f);
        pellet.NoConsumeSeconds = noConsumeSeconds;
        pellets.Add(pellet);
    }

    private void AddOwner(Owner owner)
    {
        owners.Add(owner);
        ownerById[owner.Id] = owner;
    }

    private void RemoveOwner(Owner owner)
    {
        // Removes the owner from both collections and deletes all of its cells.
        owners.Remove(owner);
        ownerById.Remove(owner.Id);
        cells.RemoveAll(c => c.OwnerId == owner.Id);
    }

    /// <summary>
    /// True for a human on the power team who has not submitted a pick yet.
    /// </summary>
    private bool NeedsPower(Owner owner) => !owner.IsBot && owner.TeamIndex == powerTeamIndex && !owner.PowerSubmitted;

    /// <summary>
    /// A team color replaces the owner's palette color whenever the owner is on team 0 or 1.
    /// </summary>
    private static Color ColorOf(Owner owner) => owner.TeamIndex is 0 or 1 ? TeamColors[owner.TeamIndex] : owner.BaseColor;

    /// <summary>
    /// When the margin is more than half the world size the range collapses to the margin itself.
    /// In a 200-wide world, a margin of 80 gives x in [80, 120].
    /// </summary>
    private Vector2 RandomPoint(float margin) => new Vector2(
        margin + (float)random.NextDouble() * Math.Max(0f, WorldWidth - margin * 2f),
        margin + (float)random.NextDouble() * Math.Max(0f, WorldHeight - margin * 2f));

    private Vector2 ClampToWorld(Vector2 position, float radius)
    {
        // The radius is capped at half the smaller side, so Clamp's minimum never goes above its
        // maximum. In a 200 by 200 world, a radius of 150 becomes 100 and pins the point to the
        // center.
        float r = Math.Min(radius, Math.Min(WorldWidth, WorldHeight) * 0.5f);
        return new Vector2(Math.Clamp(position.X, r, WorldWidth - r), Math.Clamp(position.Y, r, WorldHeight - r));
    }

    /// <summary>
    /// NaN and infinity become 0, which is not necessarily one of the bounds.
    /// </summary>
    private static float ClampFinite(float value, float min, float max) => float.IsFinite(value) ? Math.Clamp(value, min, max) : 0f;

    /// <summary>
    /// State kept for each participant, keyed by Id, which is positive for humans and negative for
    /// bots. It is mutated in place by round setup and by the setters.
    /// </summary>
    private sealed class Owner
    {
        public int Id;
        public string Name = string.Empty;
        public bool IsBot;
        public string SkinId = string.Empty;
        public Color BaseColor = Color.White;
        public int TeamIndex = -1;
        public TeamPowerKind Power;
        public bool PowerSubmitted;
        public int Eliminations;
        public float RespawnSeconds = -1f;
        public float SpeedBoostSeconds;
        public float StartMassBoostSeconds;
        public float BotThinkSeconds;
        public PlayerInput Input;
    }
}
