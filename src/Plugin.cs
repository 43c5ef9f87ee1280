/*
 * Entry point that BepInEx calls to start the mod. Load runs its steps in a fixed order: create
 * the config folder, bind NpcSpawner.cfg, load the JSON configs and the opt-out list, apply
 * Harmony patches, add the VCF admin-check middleware and register chat commands. Each step has
 * its own try block, so a failure is logged and the later steps still run. Unload reverses the
 * setup in the same isolated way.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using VampireCommandFramework;
using VCF.Core.Basics;

namespace NpcSpawner;

/// <summary>
/// NPC Spawner для V Rising (BepInEx 6 IL2CPP).
///
/// Случайное появление НПС-групп (npcs.json) у игроков через случайный
/// интервал и выдача настраиваемого лута за убийство НПС (loot.json).
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(VcfGuid, BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    public const string PluginGuid    = "elrivan.npcspawner";
    public const string PluginName    = "NPC Spawner";
    public const string PluginVersion = "1.8.0";
    public const string VcfGuid       = "gg.deca.VampireCommandFramework";

    /// <summary>
    /// These static handles are filled in by Load. Other classes log through Logger, so they must
    /// not run before Load assigns it.
    /// </summary>
    internal static Plugin                   Instance;
    internal static Harmony                  Harmony;
    internal static BepInEx.Logging.ManualLogSource Logger;
    private static BasicAdminCheck           AdminCheck;

    public override void Load()
    {
        Instance = this;
        Logger   = Log;
        Logger.LogInfo($"[NpcSpawner] {PluginName} v{PluginVersion} loading...");

        try
        {
            // The folder must exist before the ConfigFile is created, because the .cfg path lies
            // inside it. The true argument makes the file save as soon as it is created.
            System.IO.Directory.CreateDirectory(SpawnConfig.Dir);
            Settings.Init(new BepInEx.Configuration.ConfigFile(
                System.IO.Path.Combine(SpawnConfig.Dir, "NpcSpawner.cfg"), true));
        }
        catch (Exception e) { Logger.LogError($"[NpcSpawner] settings: {e}"); }

        try
        {
            // Settings are bound first, then the JSON configs and then the opt-out list, which
            // reads its path from SpawnConfig.Dir.
            SpawnConfig.LoadAll();
            OptOut.Load();
            Logger.LogInfo($"[NpcSpawner] config dir: {SpawnConfig.Dir}");
            Logger.LogInfo($"[NpcSpawner] configs: npcs={SpawnConfig.Groups.Count} groups, loot={SpawnConfig.Loot.Count} entries");
        }
        catch (Exception e) { Logger.LogError($"[NpcSpawner] config: {e}"); }

        try
        {
            Harmony = new Harmony(PluginGuid);
            Harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
        catch (Exception e) { Logger.LogError($"[NpcSpawner] patches failed: {e}"); }

        try
        {
            // The instance is kept in a field so that Unload can remove this exact middleware
            // object.
            CommandRegistry.Middlewares.Add(AdminCheck = new BasicAdminCheck());
            Logger.LogInfo("[NpcSpawner] VCF admin-only middleware installed.");
        }
        catch (Exception e) { Logger.LogWarning($"[NpcSpawner] middleware not installed: {e.Message}"); }

        try
        {
            CommandRegistry.RegisterAll();
            Logger.LogInfo("[NpcSpawner] chat commands registered (.npcs help)");
        }
        catch (Exception e) { Logger.LogError($"[NpcSpawner] commands failed: {e}"); }

        Logger.LogInfo($"[NpcSpawner] {PluginName} v{PluginVersion} loaded.");
    }

    public override bool Unload()
    {
        // Each teardown step is guarded separately, so one failure does not skip the rest, and
        // Unload reports success either way. Harmony is null-checked because its creation in Load
        // may have failed.
        try { SpawnerService.Shutdown(); }                catch (Exception e) { Logger.LogError(e); }
        try { CommandRegistry.UnregisterAssembly(); }     catch (Exception e) { Logger.LogError(e); }
        try { CommandRegistry.Middlewares.Remove(AdminCheck); } catch (Exception e) { Logger.LogError(e); }
        try { Harmony?.UnpatchSelf(); }                   catch (Exception e) { Logger.LogError(e); }
        return true;
    }
}
