// The start: the plug-in is hosted code, so this does the game server's and BepInEx's part on the stand-ins in
// stubs/ and no more. It loads the plug-in, then reads typed lines (see README.md) until end of input or "quit".
using System;
using System.IO;
using System.Linq;
using BepInEx;
using NpcSpawner;
using ProjectM;
using Stubs;

// Sets the config folder to ./BepInEx/config before the plug-in loads, so its files are written
// there, and prints every chat message the host sends as "[name] text". Each typed line becomes
// one call on the host. A missing word, a number that does not parse or an unknown key prints a
// "?" line and the loop goes on. Any other exception ends the program.
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
var host = new ServerHost { OnChat = (name, text) => Console.WriteLine($"[{name}] {text}") };
var plugin = new Plugin();
plugin.Load();

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w.FirstOrDefault())
        {
            case "join":
                // For "join NAME [admin] [x] [z]", every word after the name except "admin" is
                // read as a number, and a missing coordinate becomes 0, so "join Ann admin 50 50"
                // gives at = [50, 50].
                float[] at = w.Skip(2).Where(a => a != "admin").Select(float.Parse).ToArray();
                host.Join(w[1], w.Contains("admin"), at.ElementAtOrDefault(0), at.ElementAtOrDefault(1));
                break;
            case "leave": host.Leave(w[1]); break;
            // The line is split again into at most three parts so the chat text keeps its inner
            // spaces: "say Ann .npcs spawn wolves" sends ".npcs spawn wolves".
            case "say": host.Say(w[1], line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries)[2]); break;
            case "wait": host.Run(double.Parse(w[1])); break;
            case "kill": Console.WriteLine($"killed {host.Kill(w[1], w.Length > 2 ? int.Parse(w[2]) : int.MaxValue)}"); break;
            case "castle": host.PlaceCastle(float.Parse(w[1]), float.Parse(w[2])); break;
            case "buff": host.AddBuff(w[1], int.Parse(w[2])); break;
            case "unbuff": host.RemoveBuff(w[1], int.Parse(w[2])); break;
            case "fill": host.FillInventory(w[1]); break;
            case "show": Show(); break;
            // A blank line has no first word, so FirstOrDefault gives null and the line is
            // ignored.
            case null: break;
            default: Console.WriteLine("commands: join, leave, say, wait, kill, castle, buff, unbuff, fill, show, quit"); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or System.Collections.Generic.KeyNotFoundException)
    {
        Console.WriteLine($"? {line}: {e.Message}");
    }
}
// The plug-in is unloaded on "quit" and at end of input, but not when an uncaught exception ends
// the program.
plugin.Unload();

void Show()
{
    foreach (string name in host.Players)
    {
        // Only x and z are printed, each rounded to one decimal.
        var p = host.Position(host.Character(name));
        var items = host.InventoryOf(name).Items.Select(i => $"{i.Item.GuidHash} x{i.Amount}");
        Console.WriteLine($"player {name} at ({p.x:0.#}, {p.z:0.#}); inventory: {string.Join(", ", items)}");
    }
    foreach (var unit in host.Units())
    {
        var p = host.Position(unit);
        Console.WriteLine($"unit {host.EM.GetComponentData<Stunlock.Core.PrefabGUID>(unit).GuidHash} at ({p.x:0.#}, {p.z:0.#})");
    }
    foreach (DroppedItem d in host.Dropped())
        Console.WriteLine($"on the ground: {d.Item.GuidHash} x{d.Amount}");
}
