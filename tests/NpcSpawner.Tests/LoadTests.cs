/*
 * Checks what loading and unloading the plug-in leave behind. The first load writes NpcSpawner.cfg
 * and the embedded default JSON files into Dir, patches three methods under the plug-in's Harmony
 * id and registers the chat commands. Unload removes the patches and the commands. A second load
 * reads files that were edited in between instead of overwriting them.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace NpcSpawner.Tests;

public class LoadTests : PluginTest
{
    /// <summary>
    /// The resource must exist: a null stream fails the test instead of being compared.
    /// </summary>
    private static string Resource(string name) =>
        new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream(name)!).ReadToEnd();

    /// <summary>
    /// Only patches whose owners include PluginGuid are counted, so patches from any other Harmony
    /// id do not change the number.
    /// </summary>
    private static int PatchedMethods() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));

    [Fact]
    public void Load_WritesDefaultsPatchesAndRegistersCommands_UnloadUndoesThem()
    {
        Load();
        string cfg = File.ReadAllText(Path.Combine(Dir, "NpcSpawner.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("## Минимальный интервал между случайными спавнами, секунды.", cfg);
        Assert.Contains("IntervalMinSeconds = 300", cfg);
        Assert.Contains("CombatBuffGuids = 581443919,697095869", cfg);
        Assert.Equal(new[] { "[General]", "[Spawn]", "[Messages]", "[Loot]" }, cfg.Split('\n').Where(l => l.StartsWith("[")).Select(l => l.Trim()));
        // Counts the "key = value" lines outside comments, so adding or removing a setting changes
        // this count.
        Assert.Equal(19, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
        Assert.Equal(Resource("NpcSpawner.npcs.default.json"), File.ReadAllText(Path.Combine(Dir, "npcs.json")));
        Assert.Equal(Resource("NpcSpawner.loot.default.json"), File.ReadAllText(Path.Combine(Dir, "loot.json")));
        Assert.Equal(3, PatchedMethods());

        Host.Join("Ann");
        Host.Say("Ann", ".npcs list");
        // While loaded, a plain player gets a denial, which shows the command is registered. After
        // unload, the same prefix gives "Unknown command".
        Assert.Contains("Denied", Last("Ann"));

        Plugin.Unload();
        Assert.Equal(0, PatchedMethods());
        Host.Say("Ann", ".npcs help");
        Assert.StartsWith("Unknown command", Last("Ann"));
    }

    [Fact]
    public void SecondLoad_KeepsEditedFiles()
    {
        Load();
        Plugin.Unload();
        string path = Path.Combine(Dir, "NpcSpawner.cfg");
        // Only the minimum interval is edited, so the maximum still reads its default of 600.
        File.WriteAllText(path, File.ReadAllText(path).Replace("IntervalMinSeconds = 300", "IntervalMinSeconds = 5"));
        File.WriteAllText(Path.Combine(Dir, "npcs.json"), "{ \"solo\": { \"Prefabs\": { \"-1554428547\": 1 } } }");

        Load();
        Assert.Equal(5f, Settings.IntervalMin.Value);
        Assert.Equal(600f, Settings.IntervalMax.Value);
        Assert.Equal(new[] { "solo" }, SpawnConfig.Groups.Keys);
        Assert.Contains("IntervalMinSeconds = 5", File.ReadAllText(path));
    }
}
