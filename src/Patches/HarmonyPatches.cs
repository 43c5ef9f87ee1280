/*
 * Hooks the mod into three server systems with Harmony postfixes. NPC deaths are passed to
 * SpawnerService.OnDeath for loot drops. Each user connection sets up Svc and then calls
 * SpawnerService.Initialize. Every bootstrap update drives SpawnerService.Tick. All three log and
 * swallow exceptions, so a mod error never propagates into the game system.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Entities;
using ProjectM;

namespace NpcSpawner.Patches
{
    /// <summary>
    /// Смерть нашего НПС -> дроп лута.
    /// </summary>
    [HarmonyPatch(typeof(DeathEventListenerSystem), nameof(DeathEventListenerSystem.OnUpdate))]
    internal static class DeathPatch
    {
        [HarmonyPostfix]
        internal static void Postfix(DeathEventListenerSystem __instance)
        {
            try { SpawnerService.OnDeath(__instance); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserConnected))]
    internal static class InitPatch
    {
        [HarmonyPostfix]
        internal static void Postfix(ServerBootstrapSystem __instance)
        {
            try
            {
                // Svc.Init runs only until the world is ready, while Initialize is called again on
                // every connection.
                if (!Svc.Ready)
                    Svc.Init(__instance.World);
                SpawnerService.Initialize();
            }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUpdate))]
    internal static class TickPatch
    {
        [HarmonyPostfix]
        internal static void Postfix()
        {
            try { SpawnerService.Tick(); }
            catch (Exception e) { Plugin.Logger.LogError(e); }
        }
    }
}
