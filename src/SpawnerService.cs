/*
 * Runs a timer-driven NPC spawner over the game's entity world, with Tick as the driver. On the
 * first tick after the world is ready, Tick calls Initialize. After that, each tick resolves due
 * pickups, prunes vanished entities and, once _nextSpawnAt has passed, reschedules and then spawns
 * a random group around a random eligible player. A spawn request returns no entity, so
 * SpawnGroupFor queues Pickup records, and CollectOne later turns them into Tracked entries and
 * Batch.Alive members. OnDeath then uses those entries to hand out loot and to broadcast when a
 * batch's Alive list runs empty. The command entry points (TrySpawnForCharacter,
 * TrySpawnRandomNow, TryFindPlayer and others) reuse the same player, group and spawn helpers and
 * the same static state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace NpcSpawner
{
    /// <summary>
    /// The core. Every so often it picks an online player who is not fighting, not shapeshifted
    /// and not opted out, picks a spawn group, spawns its NPC prefabs at free spots around that
    /// player (away from castle floors and castle hearts) and tells the player what is coming.
    /// NPCs killed by a player drop the configured loot. When the last NPC of a batch dies,
    /// everyone online is told that the hunt is over.
    /// </summary>
    internal static class SpawnerService
    {
        /// <summary>
        /// One generator is shared by the interval, player, group, position and loot-chance draws.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // Entities this mod spawned, so the death handling only fires for our own NPCs.
        private static readonly Dictionary<Entity, Spawned> Tracked = new Dictionary<Entity, Spawned>();

        // Spawn requests whose entities still have to be found in the world and tracked.
        private static readonly List<Pickup> _pickups = new List<Pickup>();

        /// <summary>One "wave" of spawns — the thing you watch burn down.</summary>
        internal sealed class Batch
        {
            /// <summary>
            /// GroupName and PlayerName are captured when the batch is created, so the success
            /// broadcast keeps the right names even if the player has left by then.
            /// </summary>
            public string GroupName;
            public string PlayerName;

            /// <summary>Entities of this wave that are still alive.</summary>
            public readonly List<Entity> Alive = new List<Entity>();
        }

        /// <summary>
        /// Per-entity record stored in Tracked, linking a spawned NPC to its loot key and its
        /// batch.
        /// </summary>
        private sealed class Spawned
        {
            /// <summary>
            /// GuidKey is the prefab id exactly as written in the config; DropLoot passes it to
            /// SpawnConfig.GetLoot.
            /// </summary>
            public string GuidKey;
            public Batch Batch;
        }

        /// <summary>
        /// A pending lookup, queued once per prefab entry of a spawn call that spawned at least one
        /// unit of it. The spawn call's result is not used, so entities are found later by prefab
        /// id and distance from Center.
        /// </summary>
        private sealed class Pickup
        {
            /// <summary>
            /// Guid is compared against PrefabGUID.GuidHash, while GuidKey is kept as the original
            /// string for the loot lookup.
            /// </summary>
            public int Guid;
            public string GuidKey;
            public Batch Batch;
            /// <summary>
            /// Center is the player's position at spawn time; only its x and z are used for the
            /// distance test.
            /// </summary>
            public float3 Center;
            /// <summary>
            /// Radius is at least 1, and CollectOne widens it by another 6 units.
            /// </summary>
            public float Radius;
            /// <summary>
            /// DueAt is set 1.5 seconds after the request, giving the spawned units time to appear.
            /// </summary>
            public DateTime DueAt;
        }

        // When the next spawn is allowed (UTC).
        private static DateTime _nextSpawnAt = DateTime.MinValue;

        /// <summary>
        /// These queries are created in Initialize and disposed in Shutdown, and _queriesCreated
        /// tells the rest of the code whether they can be used.
        /// </summary>
        private static EntityQuery _userQuery;
        private static EntityQuery _prefabQuery;
        private static EntityQuery _castleFloorQuery;
        private static EntityQuery _castleHeartQuery;
        /// <summary>
        /// GetPlayers and IsInsideCastleOrRoof check this flag and return empty or false while it
        /// is unset.
        /// </summary>
        private static bool _queriesCreated;
        private static bool _initialized;

        /// <summary>
        /// If the world is not ready, Initialize returns without setting _initialized, so Tick
        /// simply calls it again next time.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized || !Svc.Ready) return;
            _initialized = true;

            // Groups and loot have to be loaded before GroupNames, SpawnGroupFor or DropLoot read
            // them.
            SpawnConfig.LoadAll();

            _userQuery = Svc.EM.CreateEntityQuery(ComponentType.ReadOnly<User>());
            _prefabQuery = Svc.EM.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>());
            _castleFloorQuery = Svc.EM.CreateEntityQuery(ComponentType.ReadOnly<CastleFloor>(), ComponentType.ReadOnly<LocalToWorld>());
            _castleHeartQuery = Svc.EM.CreateEntityQuery(ComponentType.ReadOnly<CastleHeart>(), ComponentType.ReadOnly<LocalToWorld>());
            // The flag must be set before ScheduleNext runs, because with player scaling enabled
            // ScheduleNext calls GetPlayers, and GetPlayers returns nothing while the flag is
            // false.
            _queriesCreated = true;

            ReloadCombatBuffs();

            ScheduleNext("init");
            Plugin.Logger.LogInfo($"[NpcSpawner] ready. groups={SpawnConfig.Groups.Count}, loot={SpawnConfig.Loot.Count}, enabled={Settings.Enabled.Value}");
            Plugin.Logger.LogInfo($"[NpcSpawner] castle floors={_castleFloorQuery.CalculateEntityCount()}, castle hearts={_castleHeartQuery.CalculateEntityCount()}");
        }

        /// <summary>
        /// Shutdown resets everything, so the next ready Tick runs Initialize again and recreates
        /// the queries.
        /// </summary>
        internal static void Shutdown()
        {
            try
            {
                // Disposal is wrapped in try/catch because the world may already have been torn
                // down.
                if (_queriesCreated && Svc.Ready)
                {
                    _userQuery.Dispose();
                    _prefabQuery.Dispose();
                    _castleFloorQuery.Dispose();
                    _castleHeartQuery.Dispose();
                }
            }
            catch
            {
                // world already gone
            }

            _queriesCreated = false;
            // Pending pickups and tracked NPCs are discarded, so deaths of NPCs from before the
            // shutdown no longer trigger loot or announcements.
            Tracked.Clear();
            _pickups.Clear();
            _initialized = false;
        }

        /// <summary>Called after every ServerBootstrapSystem update (TickPatch).</summary>
        internal static void Tick()
        {
            if (!Svc.Ready) return;
            if (!_initialized)
            {
                // The tick that initializes does nothing else, so the first spawn check happens on
                // a later tick.
                Initialize();
                return;
            }

            // Track freshly spawned NPCs BEFORE checking whether the mod is enabled — a hunt
            // that was already running keeps going even while the mod is switched "off".
            CollectPickups();
            PruneTracked();

            if (!Settings.Enabled.Value) return;
            // With the default DateTime.MinValue, the first check would pass at once, but
            // Initialize always sets a real time first.
            if (DateTime.UtcNow < _nextSpawnAt) return;

            // The next time is scheduled before spawning, so an exception inside SpawnRandomGroup
            // still waits a full interval instead of retrying on every tick.
            ScheduleNext("auto");

            try
            {
                SpawnRandomGroup();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError(ex);
            }
        }

        private static void ScheduleNext(string reason)
        {
            // The lower bound is clamped to at least 5 seconds, and the upper bound to at least
            // the lower one.
            float lo = Math.Max(5f, Settings.IntervalMin.Value);
            float hi = Math.Max(lo, Settings.IntervalMax.Value);
            // The wait is drawn uniformly between lo and hi. For example, with 60 and 120 and a
            // draw of 0.5, the wait is 90 seconds.
            double wait = lo + Rng.NextDouble() * (hi - lo);
            if (Settings.IntervalScalesWithPlayers.Value)
            {
                List<PlayerRef> players = GetPlayers();
                // Scaling divides the wait by the number of online players. Continuing the
                // example, 3 players turn 90 seconds into 30, and zero players count as one. This
                // division can bring the wait below the 5-second floor.
                wait = wait / Math.Max(1, players.Count);
            }

            _nextSpawnAt = DateTime.UtcNow.AddSeconds(wait);
            Plugin.Logger.LogInfo($"[NpcSpawner] следующий спавн через {wait:0} сек ({reason}).");
        }

        // ------------------------------------------------------------------
        // Tracking: spawned units appear a moment after the request, so they
        // are looked up near the spawn point once the request is due.
        // ------------------------------------------------------------------

        private static void CollectPickups()
        {
            // The loop walks backwards so that RemoveAt never shifts an entry that has not been
            // visited yet.
            if (_pickups.Count == 0) return;

            DateTime now = DateTime.UtcNow;
            for (int i = _pickups.Count - 1; i >= 0; i--)
            {
                Pickup p = _pickups[i];
                if (now < p.DueAt) continue;
                // A pickup is removed before it is processed, so a pickup that throws is logged
                // once and not retried.
                _pickups.RemoveAt(i);
                try { CollectOne(p); }
                catch (Exception ex) { Plugin.Logger.LogError(ex); }
            }
        }

        /// <summary>
        /// Scans every entity that has a PrefabGUID and claims each untracked one with the pickup's
        /// prefab id that lies within reach of Center.
        /// </summary>
        private static void CollectOne(Pickup p)
        {
            using NativeArray<Entity> all = _prefabQuery.ToEntityArray(Allocator.Temp);
            // The distance is compared squared and horizontally only. For example, a radius of 10
            // gives (10+6)² = 256, so entities up to 16 units away on x/z are accepted.
            float r2 = (p.Radius + 6f) * (p.Radius + 6f);
            foreach (Entity e in all)
            {
                // Skipping entities that are already tracked keeps two pickups for the same prefab
                // in the same area from claiming one entity twice.
                if (Tracked.ContainsKey(e)) continue; // already ours

                PrefabGUID guid;
                try { guid = Svc.EM.GetComponentData<PrefabGUID>(e); }
                catch { continue; }
                if (guid.GuidHash != p.Guid) continue;

                if (!TryGetPosition(e, out var pos)) continue;
                float dx = pos.x - p.Center.x, dz = pos.z - p.Center.z;
                if (dx * dx + dz * dz > r2) continue; // someone else's same NPC elsewhere

                Tracked[e] = new Spawned { GuidKey = p.GuidKey, Batch = p.Batch };
                // p.Batch may be null, in which case the entity is tracked for loot but belongs to
                // no batch.
                p.Batch?.Alive.Add(e);
            }
        }

        /// <summary>
        /// Drops tracked entities that no longer exist, for example after their lifetime despawn.
        /// This path sends no success broadcast.
        /// </summary>
        private static void PruneTracked()
        {
            if (Tracked.Count == 0) return;
            // Removals are gathered first, because a Dictionary cannot be changed while its keys
            // are being enumerated.
            List<Entity> gone = null;
            foreach (Entity e in Tracked.Keys)
                if (!Svc.EM.Exists(e)) (gone ??= new List<Entity>()).Add(e);
            if (gone == null) return;
            foreach (Entity e in gone)
            {
                if (Tracked.TryGetValue(e, out Spawned s)) s.Batch?.Alive.Remove(e);
                Tracked.Remove(e);
            }
        }

        // ------------------------------------------------------------------
        // Players
        // ------------------------------------------------------------------

        private struct PlayerRef
        {
            public Entity UserEntity;
            public Entity Character;
            public float3 Position;
        }

        /// <summary>
        /// Returns connected, non-bot users whose character exists and has a readable position, in
        /// query order. Before the queries exist, it returns an empty list.
        /// </summary>
        private static List<PlayerRef> GetPlayers()
        {
            var result = new List<PlayerRef>();
            if (!Svc.Ready || !_queriesCreated) return result;

            using NativeArray<Entity> users = _userQuery.ToEntityArray(Allocator.Temp);
            foreach (Entity userEntity in users)
            {
                User user;
                try { user = Svc.EM.GetComponentData<User>(userEntity); }
                catch { continue; }

                // Disconnected users and bots are never counted, whether for spawn targets,
                // interval scaling or broadcasts.
                if (!user.IsConnected || user.IsBot) continue;

                Entity ch = user.LocalCharacter._Entity;
                if (ch == Entity.Null || !Svc.EM.Exists(ch)) continue;
                if (!TryGetPosition(ch, out float3 pos)) continue;

                result.Add(new PlayerRef { UserEntity = userEntity, Character = ch, Position = pos });
            }
            return result;
        }

        /// <summary>Platform id of a connected user's entity, or 0 when it can't be read.</summary>
        private static ulong PlatformIdOf(Entity userEntity)
        {
            // A return value of 0 means unknown. TryFindPlayer treats it as no match, and
            // OptOut.IsOptedOut receives it as is.
            try { return Svc.EM.GetComponentData<User>(userEntity).PlatformId; }
            catch { return 0UL; }
        }

        /// <summary>
        /// Finds a currently connected player by character name (whole name, a prefix, or —
        /// even while they are offline — something still remembered from the opt-out list) and
        /// returns their platform id so the same preference can be changed.
        /// </summary>
        internal static bool TryFindPlayer(string name, out ulong platformId, out string realName)
        {
            platformId = 0UL;
            realName = null;

            if (string.IsNullOrWhiteSpace(name)) return false;
            // Matching always tries both the typed text and its RepairMojibake form, so a name
            // that arrived as garbled Latin-1 still matches.
            string q = name.Trim();
            string repaired = RepairMojibake(q);

            foreach (PlayerRef p in GetPlayers())
            {
                string n = SafeUserName(p.UserEntity);
                if (n == null) continue;
                // The first online player in query order that matches exactly or by prefix is
                // used. Unlike TryFindOnlineCharacter, an ambiguous prefix is not rejected here.
                if (string.Equals(n, q, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, repaired, StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith(repaired, StringComparison.OrdinalIgnoreCase))
                {
                    platformId = PlatformIdOf(p.UserEntity);
                    realName = n;
                    // When a matching player's platform id cannot be read, the method returns
                    // false without falling back to the opt-out list.
                    return platformId != 0UL;
                }
            }

            // The fallback passes only the trimmed text, not the repaired form, to
            // OptOut.TryFindByName.
            return OptOut.TryFindByName(q, out platformId, out realName);
        }

        /// <summary>
        /// Reads LocalToWorld first and falls back to Translation. It returns false when neither
        /// component is present, and callers then skip the entity.
        /// </summary>
        private static bool TryGetPosition(Entity e, out float3 pos)
        {
            if (Svc.EM.HasComponent<LocalToWorld>(e))
            {
                pos = Svc.EM.GetComponentData<LocalToWorld>(e).Position;
                return true;
            }
            if (Svc.EM.HasComponent<Translation>(e))
            {
                pos = Svc.EM.GetComponentData<Translation>(e).Value;
                return true;
            }
            pos = default;
            return false;
        }

        // ------------------------------------------------------------------
        // "Don't spawn while the player is fighting"
        //
        // A buff is checked through ProjectM.BuffUtility.GetBuffInstanceCount, which returns
        // a plain count of the matching buff instances on the character.
        // ------------------------------------------------------------------

        private static readonly List<int> _combatBuffs = new List<int>();

        // Shapeshift forms; no spawns are made on a player while one of them is active.
        private static readonly int[] FormBuffs = { 1205505492, 902394170, -1038422434, 124832551 };

        /// <summary>True while the character carries one of the configured combat buffs.</summary>
        internal static bool IsInCombat(Entity character)
        {
            // Returns true as soon as any configured buff has a count above zero. A lookup that
            // throws counts as absent, and an empty _combatBuffs list means no one is ever in
            // combat.
            if (!Svc.Ready || character == Entity.Null) return false;
            foreach (int raw in _combatBuffs)
            {
                try
                {
                    if (BuffUtility.GetBuffInstanceCount(Svc.EM, character, new PrefabGUID(raw)) > 0) return true;
                }
                catch { }
            }
            return false;
        }

        internal static bool IsShapeshifted(Entity character)
        {
            // Same test as IsInCombat, but it uses the fixed FormBuffs list instead of the
            // configured one.
            if (!Svc.Ready || character == Entity.Null) return false;
            foreach (int raw in FormBuffs)
            {
                try
                {
                    if (BuffUtility.GetBuffInstanceCount(Svc.EM, character, new PrefabGUID(raw)) > 0) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>Re-reads the combat-buff GUID list from config.</summary>
        internal static void ReloadCombatBuffs()
        {
            // The list is cleared first, so a reload replaces the old buffs instead of adding to
            // them.
            _combatBuffs.Clear();
            foreach (string part in (Settings.CombatBuffGuids.Value ?? string.Empty).Split(','))
            {
                // Entries that are not integers are skipped silently. For example, " 12 ,x," keeps
                // only 12, and that only if the next check finds a prefab name for it.
                if (!int.TryParse(part.Trim(), out int raw)) continue;

                string label = Svc.PrefabName(raw);
                // Ids for which Svc.PrefabName returns nothing are logged as a warning and left
                // out of the combat check.
                if (string.IsNullOrEmpty(label))
                {
                    Plugin.Logger.LogWarning($"[NpcSpawner] бафф '{raw}' не найден в префабах — пропускаю его в проверке боя.");
                    continue;
                }

                _combatBuffs.Add(raw);
                Plugin.Logger.LogInfo($"[NpcSpawner] бафф боя: {raw} = {label}");
            }

            if (_combatBuffs.Count == 0)
                Plugin.Logger.LogWarning("[NpcSpawner] список баффов боя пуст — игроки в бою пропускаться НЕ будут.");
        }

        /// <summary>
        /// Opt-out is always honoured, but the combat and shapeshift filters apply only when
        /// SkipPlayersInCombat is on.
        /// </summary>
        private static List<PlayerRef> GetSpawnablePlayers()
        {
            var all = GetPlayers();

            var free = new List<PlayerRef>();
            foreach (PlayerRef p in all)
            {
                if (OptOut.IsOptedOut(PlatformIdOf(p.UserEntity))) continue;
                if (Settings.SkipPlayersInCombat.Value
                    && (IsInCombat(p.Character) || IsShapeshifted(p.Character))) continue;
                free.Add(p);
            }
            return free;
        }

        // ------------------------------------------------------------------
        // Spawning
        // ------------------------------------------------------------------

        private static void SpawnRandomGroup()
        {
            List<PlayerRef> players = GetSpawnablePlayers();
            if (players.Count == 0)
            {
                Plugin.Logger.LogInfo("[NpcSpawner] нет подходящих игроков (онлайн и не в бою) — ждём.");
                return;
            }

            // GroupNames includes only groups that have prefabs, so the indexing into
            // SpawnConfig.Groups below finds an entry.
            IReadOnlyList<string> names = GroupNames;
            if (names.Count == 0)
            {
                Plugin.Logger.LogWarning("[NpcSpawner] в npcs.json нет ни одной группы с Prefabs.");
                return;
            }

            // The group is chosen once, and every player attempt below uses that same group.
            string groupName = names[Rng.Next(names.Count)];
            SpawnGroup group = SpawnConfig.Groups[groupName];

            // Try a couple of players until one has room around them.
            int tries = Math.Min(3, players.Count);
            // Players are drawn with replacement, so the same player may be drawn more than once
            // across the up to 3 attempts.
            for (int i = 0; i < tries; i++)
            {
                PlayerRef p = players[Rng.Next(players.Count)];
                string who = SafeUserName(p.UserEntity);

                // A return of 0 means every unit of every prefab entry failed to find a free spot
                // or failed to spawn.
                int done = SpawnGroupFor(p.UserEntity, p.Character, p.Position, groupName, group, announce: true);
                if (done > 0)
                {
                    Plugin.Logger.LogInfo($"[NpcSpawner] группа '{groupName}': заспавнено {done} НПС у игрока {who}.");
                    if (Settings.GlobalAnnounce.Value)
                        Broadcast(string.Format(Settings.GlobalSpawnMessage.Value, who, groupName, done));
                    return;
                }
            }

            Plugin.Logger.LogInfo("[NpcSpawner] не нашлось свободного места (замки/крыши) — пропускаем спавн.");
        }

        /// <summary>
        /// Spawns one group around one player. Returns the number actually spawned (0 if everywhere
        /// around the player is a castle). <paramref name="announce"/> controls the private
        /// message to the player.
        /// </summary>
        internal static int SpawnGroupFor(Entity userEntity, Entity character, float3 center, string groupName, SpawnGroup group, bool announce)
        {
            int total = 0;
            float lifetime = Settings.LifetimeSeconds.Value;
            // A non-positive lifetime setting is turned into -1 before it is handed to SpawnUnit.
            if (lifetime <= 0f) lifetime = -1f;

            // The batch is created up front. If nothing spawns, no pickup references it and it is
            // simply dropped.
            var batch = new Batch { GroupName = groupName, PlayerName = SafeUserName(userEntity) };

            // Each Prefabs entry maps a prefab id string to a unit count. Entries with a count of
            // 0 or less, or with a key that is not an integer, are skipped.
            foreach (KeyValuePair<string, int> kv in group.Prefabs)
            {
                if (kv.Value <= 0) continue;
                if (!int.TryParse(kv.Key, out int guid))
                {
                    Plugin.Logger.LogWarning($"[NpcSpawner] некорректный id НПС: '{kv.Key}'.");
                    continue;
                }

                int before = total;
                for (int k = 0; k < kv.Value; k++)
                {
                    // Each unit gets its own free-spot search. The first failure ends this prefab
                    // entry, but later entries still try.
                    if (!TryFindFreePosition(center, group.RandomAround, out float2 flat))
                        break; // whole area is a castle — give up on this prefab

                    // total counts requests that did not throw. The number of entities that
                    // actually appear may differ.
                    if (SpawnOne(character, guid, kv.Key, flat, lifetime))
                        total++;
                }

                // The spawned units only appear a moment later, so they are looked up
                // around the player shortly afterwards and added to this batch. A prefab that
                // spawned nothing queues no lookup, so it claims no natural NPCs nearby.
                if (total == before) continue;
                // One pickup is queued per prefab entry, no matter how many units it spawned, and
                // CollectOne claims every matching entity within range.
                _pickups.Add(new Pickup
                {
                    Guid = guid,
                    GuidKey = kv.Key,
                    Batch = batch,
                    Center = center,
                    Radius = Math.Max(1f, group.RandomAround),
                    DueAt = DateTime.UtcNow.AddSeconds(1.5)
                });
            }

            // The AnnounceMessage format receives {0} the group name and {1} the total.
            if (total > 0 && announce && Settings.Announce.Value)
                SendToUser(userEntity, string.Format(Settings.AnnounceMessage.Value, groupName, total));

            return total;
        }

        /// <summary>
        /// Returns true when SpawnUnit did not throw; spawn errors are logged and reported as
        /// false.
        /// </summary>
        private static bool SpawnOne(Entity character, int guid, string guidKey, float2 flat, float lifetime)
        {
            try
            {
                // The height comes from the character, lifted by 3 units, because the free spot
                // has only x and z. Without a readable character position it falls back to 0 + 3.
                float y = (TryGetPosition(character, out float3 cp) ? cp.y : 0f) + 3f;
                // flat.y holds the world z coordinate, since float2 stores only the horizontal
                // plane.
                var pos = new float3(flat.x, y, flat.y);

                Svc.UnitSpawner.SpawnUnit(Entity.Null, new PrefabGUID(guid), pos, 1, 1f, 1f, lifetime);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[NpcSpawner] не удалось заспавнить НПС {guid}: {ex.Message}");
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Positioning
        // ------------------------------------------------------------------

        private static float2 RandomAround(float3 center, float radius)
        {
            // Radii below 1 are raised to 1, so points never collapse onto the player.
            if (radius < 1f) radius = 1f;

            // sqrt so points cover the disc evenly instead of piling up in the middle.
            double angle = Rng.NextDouble() * Math.PI * 2.0;
            // For example, with a radius of 10 and a draw of 0.25, the distance is √0.25 × 10 = 5.
            double r = Math.Sqrt(Rng.NextDouble()) * radius;
            return new float2(center.x + (float)(Math.Cos(angle) * r), center.z + (float)(Math.Sin(angle) * r));
        }

        /// <summary>
        /// Makes up to 15 random draws and returns the first one that is not blocked by a castle.
        /// </summary>
        private static bool TryFindFreePosition(float3 center, float radius, out float2 flat)
        {
            for (int attempt = 0; attempt < 15; attempt++)
            {
                float2 candidate = RandomAround(center, radius);
                // Candidates are tested at the player's height, which lets the floor check tell
                // storeys apart.
                if (!IsInsideCastleOrRoof(new float3(candidate.x, center.y, candidate.y)))
                {
                    flat = candidate;
                    return true;
                }
            }
            flat = default;
            return false;
        }

        /// <summary>
        /// True when the point is close to a castle floor tile on about the same height, or
        /// close to a castle heart.
        /// </summary>
        private static bool IsInsideCastleOrRoof(float3 pos)
        {
            // With BlockNearCastles off, every point counts as free, and DebugSnapshot reports
            // false.
            if (!Settings.BlockNearCastles.Value) return false;
            if (!_queriesCreated) return false;

            // The floor radius is clamped to at least 1. For example, a setting of 0.5 becomes 1,
            // so f2 = 1.
            float floorRadius = Math.Max(1f, Settings.CastleBlockRadius.Value);
            float f2 = floorRadius * floorRadius;

            using NativeArray<Entity> floors = _castleFloorQuery.ToEntityArray(Allocator.Temp);
            // All castle floors are scanned on every call, and this can happen up to 15 times per
            // unit spawned.
            foreach (Entity e in floors)
            {
                float3 at;
                try { at = Svc.EM.GetComponentData<LocalToWorld>(e).Position; }
                catch { continue; }
                float dx = at.x - pos.x, dz = at.z - pos.z;
                if (dx * dx + dz * dz > f2) continue;
                // A floor that is more than 12 units above or below the point does not block it.
                if (Math.Abs(at.y - pos.y) > 12f) continue; // floor on the storey above/below
                return true;
            }

            // Hearts use a minimum radius of 4 and ignore height completely.
            float heartRadius = Math.Max(4f, Settings.CastleHeartRadius.Value);
            float h2 = heartRadius * heartRadius;

            using NativeArray<Entity> hearts = _castleHeartQuery.ToEntityArray(Allocator.Temp);
            foreach (Entity e in hearts)
            {
                float3 at;
                try { at = Svc.EM.GetComponentData<LocalToWorld>(e).Position; }
                catch { continue; }
                float dx = at.x - pos.x, dz = at.z - pos.z;
                if (dx * dx + dz * dz <= h2) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Deaths and loot
        // ------------------------------------------------------------------

        internal static void OnDeath(DeathEventListenerSystem system)
        {
            // The early exit skips reading the death events while no spawned NPC is tracked.
            if (Tracked.Count == 0) return;

            EntityManager em = system.EntityManager;
            using NativeArray<DeathEvent> events = system._DeathEventQuery.ToComponentDataArray<DeathEvent>(Allocator.Temp);
            foreach (DeathEvent ev in events)
            {
                Entity died = ev.Died;
                if (!Tracked.TryGetValue(died, out Spawned s)) continue;

                // Tracking is removed for any death, including kills by other NPCs, so each entity
                // is handled at most once.
                Tracked.Remove(died);
                s.Batch?.Alive.Remove(died);

                Entity killer = ev.Killer;
                // Loot and the success broadcast happen only when the killer has PlayerCharacter.
                // A batch whose last unit dies some other way is never announced.
                if (killer == Entity.Null || !em.HasComponent<PlayerCharacter>(killer)) continue;

                if (Settings.LootEnabled.Value)
                    DropLoot(em, killer, s.GuidKey);

                // The SuccessMessage format receives {0} the player name stored in the batch and
                // {1} the group name.
                if (s.Batch != null && s.Batch.Alive.Count == 0 && Settings.SuccessAnnounce.Value)
                    Broadcast(string.Format(Settings.SuccessMessage.Value, s.Batch.PlayerName, s.Batch.GroupName));
            }
        }

        private static void DropLoot(EntityManager em, Entity killer, string npcGuid)
        {
            // A null or empty loot list means this prefab drops nothing and no message is sent.
            List<LootEntry> loot = SpawnConfig.GetLoot(npcGuid);
            if (loot == null || loot.Count == 0) return;

            int given = 0;
            int lastItem = 0;
            foreach (LootEntry entry in loot)
            {
                // Entries with ItemId 0 are skipped.
                if (entry.ItemId == 0) continue;
                // A Chance of 1 or more always drops. Otherwise the entry drops when the draw is
                // at or below Chance, so 0.25 drops for draws from 0 to 0.25.
                if (entry.Chance < 1f && Rng.NextDouble() > entry.Chance) continue;

                // An Amount of 0 or less is treated as 1.
                int amount = entry.Amount > 0 ? entry.Amount : 1;
                var item = new PrefabGUID(entry.ItemId);

                bool added = false;
                try { added = Svc.GameManager.TryAddInventoryItem(killer, item, amount).Success; }
                catch (Exception ex) { Plugin.Logger.LogError(ex); }

                // Full inventory: drop it on the ground instead.
                if (!added)
                {
                    // When the item cannot be added to the inventory, it is created as a dropped
                    // item at the killer instead.
                    try { Svc.GameManager.CreateDroppedItemEntity(killer, item, amount); }
                    catch (Exception ex) { Plugin.Logger.LogError(ex); }
                }

                // given adds up amounts across entries. For example, 2 of one item and 3 of
                // another give 5, and lastItem ends up as the second item's id.
                given += amount;
                lastItem = entry.ItemId;
            }

            if (given > 0 && Settings.NotifyKiller.Value)
            {
                try
                {
                    Entity userEntity = em.GetComponentData<PlayerCharacter>(killer).UserEntity;
                    // The NotifyMessage format receives {0} the total amount and {1} the raw id of
                    // the last item.
                    SendToUser(userEntity, string.Format(Settings.NotifyMessage.Value, given, lastItem));
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogDebug($"[NpcSpawner] сообщение о добыче не отправлено: {ex.Message}");
                }
            }
        }

        // ------------------------------------------------------------------
        // Groups and commands
        // ------------------------------------------------------------------

        /// <summary>Names of the groups that have at least one prefab.</summary>
        internal static IReadOnlyList<string> GroupNames
        {
            get
            {
                // The list is rebuilt on every access, in the dictionary's enumeration order, with
                // groups that are null or have no prefabs left out.
                var result = new List<string>();
                if (SpawnConfig.Groups != null)
                {
                    foreach (KeyValuePair<string, SpawnGroup> kv in SpawnConfig.Groups)
                    {
                        if (kv.Value != null && kv.Value.Prefabs != null && kv.Value.Prefabs.Count > 0)
                            result.Add(kv.Key);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Resolves a group by its exact key, a case-insensitive name, or a unique prefix.
        /// </summary>
        internal static bool TryResolveGroup(string input, out string key)
        {
            key = null;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string q = input.Trim();
            string repaired = RepairMojibake(q);

            // The case-sensitive key lookup runs first and accepts any configured key, even a
            // group with no prefabs.
            if (SpawnConfig.Groups.ContainsKey(q))
            {
                key = q;
                return true;
            }
            if (SpawnConfig.Groups.ContainsKey(repaired))
            {
                key = repaired;
                return true;
            }

            string prefixMatch = null;
            // After that, only groups that have prefabs are considered, compared
            // case-insensitively on their trimmed names.
            foreach (string name in GroupNames)
            {
                string n = name.Trim();
                bool exact = string.Equals(n, q, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(n, repaired, StringComparison.OrdinalIgnoreCase);
                bool prefix = n.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
                              n.StartsWith(repaired, StringComparison.OrdinalIgnoreCase);
                if (!exact && !prefix) continue;

                if (exact)
                {
                    key = name;
                    return true;
                }

                // A second prefix match makes the input ambiguous and fails. For example, "gh"
                // with groups "ghouls" and "ghosts" returns false.
                if (prefixMatch != null) return false; // ambiguous prefix
                prefixMatch = name;
            }

            if (prefixMatch != null)
            {
                key = prefixMatch;
                return true;
            }
            return false;
        }

        /// <summary>Undoes UTF-8 text that arrived read as Latin-1 (e.g. Cyrillic typed in chat).</summary>
        private static string RepairMojibake(string s)
        {
            // Latin-1 turns each char up to 255 into one byte, and decoding those bytes as UTF-8
            // rebuilds multi-byte characters that were split apart. Plain ASCII comes back
            // unchanged.
            try
            {
                return Encoding.UTF8.GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(s));
            }
            catch
            {
                // On any encoding error, the input is returned as it is.
                return s;
            }
        }

        /// <summary>
        /// Builds human-readable status lines in Russian for a debug command. It reports counts
        /// and, for each online player, the combat test and the castle test at the player's own
        /// position.
        /// </summary>
        internal static List<string> DebugSnapshot()
        {
            var lines = new List<string>();
            if (!Svc.Ready)
            {
                lines.Add("мир ещё не готов");
                return lines;
            }

            List<PlayerRef> players = GetPlayers();
            lines.Add($"игроков онлайн: {players.Count}; групп: {GroupNames.Count}");
            lines.Add($"плит замка видно: {(_queriesCreated ? _castleFloorQuery.CalculateEntityCount() : 0)}; сердец замка: {(_queriesCreated ? _castleHeartQuery.CalculateEntityCount() : 0)}");
            lines.Add($"баффов боя в списке: {_combatBuffs.Count}");
            foreach (PlayerRef p in players)
            {
                bool inCombat = IsInCombat(p.Character);
                // This tests the player's own position, not a spawn candidate.
                bool inCastle = IsInsideCastleOrRoof(p.Position);
                lines.Add($"{SafeUserName(p.UserEntity)}: в бою={inCombat}, в замке/под крышей={inCastle}");
            }
            return lines;
        }

        /// <summary>
        /// The checks run in order: world ready, group given and resolved, character alive with a
        /// position, not in combat, not shapeshifted. The first failure sets error and returns
        /// false.
        /// </summary>
        internal static bool TrySpawnForCharacter(Entity character, string groupName, out int spawned, out string error)
        {
            spawned = 0;
            error = null;

            if (!Svc.Ready)
            {
                error = "мод ещё не готов (мир не загружен)";
                return false;
            }
            if (string.IsNullOrWhiteSpace(groupName))
            {
                error = "не указана группа";
                return false;
            }

            if (!TryResolveGroup(groupName, out string key))
            {
                Plugin.Logger.LogWarning($"[NpcSpawner] группа '{groupName}' не найдена. Есть: {string.Join(", ", GroupNames)}");
                error = "группа '" + groupName + "' не найдена — смотри .npcs list";
                return false;
            }

            SpawnGroup group = SpawnConfig.Groups[key];
            // The resolved config key replaces the typed text, so the log and the announcement use
            // the configured name.
            groupName = key;

            if (character == Entity.Null || !Svc.EM.Exists(character))
            {
                error = "персонаж не найден";
                return false;
            }
            if (!TryGetPosition(character, out float3 pos))
            {
                error = "не удалось определить позицию игрока";
                return false;
            }
            // The combat check follows SkipPlayersInCombat, but the shapeshift check below always
            // applies.
            if (Settings.SkipPlayersInCombat.Value && IsInCombat(character))
            {
                error = "игрок сейчас в бою — спавн запрещён";
                return false;
            }
            if (IsShapeshifted(character))
            {
                error = "игрок в форме зверя (мышь/крыса/жаба/паук) — спавн запрещён";
                return false;
            }

            // If no owning user is found, userEntity stays Null. The batch then records "?" as the
            // player, and the private announcement is skipped.
            Entity userEntity = Entity.Null;
            try
            {
                if (Svc.EM.HasComponent<PlayerCharacter>(character))
                    userEntity = Svc.EM.GetComponentData<PlayerCharacter>(character).UserEntity;
            }
            catch { }

            spawned = SpawnGroupFor(userEntity, character, pos, groupName, group, announce: true);
            // 0 spawned is reported as no free space, although spawn errors also lead here.
            if (spawned <= 0)
            {
                error = "рядом нет свободного места — тут замок или крыша";
                return false;
            }
            return true;
        }

        /// <summary>Finds an online character by exact name, or by a prefix that matches only one player.</summary>
        internal static bool TryFindOnlineCharacter(string name, out Entity character)
        {
            // An exact case-insensitive match wins immediately. A prefix match counts only when
            // exactly one player has it, so "Al" matching "Alder" and "Alpha" gives 2 and returns
            // false.
            character = Entity.Null;
            if (string.IsNullOrWhiteSpace(name)) return false;

            string q = name.Trim();
            string repaired = RepairMojibake(q);

            Entity prefixMatch = Entity.Null;
            int prefixCount = 0;
            foreach (PlayerRef p in GetPlayers())
            {
                // SafeUserName returns "?" rather than null, so the comparisons below never see a
                // null name.
                string n = SafeUserName(p.UserEntity);
                if (string.Equals(n, q, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, repaired, StringComparison.OrdinalIgnoreCase))
                {
                    character = p.Character;
                    return true;
                }
                if (n.StartsWith(q, StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith(repaired, StringComparison.OrdinalIgnoreCase))
                {
                    prefixMatch = p.Character;
                    prefixCount++;
                }
            }

            if (prefixCount == 1)
            {
                character = prefixMatch;
                return true;
            }
            return false;
        }

        internal static bool TrySpawnRandomNow(out string info)
        {
            info = null;

            // Uses the same eligibility filter as the timed spawn.
            List<PlayerRef> players = GetSpawnablePlayers();
            if (players.Count == 0)
            {
                info = "нет игроков онлайн (или все в бою)";
                return false;
            }

            IReadOnlyList<string> names = GroupNames;
            if (names.Count == 0)
            {
                info = "нет групп в npcs.json";
                return false;
            }

            PlayerRef p = players[Rng.Next(players.Count)];
            string groupName = names[Rng.Next(names.Count)];
            // Returns true even when done is 0, and info then reports 0 NPCs.
            int done = SpawnGroupFor(p.UserEntity, p.Character, p.Position, groupName, SpawnConfig.Groups[groupName], announce: true);
            info = $"группа '{groupName}' ({done} НПС) у игрока {SafeUserName(p.UserEntity)}";
            // Rescheduling restarts the automatic timer, so a manual spawn is not followed closely
            // by an automatic one.
            ScheduleNext("manual");
            return true;
        }

        // ------------------------------------------------------------------
        // Chat
        // ------------------------------------------------------------------

        private static void SendToUser(Entity userEntity, string message)
        {
            try
            {
                // A missing user and an empty message are both ignored silently, which covers a
                // Null owner from TrySpawnForCharacter.
                if (userEntity == Entity.Null || !Svc.EM.Exists(userEntity)) return;
                if (string.IsNullOrEmpty(message)) return;

                User user = Svc.EM.GetComponentData<User>(userEntity);
                // The message is cut to 480 UTF-8 bytes, leaving headroom below the 512-byte fixed
                // string.
                FixedString512Bytes text = Truncate(message, 480);
                ServerChatUtils.SendSystemMessageToClient(Svc.EM, user, ref text);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[NpcSpawner] сообщение не отправлено: {ex.Message}");
            }
        }

        /// <summary>Cuts the string so its UTF-8 form fits into <paramref name="maxBytes"/>.</summary>
        private static string Truncate(string s, int maxBytes)
        {
            try
            {
                // Text that already fits is returned unchanged, so the slow path below runs only
                // for long messages.
                if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;

                int len = s.Length;
                // Drops one char at a time and measures again. For example, 300 Cyrillic chars
                // take 600 bytes and shrink to 240 chars, which is 480 bytes.
                while (len > 0 && Encoding.UTF8.GetByteCount(s.Substring(0, len)) > maxBytes)
                    len--;
                return s.Substring(0, len);
            }
            catch
            {
                return s;
            }
        }

        private static void Broadcast(string message)
        {
            // Every connected player receives the message, including those who opted out of
            // spawns.
            foreach (PlayerRef p in GetPlayers())
                SendToUser(p.UserEntity, message);
        }

        private static string SafeUserName(Entity userEntity)
        {
            try
            {
                // "?" stands in for a missing entity or an unreadable name, so log and chat lines
                // never hold null.
                if (userEntity == Entity.Null || !Svc.EM.Exists(userEntity)) return "?";
                return Svc.EM.GetComponentData<User>(userEntity).CharacterName.ToString();
            }
            catch
            {
                return "?";
            }
        }
    }
}
