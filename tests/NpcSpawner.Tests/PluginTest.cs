using System;
using System.IO;
using System.Linq;
using BepInEx;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NpcSpawner.Tests;

/// <summary>
/// A fresh server and an empty config folder for each test; the plug-in is loaded as BepInEx would and unloaded after.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const int Thug = -301730941, Hunter = -1301144178, Wolf = -1554428547;
    protected const int Stone = -1531666018, Wood = -1593377811, InCombat = 581443919, BatForm = 1205505492;

    protected static readonly string Dir = Path.Combine(Path.GetTempPath(), $"npcspawner-tests-{Environment.ProcessId}", "NpcSpawner");
    protected readonly ServerHost Host = new();
    protected readonly Plugin Plugin = new();
    protected readonly StringWriter Log = new();
    private readonly TextWriter _console = Console.Out;

    static PluginTest() => Paths.ConfigPath = Path.GetDirectoryName(Dir);

    protected PluginTest()
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        Directory.CreateDirectory(Dir);
        Console.SetOut(Log);
    }

    /// <summary>Writes the given files into the config folder, then loads the plug-in.</summary>
    protected void Load(params (string File, string Text)[] files)
    {
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(Dir, file), text);
        Plugin.Load();
    }

    protected static (string, string) Cfg(string lines) => ("NpcSpawner.cfg", lines);

    protected static (string, string) LootOf(int npc, string entries) => ("loot.json", $"{{ \"{npc}\": [ {entries} ] }}");

    protected string Last(string name) => Host.Chat(name).LastOrDefault();

    protected int UnitsOf(int prefab) => Host.Units().Count(u => Host.EM.GetComponentData<Stunlock.Core.PrefabGUID>(u).GuidHash == prefab);

    /// <summary>The admin spawns the group at herself, and the frames run until it is tracked.</summary>
    protected void SpawnTracked(string admin, string group)
    {
        Host.Say(admin, ".npcs spawn " + group);
        Host.Run(1.7);
    }

    public void Dispose()
    {
        Plugin.Unload();
        Host.Dispose();
        Console.SetOut(_console);
    }
}
