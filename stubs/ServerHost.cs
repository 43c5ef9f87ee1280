// Stand-in for the game server's own part, which the plug-in only hooks into: the world and its systems, players
// joining and leaving, frames, chat, deaths, castles, buffs and inventories, on the entity store of Unity.cs.
// The example and the tests both drive the server through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using VampireCommandFramework;

namespace Stubs;

public sealed class ServerHost : IDisposable
{
    private readonly Dictionary<string, Entity> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _chat = new(StringComparer.OrdinalIgnoreCase);

    public ServerHost()
    {
        foreach (SystemBase system in new SystemBase[]
        {
            new ServerBootstrapSystem(), new DeathEventListenerSystem(), new UnitSpawnerUpdateSystem(),
            new ServerScriptMapper(), new PrefabCollectionSystem(),
        })
            World.AddSystem(system);

        World.ClientMessage = (user, text) =>
        {
            string name = user.CharacterName.ToString();
            _chat[name].Add(text);
            OnChat?.Invoke(name, text);
        };
    }

    public World World { get; } = new();

    public EntityManager EM => World.EntityManager;

    /// <summary>Called with the player's name and the text of every chat message a player receives.</summary>
    public Action<string, string> OnChat;

    /// <summary>
    /// The player connects with a character standing at the point; a new name gets a user, a character with an
    /// empty inventory and a platform id made from the name.
    /// </summary>
    public Entity Join(string name, bool admin = false, float x = 0, float z = 0)
    {
        if (!_users.ContainsKey(name))
        {
            Entity character = EM.CreateEntity(new Inventory());
            ulong id = name.Aggregate(14695981039346656037UL, (h, c) => (h ^ c) * 1099511628211UL);
            _users[name] = EM.CreateEntity(new User { PlatformId = id, CharacterName = name, LocalCharacter = new NetworkedEntity { _Entity = character } });
            EM.SetComponentData(character, new PlayerCharacter { UserEntity = _users[name] });
            _chat[name] = new List<string>();
        }
        EM.SetComponentData(Character(name), At(x, 0, z));
        SetConnected(name, true, admin);
        World.GetExistingSystemManaged<ServerBootstrapSystem>().OnUserConnected();
        return Character(name);
    }

    public void Leave(string name) => SetConnected(name, false, EM.GetComponentData<User>(_users[name]).IsAdmin);

    private void SetConnected(string name, bool connected, bool admin)
    {
        User user = EM.GetComponentData<User>(_users[name]);
        user.IsConnected = connected;
        user.IsAdmin = admin;
        EM.SetComponentData(_users[name], user);
    }

    public Entity Character(string name) => EM.GetComponentData<User>(_users[name]).LocalCharacter._Entity;

    public IReadOnlyList<string> Chat(string name) => _chat[name];

    public IEnumerable<string> Players => _users.Keys;

    /// <summary>The player's chat line goes to the command framework.</summary>
    public void Say(string name, string line) => CommandRegistry.Handle(new ChatCommandContext(EM, _users[name]), line);

    /// <summary>Runs server frames, about 50 a second, for that much wall-clock time.</summary>
    public void Run(double seconds)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            World.GetExistingSystemManaged<ServerBootstrapSystem>().OnUpdate();
            World.GetExistingSystemManaged<UnitSpawnerUpdateSystem>().OnUpdate();
            Thread.Sleep(20);
        } while (DateTime.UtcNow < until);
    }

    /// <summary>NPC units: entities with a prefab and a place.</summary>
    public List<Entity> Units() => EM.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<LocalToWorld>())
        .ToEntityArray(Allocator.Temp).ToList();

    public List<DroppedItem> Dropped() => EM.CreateEntityQuery(ComponentType.ReadOnly<DroppedItem>())
        .ToComponentDataArray<DroppedItem>(Allocator.Temp).ToList();

    public Inventory InventoryOf(string name) => EM.GetComponentData<Inventory>(Character(name));

    public float3 Position(Entity e) => EM.GetComponentData<LocalToWorld>(e).Position;

    /// <summary>The player's character kills up to <paramref name="count"/> units within 40 m; returns how many.</summary>
    public int Kill(string name, int count = int.MaxValue)
    {
        float3 at = Position(Character(name));
        List<Entity> near = Units().Where(u =>
        {
            float3 p = Position(u);
            return (p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z) <= 40 * 40;
        }).Take(count).ToList();
        Kill(near, Character(name));
        return near.Count;
    }

    /// <summary>The units die in one frame: a death event each, the death system's update, then they are gone.</summary>
    public void Kill(IEnumerable<Entity> units, Entity killer)
    {
        List<Entity> events = units.Select(u => EM.CreateEntity(new DeathEvent { Died = u, Killer = killer })).ToList();
        World.GetExistingSystemManaged<DeathEventListenerSystem>().OnUpdate();
        foreach (Entity e in events)
        {
            EM.DestroyEntity(EM.GetComponentData<DeathEvent>(e).Died);
            EM.DestroyEntity(e);
        }
    }

    /// <summary>A castle heart at the point with a 5 x 5 grid of floor tiles, 5 m apart, around it.</summary>
    public void PlaceCastle(float x, float z)
    {
        EM.CreateEntity(new CastleHeart(), At(x, 0, z));
        for (int i = -2; i <= 2; i++)
            for (int j = -2; j <= 2; j++)
                PlaceFloor(x + 5 * i, 0, z + 5 * j);
    }

    public void PlaceFloor(float x, float y, float z) => EM.CreateEntity(new CastleFloor(), At(x, y, z));

    public void AddBuff(string name, int buff) => EM.CreateEntity(new Buff { Target = Character(name) }, new PrefabGUID(buff));

    public void RemoveBuff(string name, int buff)
    {
        Entity character = Character(name);
        foreach (Entity e in EM.CreateEntityQuery(ComponentType.ReadOnly<Buff>()).ToEntityArray(Allocator.Temp))
            if (EM.GetComponentData<Buff>(e).Target == character && EM.GetComponentData<PrefabGUID>(e).GuidHash == buff)
                EM.DestroyEntity(e);
    }

    /// <summary>Leaves the player's inventory with no free slot.</summary>
    public void FillInventory(string name) => InventoryOf(name).Slots = InventoryOf(name).Items.Count;

    private static LocalToWorld At(float x, float y, float z) => new() { Position = new float3(x, y, z) };

    public void Dispose() => World.Dispose();
}
