/*
 * Advances the match by one clamped step: per-owner timers, respawns, bot decisions and actions
 * run first, then movement, viruses, team powers, ejected blobs, feeding, virus contacts, cell
 * contacts and the win check. Order carries shared state: ApplyActions acts on input ThinkBot has
 * just written, and ThinkBot's pellet search relies on the X order EatFood left on the previous
 * step. CellContacts marks eaten cells with zero mass and removes them together at its end. Burst
 * and kill events carry the simulation time and expire after a retention period, and while a round
 * is over only the restart countdown runs.
 */
using SFML.Game.Framework;

namespace Absorb;

public sealed partial class AbsorbSimulation
{
    public void Step(float dt)
    {
        // Non-finite or non-positive dt is ignored entirely.
        if (!float.IsFinite(dt) || dt <= 0f)
        {
            return;
        }

        // The tick counter advances 120 per simulated second and at least 1 per step: dt 1/60 adds
        // 2, while dt 0.004 rounds to 0 and still adds 1.
        dt = Math.Min(dt, 0.1f);
        TickValue += Math.Max(1, (int)MathF.Round(dt * 120f));
        time += dt;
        burstEvents.RemoveAll(e => time - e.Time > EventRetentionSeconds);
        killEvents.RemoveAll(e => time - e.Time > EventRetentionSeconds);
        // When the pause runs out, the round number increments, rotation mode alternates between
        // ffa and teams, and a new round starts.
        if (roundEnded)
        {
            roundRestartSeconds -= dt;
            if (roundRestartSeconds <= 0f)
            {
                roundNumber++;
                if (configuredMode == "rotation")
                {
                    currentMode = IsTeams ? "ffa" : "teams";
                }

                StartRound();
            }

            return;
        }

        powerSelectionSeconds = Math.Max(0f, powerSelectionSeconds - dt);
        virusRespawnSeconds -= dt;
        foreach (var owner in owners)
        {
            owner.SpeedBoostSeconds = Math.Max(0f, owner.SpeedBoostSeconds - dt);
            owner.StartMassBoostSeconds = Math.Max(0f, owner.StartMassBoostSeconds - dt);
            // A negative RespawnSeconds means no respawn is pending; the decrement happens inside
            // the test, and the owner spawns on the step it reaches zero.
            if (owner.RespawnSeconds >= 0f && (owner.RespawnSeconds -= dt) <= 0f)
            {
                Spawn(owner);
            }

            // ThinkBot resets this timer, so bots decide every 0.2 to 0.3 seconds rather than
            // every step.
            if (owner.IsBot && (owner.BotThinkSeconds -= dt) <= 0f)
            {
                ThinkBot(owner);
            }

            // Runs after ThinkBot so a bot's split decision takes effect in the same step.
            ApplyActions(owner);
        }

        MoveCells(dt);
        // ExplodeVirus removes the virus at i, so the index steps back to avoid skipping the next
        // one.
        for (int i = 0; i < viruses.Count; i++)
        {
            var virus = viruses[i];
            virus.Update(this, dt);
            virus.Position = ClampToWorld(virus.Position + virus.Velocity * dt, virus.Radius);
            // Velocity decays by 1 − 2.5·dt per step, about 4 percent at 60 steps per second.
            virus.Velocity *= Math.Max(0f, 1f - 2.5f * dt);
            if (virus.StoredMass >= VirusBurstStoredMass)
            {
                // The owner who last fed the virus is the source, or 0 if none was recorded.
                ExplodeVirus(i--, virusFeeders.GetValueOrDefault(virus.Id), 0);
            }
        }

        ApplyTeamPowers(dt);
        foreach (var blob in ejectedMasses)
        {
            blob.Position = ClampToWorld(blob.Position + blob.Velocity * dt, 8f);
            blob.Velocity *= Math.Max(0f, 1f - 3.5f * dt);
            blob.AgeSeconds += dt;
        }

        EatFood(dt);
        VirusContacts();
        CellContacts();
        CheckRoundEnd();
    }

    /// <summary>
    /// Turns pending split and eject flags into actions on each of the owner's cells.
    /// </summary>
    private void ApplyActions(Owner owner)
    {
        var input = owner.Input;
        if (!input.Split && !input.Eject)
        {
            return;
        }

        // Rebuilding the input without split and eject keeps movement and boost, so each press
        // acts only once.
        owner.Input = new PlayerInput(input.MoveX, input.MoveY, input.Boost);
        // Listed first because SplitCell adds cells while the loop runs.
        var own = cells.Where(c => c.OwnerId == owner.Id).ToList();
        // Counts pieces made during this loop, so splitting stops at MaxCellsPerOwner.
        int count = own.Count;
        foreach (var cell in own)
        {
            // Falls back to the cell's velocity and then to +X when input is zero.
            Vector2 dir = Unit(input.Direction, cell.Velocity);
            if (input.Eject && cell.Mass >= MinEjectMass)
            {
                cell.Mass -= EjectCost;
                ejectedMasses.Add(new EjectedMass
                {
                    Id = nextEntityId++,
                    OwnerId = owner.Id,
                    Mass = EjectedBlobMass,
                    Position = ClampToWorld(cell.Position + dir * (GetCellRadius(cell.Mass) + 8f), 8f),
                    Velocity = dir * 700f,
                    SkinId = cell.SkinId,
                    Color = cell.Color
                });
            }

            if (input.Split && cell.CanSplit && cell.Mass >= MinSplitMass && count < MaxCellsPerOwner)
            {
                SplitCell(cell, dir, 0.5f);
                count++;
            }
        }
    }

    private void SplitCell(Cell cell, Vector2 dir, float share)
    {
        float pieceMass = cell.Mass * share;
        cell.Mass -= pieceMass;
        // Both halves are merge-locked for at least 6 seconds plus 0.012 per unit of original
        // mass; 200 mass gives 8.4 seconds.
        cell.MergeLockedSeconds = Math.Max(cell.MergeLockedSeconds, 6f + (cell.Mass + pieceMass) * 0.012f);
        var piece = AddCell(cell.OwnerId, cell.IsBot, cell.Name, cell.SkinId, cell.Color, pieceMass, cell.Position + dir * GetCellRadius(cell.Mass) * 0.5f);
        // The piece gets 820 along dir on top of the parent's velocity, plus 0.45 seconds of
        // launch during which MoveCells steers it weakly and CellContacts does not push it from
        // siblings.
        piece.Velocity = cell.Velocity + dir * 820f;
        piece.SplitLaunchSeconds = 0.45f;
        piece.MergeLockedSeconds = cell.MergeLockedSeconds;
        piece.BotWanderDirection = dir;
    }

    private void MoveCells(float dt)
    {
        foreach (var cell in cells)
        {
            ownerById.TryGetValue(cell.OwnerId, out var owner);
            // Cells whose owner is unknown get default input.
            var input = owner?.Input ?? default;
            // Top speed falls with the fourth root of mass: mass 16 gives 210 and mass 100 about
            // 133, before the boost and Rift multipliers.
            float speed = 420f / MathF.Pow(Math.Max(1f, cell.Mass), 0.25f)
                * (owner?.SpeedBoostSeconds > 0f ? 1.35f : 1f)
                * (input.Boost ? 1.2f : 1f)
                * (owner?.Power == TeamPowerKind.Rift && IsTeams ? 1.15f : 1f);
            // Velocity closes min(1, steer·dt) of the gap each step; with steer 7 at 60 steps per
            // second that is about 12 percent, while a launching piece keeps most of its momentum.
            float steer = cell.SplitLaunchSeconds > 0f ? 1.2f : 7f;
            cell.Velocity += (input.Direction * speed - cell.Velocity) * Math.Min(1f, steer * dt);
            cell.Position += cell.Velocity * dt;
            cell.SplitLaunchSeconds = Math.Max(0f, cell.SplitLaunchSeconds - dt);
            cell.MergeLockedSeconds = Math.Max(0f, cell.MergeLockedSeconds - dt);
            ConstrainToWorldBounds(cell);
        }
    }

    /// <summary>
    /// Decides using only the bot's heaviest cell; the direction and split flag go into the owner's
    /// input and so apply to all its cells.
    /// </summary>
    private void ThinkBot(Owner bot)
    {
        bot.BotThinkSeconds = 0.2f + (float)random.NextDouble() * 0.1f;
        var me = cells.Where(c => c.OwnerId == bot.Id).MaxBy(c => c.Mass);
        if (me == null)
        {
            return;
        }

        float radius = GetCellRadius(me.Mass);
        // Sight grows with size: a radius of 40 sees 420 units.
        float sight = 260f + radius * 4f;
        float sightSq = sight * sight;
        Vector2 flee = Vector2.Zero;
        Cell? prey = null;
        float preyDistSq = float.MaxValue;
        foreach (var other in cells)
        {
            Vector2 delta = other.Position - me.Position;
            float distSq = delta.LengthSquared();
            if (other.OwnerId == bot.Id || distSq > sightSq || SameTeam(me, other))
                continue;
            // Cells 25 percent heavier are threats, each adding a push away of magnitude
            // 1/distance so near ones dominate; cells the bot outweighs by 25 percent are prey,
            // keeping the nearest.
            if (other.Mass > me.Mass * 1.25f)
                flee -= delta / Math.Max(1f, distSq);
            else if (me.Mass > other.Mass * 1.25f && distSq < preyDistSq)
                (prey, preyDistSq) = (other, distSq);
        }

        Vector2 dir;
        bool split = false;
        // Fleeing beats chasing, and chasing beats food.
        if (flee.LengthSquared() > 0f)
        {
            dir = Unit(flee, me.BotWanderDirection);
        }
        else if (prey != null)
        {
            dir = Unit(prey.Position - me.Position, me.BotWanderDirection);
            // Splits only when over 2.6 times the prey's mass and within three of its own radii.
            split = me.Mass > prey.Mass * 2.6f && preyDistSq < radius * radius * 9f;
        }
        else
        {
            Pellet? food = null;
            float foodDistSq = sightSq;
            // Only pellets whose X lies within sight are scanned, starting at the binary-search
            // index; the nearest within sight wins.
            for (int i = FirstPelletAt(me.Position.X - sight); i < pellets.Count && pellets[i].Position.X <= me.Position.X + sight; i++)
            {
                float distSq = (pellets[i].Position - me.Position).LengthSquared();
                if (distSq < foodDistSq)
                    (food, foodDistSq) = (pellets[i], distSq);
            }

            // Moving under 20 units since the last probe counts as stuck and adds 0.25 seconds per
            // think, whatever the actual interval.
            if ((me.Position - me.LastBotProbePosition).LengthSquared() < 400f)
            {
                me.BotStationarySeconds += 0.25f;
            }
            else
            {
                me.BotStationarySeconds = 0f;
                me.LastBotProbePosition = me.Position;
            }

            // After more than 1.5 stuck seconds, or by a 1 in 40 chance, a new wander direction is
            // picked.
            if (me.BotStationarySeconds > 1.5f || random.Next(40) == 0)
            {
                me.BotWanderDirection = RandomDirection();
                me.BotStationarySeconds = 0f;
            }

            // Food is chased only while stuck time is at most 0.5 seconds; otherwise the bot
            // wanders.
            dir = food != null && me.BotStationarySeconds <= 0.5f ? Unit(food.Position - me.Position, me.BotWanderDirection) : me.BotWanderDirection;
        }

        bot.Input = new PlayerInput(dir.X, dir.Y, false, split);
    }

    /// <summary>
    /// In team modes each cell whose owner holds a power acts within 2.6 radii plus 60 units; Rift
    /// is applied as speed in MoveCells instead.
    /// </summary>
    private void ApplyTeamPowers(float dt)
    {
        if (!IsTeams)
        {
            return;
        }

        // Runs between 0 and 1, driven by the tick count so it follows simulated time.
        float pulse = 0.5f + 0.5f * MathF.Sin(TickValue / 120f * 5.8f);
        foreach (var holder in cells)
        {
            if (!ownerById.TryGetValue(holder.OwnerId, out var owner) || owner.Power is TeamPowerKind.None or TeamPowerKind.Rift)
                continue;

            float reach = GetCellRadius(holder.Mass) * 2.6f + 60f;
            if (owner.Power == TeamPowerKind.Cancer)
            {
                foreach (var pellet in pellets)
                {
                    // Cancer pulls pellets in reach toward the holder by 3·dt of the gap per step.
                    if ((pellet.Position - holder.Position).LengthSquared() < reach * reach)
                        pellet.Position += (holder.Position - pellet.Position) * Math.Min(1f, 3f * dt);
                }

                continue;
            }

            foreach (var enemy in cells)
            {
                Vector2 delta = enemy.Position - holder.Position;
                float distSq = delta.LengthSquared();
                // Skips own cells, teammates, anything out of reach, and cells almost on the
                // holder, which would divide by a near-zero distance.
                if (enemy.OwnerId == holder.OwnerId || SameTeam(holder, enemy) || distSq > reach * reach || distSq < 0.01f)
                    continue;

                float dist = MathF.Sqrt(distSq);
                if (owner.Power == TeamPowerKind.Classic)
                {
                    // Pushes enemies outward with a force that falls linearly to zero at the edge
                    // of reach and follows the pulse.
                    enemy.Velocity += delta / dist * 320f * pulse * (1f - dist / reach) * dt;
                }
                else if (enemy.Mass > 11f)
                {
                    // Remaining powers drain 2.4 mass per second from each enemy above 11 mass
                    // into the holder.
                    float drain = 2.4f * dt;
                    enemy.Mass -= drain;
                    holder.Mass += drain;
                }
            }
        }
    }

    private void EatFood(float dt)
    {
        // Sorting by X lets each cell scan only pellets within its radius on X through
        // FirstPelletAt.
        pellets.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
        foreach (var cell in cells)
        {
            float r = GetCellRadius(cell.Mass);
            for (int i = FirstPelletAt(cell.Position.X - r); i < pellets.Count && pellets[i].Position.X <= cell.Position.X + r; i++)
            {
                var pellet = pellets[i];
                if (pellet.NoConsumeSeconds <= 0f && (cell.Position - pellet.Position).LengthSquared() < r * r)
                {
                    cell.Mass += pellet is RedPellet ? 3f : 1f;
                    // Infinity stops a second cell eating the same pellet this step and flags it
                    // for the single RemoveAll below; red pellets give 3 mass, others 1.
                    pellet.NoConsumeSeconds = float.PositiveInfinity;
                }
            }
        }

        pellets.RemoveAll(p => float.IsPositiveInfinity(p.NoConsumeSeconds));
        foreach (var pellet in pellets)
        {
            // Pellets with no-eat time above zero cannot be eaten until it runs down.
            pellet.NoConsumeSeconds = Math.Max(0f, pellet.NoConsumeSeconds - dt);
        }

        // Backward iteration lets a blob be removed without skipping the next.
        for (int i = ejectedMasses.Count - 1; i >= 0; i--)
        {
            var blob = ejectedMasses[i];
            foreach (var cell in cells)
            {
                float r = GetCellRadius(cell.Mass);
                // A blob's own owner cannot eat it for its first 0.3 seconds; the eater must be 25
                // percent heavier and contain the blob's centre.
                if ((cell.OwnerId != blob.OwnerId || blob.AgeSeconds > 0.3f) && cell.Mass > blob.Mass * 1.25f
                    && (cell.Position - blob.Position).LengthSquared() < r * r)
                {
                    cell.Mass += blob.Mass;
                    ejectedMasses.RemoveAt(i);
                    break;
                }
            }
        }
    }

    /// <summary>Binary search in the pellets, which EatFood keeps sorted by X.</summary>
    private int FirstPelletAt(float x)
    {
        // Lower bound: the first index whose X is not below x, or Count when none is; for Xs 10,
        // 20, 30 and x = 15 it returns 1.
        int lo = 0;
        for (int hi = pellets.Count; lo < hi;)
        {
            int mid = (lo + hi) / 2;
            if (pellets[mid].Position.X < x) lo = mid + 1; else hi = mid;
        }

        return lo;
    }

    private void VirusContacts()
    {
        // The largest cell radius gives a quick distance reject before per-cell radii are
        // computed.
        float maxCellRadius = cells.Count > 0 ? GetCellRadius(cells.Max(c => c.Mass)) : 0f;
        // Reverse order keeps earlier indices valid when a virus explodes.
        for (int v = viruses.Count - 1; v >= 0; v--)
        {
            var virus = viruses[v];
            for (int i = ejectedMasses.Count - 1; i >= 0; i--)
            {
                var blob = ejectedMasses[i];
                if ((blob.Position - virus.Position).LengthSquared() < virus.Radius * virus.Radius)
                {
                    // Each blob inside adds 2 stored mass, nudges the virus by 8 percent of the
                    // blob's velocity and records the feeder; enough stored mass makes Step
                    // explode it.
                    virus.StoredMass += 2f;
                    virus.Velocity += blob.Velocity * 0.08f;
                    virusFeeders[virus.Id] = blob.OwnerId;
                    ejectedMasses.RemoveAt(i);
                }
            }

            // Only these kinds react to cells; others only absorb blobs.
            if (virus.Kind is not (VirusKind.Regular or VirusKind.Classic or VirusKind.Splitter))
                continue;

            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                float distSq = (cell.Position - virus.Position).LengthSquared();
                if (distSq > (maxCellRadius + virus.Radius) * (maxCellRadius + virus.Radius))
                    continue;

                float r = GetCellRadius(cell.Mass);
                if (virus.Kind == VirusKind.Splitter)
                {
                    // Splitters halve unlocked cells of split size that touch them, sending the
                    // piece away from the virus, while the owner is under the cell cap.
                    if (cell.MergeLockedSeconds <= 0f && cell.Mass >= MinSplitMass && distSq < (r + virus.Radius * 0.6f) * (r + virus.Radius * 0.6f)
                        && cells.Count(c => c.OwnerId == cell.OwnerId) < MaxCellsPerOwner)
                    {
                        SplitCell(cell, Unit(cell.Position - virus.Position, RandomDirection()), 0.5f);
                    }
                }
                else if (r > virus.Radius * 1.15f && distSq < (r - virus.Radius * 0.5f) * (r - virus.Radius * 0.5f))
                {
                    // Pieces fill the owner's free slots up to 8, and shares of 1/(pieces − k)
                    // make them equal: with 4, the cell gives 1/4, then 1/3 of the remaining 3/4,
                    // then half of the remaining half, leaving four quarters.
                    int pieces = Math.Min(8, MaxCellsPerOwner + 1 - cells.Count(c => c.OwnerId == cell.OwnerId));
                    float angle = (float)random.NextDouble() * MathF.Tau;
                    for (int k = 0; k < pieces - 1; k++)
                    {
                        float a = angle + k * MathF.Tau / (pieces - 1);
                        SplitCell(cell, new Vector2(MathF.Cos(a), MathF.Sin(a)), 1f / (pieces - k));
                    }

                    // The eater is both source and target, and break leaves the cell loop because
                    // this virus is gone.
                    ExplodeVirus(v, cell.OwnerId, cell.OwnerId);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Removes the virus and scatters 8 plus its stored mass in red pellets between 0.6 and 2.2
    /// radii from its centre.
    /// </summary>
    private void ExplodeVirus(int index, int sourceOwnerId, int targetOwnerId)
    {
        var virus = viruses[index];
        viruses.RemoveAt(index);
        virusFeeders.Remove(virus.Id);
        int food = 8 + (int)virus.StoredMass;
        for (int i = 0; i < food; i++)
        {
            AddPellet(new RedPellet(), virus.Position + RandomDirection() * virus.Radius * (0.6f + (float)random.NextDouble() * 1.6f), 0.3f);
        }

        // The next virus respawn is pushed to at least 2 seconds away.
        virusRespawnSeconds = Math.Max(virusRespawnSeconds, 2f);
        burstEvents.Add((time, new BurstEventSnapshot
        {
            EventId = nextEventId++,
            X = virus.Position.X,
            Y = virus.Position.Y,
            FoodCount = food,
            BurstType = (byte)virus.Kind,
            SourceOwnerId = sourceOwnerId,
            TargetOwnerId = targetOwnerId,
            IsVirusExplosion = true
        }));
    }

    /// <summary>
    /// Checks each pair once; eaten cells get zero mass, are skipped for the rest of the pass and
    /// are removed together at the end.
    /// </summary>
    private void CellContacts()
    {
        for (int i = 0; i < cells.Count; i++)
        {
            var a = cells[i];
            for (int j = i + 1; j < cells.Count && a.Mass > 0f; j++)
            {
                var b = cells[j];
                float ra = GetCellRadius(a.Mass);
                float rb = GetCellRadius(b.Mass);
                Vector2 delta = b.Position - a.Position;
                float distSq = delta.LengthSquared();
                if (b.Mass <= 0f || distSq >= (ra + rb) * (ra + rb))
                    continue;

                float dist = MathF.Sqrt(distSq);
                var (big, small) = a.Mass >= b.Mass ? (a, b) : (b, a);
                if (a.OwnerId == b.OwnerId)
                {
                    // One owner's cells merge only when both locks have expired and one centre
                    // lies inside the larger radius.
                    if (a.MergeLockedSeconds <= 0f && b.MergeLockedSeconds <= 0f)
                    {
                        if (dist < Math.Max(ra, rb))
                        {
                            big.Mass += small.Mass;
                            small.Mass = 0f;
                        }
                    }
                    else if (a.SplitLaunchSeconds <= 0f && b.SplitLaunchSeconds <= 0f)
                    {
                        // Locked siblings not launching are pushed apart by half the overlap each,
                        // in a random direction if their centres coincide.
                        Vector2 push = Unit(delta, RandomDirection()) * ((ra + rb - dist) * 0.5f);
                        a.Position -= push;
                        b.Position += push;
                    }
                }
                else if (!SameTeam(a, b) && big.Mass >= small.Mass * 1.25f && dist < GetCellRadius(big.Mass) - GetCellRadius(small.Mass) * 0.35f)
                {
                    big.Mass += small.Mass;
                    small.Mass = 0f;
                    if (!cells.Any(c => c.OwnerId == small.OwnerId && c.Mass > 0f))
                    {
                        OwnerEliminated(small.OwnerId, big.OwnerId);
                    }
                }
            }
        }

        cells.RemoveAll(c => c.Mass <= 0f);
    }

    private void OwnerEliminated(int victimId, int killerId)
    {
        ownerById.TryGetValue(victimId, out var victim);
        ownerById.TryGetValue(killerId, out var killer);
        if (killer != null)
        {
            killer.Eliminations++;
        }

        // Respawn is scheduled only outside team modes, always for bots and for humans when
        // RespawnHumanPlayers is set.
        if (victim != null && !IsTeams && (victim.IsBot || RespawnHumanPlayers))
        {
            victim.RespawnSeconds = victim.IsBot ? 2.5f : 3f;
        }

        killEvents.Add((time, new KillEventSnapshot
        {
            EventId = nextEventId++,
            KillerOwnerId = killerId,
            VictimOwnerId = victimId,
            KillerName = killer?.Name ?? string.Empty,
            VictimName = victim?.Name ?? string.Empty
        }));
    }

    private void CheckRoundEnd()
    {
        UpdateOwnerMasses();
        string winner = string.Empty;
        if (IsTeams)
        {
            var mass = new float[2];
            var members = new int[2];
            var alive = new int[2];
            // Owners outside teams 0 and 1 are ignored; an owner counts as alive when it has any
            // cell mass recorded.
            foreach (var owner in owners.Where(o => o.TeamIndex is 0 or 1))
            {
                members[owner.TeamIndex]++;
                alive[owner.TeamIndex] += massByOwner.ContainsKey(owner.Id) ? 1 : 0;
                mass[owner.TeamIndex] += massByOwner.GetValueOrDefault(owner.Id);
            }

            // A team reaching the target mass wins, ties going to the first team; otherwise, when
            // both teams have members, the only team with anyone alive wins.
            if (Math.Max(mass[0], mass[1]) >= targetWinMass)
                winner = TeamNames[mass[0] >= mass[1] ? 0 : 1] + " wins!";
            else if (members[0] > 0 && members[1] > 0 && (alive[0] == 0) != (alive[1] == 0))
                winner = TeamNames[alive[0] > 0 ? 0 : 1] + " wins!";
        }
        else
        {
            // In free-for-all the heaviest owner at or above the target wins.
            var best = owners.Where(o => massByOwner.GetValueOrDefault(o.Id) >= targetWinMass).MaxBy(o => massByOwner[o.Id]);
            winner = best == null ? string.Empty : best.Name + " wins!";
        }

        // Any winner ends the round and starts the pause Step counts down.
        if (winner.Length > 0)
        {
            roundEnded = true;
            roundWinnerText = winner;
            roundRestartSeconds = RoundEndPauseSeconds;
        }
    }

    private void UpdateOwnerMasses()
    {
        // Owners without cells get no entry, which CheckRoundEnd treats as not alive.
        massByOwner.Clear();
        foreach (var cell in cells)
        {
            massByOwner[cell.OwnerId] = massByOwner.GetValueOrDefault(cell.OwnerId) + cell.Mass;
        }
    }

    /// <summary>
    /// False outside team modes, for unknown owners and for a negative team index.
    /// </summary>
    private bool SameTeam(Cell a, Cell b) =>
        IsTeams && ownerById.TryGetValue(a.OwnerId, out var oa) && ownerById.TryGetValue(b.OwnerId, out var ob)
        && oa.TeamIndex >= 0 && oa.TeamIndex == ob.TeamIndex;

    /// <summary>
    /// Lengths below 0.001 count as zero, falling back to the second vector and then to +X.
    /// </summary>
    private static Vector2 Unit(Vector2 value, Vector2 fallback) =>
        value.LengthSquared() > 1e-6f ? value.Normalized()
        : fallback.LengthSquared() > 1e-6f ? fallback.Normalized() : new Vector2(1f, 0f);
}
