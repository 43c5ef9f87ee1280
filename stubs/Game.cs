// Stand-in for the game server's own types (Stunlock.Core, ProjectM and its sub-namespaces): plain components and
// systems over the in-memory entity store of Unity.cs, with no game behind them. What the server does on its own
// (players joining, frames, deaths) is driven from ServerHost.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Stunlock.Core
{
    public readonly record struct PrefabGUID(int GuidHash);
}

namespace ProjectM.Network
{
    public struct NetworkedEntity
    {
        public Entity _Entity;
    }

    public struct User
    {
        public bool IsConnected;
        public bool IsBot;
        public bool IsAdmin;
        public ulong PlatformId;
        public FixedString64Bytes CharacterName;
        public NetworkedEntity LocalCharacter;
    }
}

namespace ProjectM.CastleBuilding
{
    public struct CastleFloor { }
}

namespace ProjectM.Scripting
{
    public struct AddItemResult
    {
        public bool Success;
    }

    public class ServerScriptMapper : SystemBase
    {
        public ServerGameManager GetServerGameManager() => new(EntityManager);
    }

    public class ServerGameManager
    {
        private readonly EntityManager _em;

        internal ServerGameManager(EntityManager em) => _em = em;

        /// <summary>Puts the items into a free slot of the character's inventory; fails when there is none.</summary>
        public AddItemResult TryAddInventoryItem(Entity character, PrefabGUID item, int amount)
        {
            Inventory inventory = _em.GetComponentData<Inventory>(character);
            if (inventory.Items.Count >= inventory.Slots) return new AddItemResult();
            inventory.Items.Add((item, amount));
            return new AddItemResult { Success = true };
        }

        /// <summary>Puts the items on the ground where the character stands.</summary>
        public Entity CreateDroppedItemEntity(Entity character, PrefabGUID item, int amount) =>
            _em.CreateEntity(new DroppedItem { Item = item, Amount = amount }, _em.GetComponentData<LocalToWorld>(character));
    }
}

namespace ProjectM
{
    public struct PlayerCharacter
    {
        public Entity UserEntity;
    }

    public struct CastleHeart { }

    /// <summary>Lives for the frame in which <see cref="Died"/> died.</summary>
    public struct DeathEvent
    {
        public Entity Died;
        public Entity Killer;
    }

    /// <summary>A buff is an entity of its own: its PrefabGUID, and this on the character it is on.</summary>
    public struct Buff
    {
        public Entity Target;
    }

    /// <summary>When the server removes a unit that was spawned with a lifetime.</summary>
    public struct LifeTime
    {
        public DateTime EndsAt;
    }

    public struct DroppedItem
    {
        public PrefabGUID Item;
        public int Amount;
    }

    public sealed class Inventory
    {
        public int Slots = 36;
        public readonly List<(PrefabGUID Item, int Amount)> Items = new();
    }

    public readonly record struct PrefabData(string AssetName);

    public class ServerBootstrapSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public class DeathEventListenerSystem : SystemBase
    {
        private EntityQuery _query;

        public EntityQuery _DeathEventQuery => _query ??= EntityManager.CreateEntityQuery(ComponentType.ReadOnly<DeathEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public class UnitSpawnerUpdateSystem : SystemBase
    {
        /// <summary>Creates the units at the point; a positive lifetime in seconds makes them expire.</summary>
        public void SpawnUnit(Entity empty, PrefabGUID unit, float3 position, int count, float minRange, float maxRange, float lifetime)
        {
            for (int i = 0; i < count; i++)
            {
                Entity e = EntityManager.CreateEntity(unit, new LocalToWorld { Position = position });
                if (lifetime > 0) EntityManager.SetComponentData(e, new LifeTime { EndsAt = DateTime.UtcNow.AddSeconds(lifetime) });
            }
        }

        /// <summary>Removes the units whose lifetime has run out.</summary>
        public void OnUpdate()
        {
            foreach (Entity e in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LifeTime>()).ToEntityArray(Allocator.Temp))
                if (EntityManager.GetComponentData<LifeTime>(e).EndsAt <= DateTime.UtcNow) EntityManager.DestroyEntity(e);
        }
    }

    public class PrefabCollectionSystem : SystemBase
    {
        /// <summary>The game's prefabs that the plug-in's defaults and settings name. An unknown GUID throws.</summary>
        public readonly Dictionary<PrefabGUID, PrefabData> _PrefabDataLookup = new (int, string)[]
        {
            (-301730941, "CHAR_Bandit_Thug"), (-1301144178, "CHAR_Bandit_Hunter"), (-1554428547, "CHAR_Bandit_Wolf"),
            (-1531666018, "Item_Ingredient_Stone"), (-1593377811, "Item_Ingredient_Wood_Standard"),
            (581443919, "Buff_InCombat"), (697095869, "Buff_InCombat_PvPVampire"),
        }.ToDictionary(p => new PrefabGUID(p.Item1), p => new PrefabData(p.Item2));
    }

    public static class BuffUtility
    {
        public static int GetBuffInstanceCount(EntityManager em, Entity character, PrefabGUID buff) => em
            .CreateEntityQuery(ComponentType.ReadOnly<Buff>(), ComponentType.ReadOnly<PrefabGUID>())
            .ToEntityArray(Allocator.Temp)
            .Count(e => em.GetComponentData<Buff>(e).Target == character && em.GetComponentData<PrefabGUID>(e) == buff);
    }

    public static class ServerChatUtils
    {
        public static void SendSystemMessageToClient(EntityManager em, User user, ref FixedString512Bytes text) =>
            em.World.ClientMessage?.Invoke(user, text.ToString());
    }
}
