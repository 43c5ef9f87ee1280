/*
 * Static handles to the server world, its entity manager and the game systems the mod uses, filled
 * in by Init. Ready is true only after Init has stored a world that is still created.
 */
using Unity.Entities;
using ProjectM;
using ProjectM.Scripting;

namespace NpcSpawner;

internal static class Svc
{
    internal static World Server;
    internal static EntityManager EM;
    internal static UnitSpawnerUpdateSystem UnitSpawner;
    internal static ServerGameManager GameManager;
    internal static PrefabCollectionSystem Prefabs;

    internal static bool Ready => Server != null && Server.IsCreated;

    internal static void Init(World world)
    {
        Server      = world;
        EM          = world.EntityManager;
        UnitSpawner = world.GetExistingSystemManaged<UnitSpawnerUpdateSystem>();
        GameManager = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();

        // The prefab system is optional: if fetching it throws, Prefabs stays null.
        try { Prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>(); }
        catch { Prefabs = null; }
    }

    /// <summary>Читаемое имя префаба по GUID, если его можно достать.</summary>
    internal static string PrefabName(int guid)
    {
        try
        {
            // Returns null when there is no prefab system or when the lookup for the guid throws.
            if (Prefabs == null) return null;
            return Prefabs._PrefabDataLookup[new Stunlock.Core.PrefabGUID(guid)].AssetName.ToString();
        }
        catch { return null; }
    }
}
