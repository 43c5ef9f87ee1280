// Stand-in for the game server's Unity ECS (Unity.Entities, Unity.Collections, Unity.Mathematics, Unity.Transforms):
// a plain in-memory entity store with systems and queries, no engine behind it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProjectM.Network;
using Unity.Collections;
using Unity.Mathematics;

namespace Unity.Entities
{
    public readonly record struct Entity(int Index, int Version)
    {
        public static Entity Null => default;
    }

    public readonly struct ComponentType
    {
        public readonly Type Type;

        private ComponentType(Type type) => Type = type;

        public static ComponentType ReadOnly<T>() => new(typeof(T));
    }

    /// <summary>Entities by index, each with its components by type; indexes are never reused.</summary>
    public sealed class EntityManager
    {
        private readonly SortedDictionary<int, Dictionary<Type, object>> _entities = new();
        private int _lastIndex;

        internal EntityManager(World world) => World = world;

        public World World { get; }

        public Entity CreateEntity(params object[] components)
        {
            // Indexes only grow and every entity has version 1, while Unity reuses the index of a
            // destroyed entity and raises its version.
            var entity = new Entity(++_lastIndex, 1);
            _entities[entity.Index] = components.ToDictionary(c => c.GetType());
            return entity;
        }

        public void DestroyEntity(Entity entity) => _entities.Remove(entity.Index);

        public bool Exists(Entity entity) => _entities.ContainsKey(entity.Index);

        public bool HasComponent<T>(Entity entity) =>
            _entities.TryGetValue(entity.Index, out var components) && components.ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity) => HasComponent<T>(entity)
            ? (T)_entities[entity.Index][typeof(T)]
            : throw new ArgumentException($"{entity} has no {typeof(T).Name}");

        /// <summary>Sets the component, adding it when the entity has none of that type.</summary>
        public void SetComponentData<T>(Entity entity, T data) => _entities[entity.Index][typeof(T)] = data;

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(this, types);

        internal IEnumerable<Entity> With(ComponentType[] types) => _entities
            .Where(kv => types.All(t => kv.Value.ContainsKey(t.Type)))
            .Select(kv => new Entity(kv.Key, 1));
    }

    /// <summary>The entities that hold every one of the query's component types, at the time of each call.</summary>
    public sealed class EntityQuery : IDisposable
    {
        private readonly EntityManager _em;
        private readonly ComponentType[] _types;
        private bool _disposed;

        internal EntityQuery(EntityManager em, ComponentType[] types)
        {
            _em = em;
            _types = types;
        }

        private Entity[] Matching() =>
            _disposed ? throw new ObjectDisposedException(nameof(EntityQuery)) : _em.With(_types).ToArray();

        /// <summary>
        /// The allocator is ignored and a managed array is returned, while in Unity it picks how
        /// the native memory is allocated.
        /// </summary>
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(Matching());

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) =>
            new(Matching().Select(_em.GetComponentData<T>).ToArray());

        public int CalculateEntityCount() => Matching().Length;

        public void Dispose() => _disposed = true;
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }

        public EntityManager EntityManager => World.EntityManager;
    }

    public sealed class World : IDisposable
    {
        private readonly Dictionary<Type, SystemBase> _systems = new();

        public World() => EntityManager = new EntityManager(this);

        public bool IsCreated { get; private set; } = true;

        public EntityManager EntityManager { get; }

        /// <summary>Where the server hands each system message that is sent to a user's chat.</summary>
        public Action<User, string> ClientMessage;

        public void AddSystem(SystemBase system)
        {
            system.World = this;
            _systems[system.GetType()] = system;
        }

        public T GetExistingSystemManaged<T>() where T : SystemBase =>
            _systems.TryGetValue(typeof(T), out SystemBase system) ? (T)system : null;

        /// <summary>
        /// This only clears IsCreated, while Unity's World.Dispose also destroys the world's
        /// systems and entities.
        /// </summary>
        public void Dispose() => IsCreated = false;
    }
}

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp exists here, while Unity's Allocator also has TempJob and Persistent.
    /// </summary>
    public enum Allocator { Temp }

    public readonly struct NativeArray<T> : IDisposable, IEnumerable<T>
    {
        private readonly T[] _items;

        public NativeArray(T[] items) => _items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// This does nothing, while Unity's NativeArray.Dispose frees the native buffer.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>UTF-8 text of at most 509 bytes; a longer string throws.</summary>
    public readonly struct FixedString512Bytes
    {
        private readonly string _text;

        public FixedString512Bytes(string text) => _text = FixedText.Fit(text, 509);

        public static implicit operator FixedString512Bytes(string text) => new(text);

        public override string ToString() => _text ?? "";
    }

    /// <summary>UTF-8 text of at most 61 bytes; a longer string throws.</summary>
    public readonly struct FixedString64Bytes
    {
        private readonly string _text;

        public FixedString64Bytes(string text) => _text = FixedText.Fit(text, 61);

        public static implicit operator FixedString64Bytes(string text) => new(text);

        public override string ToString() => _text ?? "";
    }

    internal static class FixedText
    {
        internal static string Fit(string text, int capacity) => Encoding.UTF8.GetByteCount(text ?? "") <= capacity
            ? text
            : throw new ArgumentException($"text of {Encoding.UTF8.GetByteCount(text)} bytes does not fit in {capacity}");
    }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}

namespace Unity.Transforms
{
    public struct LocalToWorld
    {
        public float3 Position;
    }

    public struct Translation
    {
        public float3 Value;
    }
}
