/*
 * Keeps an in-memory table of players, keyed by platform id and mapped to a display name, and
 * mirrors it to optout.json in the mod's config folder. Load rebuilds the table from disk, while
 * Set changes one entry and then rewrites the whole file. The query methods read the same table.
 * Every access to the dictionary goes through one lock, and file I/O in Save happens outside it.
 * JSON object keys are strings, so ids are stored as decimal text and parsed back on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NpcSpawner;

/// <summary>
/// Список игроков, у которых НПС НЕ спавнятся.
/// Ключ — PlatformId игрока, значение — ник. Сохраняется в optout.json
/// в папке конфигов мода.
/// </summary>
internal static class OptOut
{
    internal static readonly string FilePath = Path.Combine(SpawnConfig.Dir, "optout.json");

    private static readonly Dictionary<ulong, string> _players = new();
    private static readonly object _lock = new();

    internal static void Load()
    {
        try
        {
            // The table is emptied before the file check, so a missing or unreadable file leaves
            // nobody opted out after a reload.
            lock (_lock) _players.Clear();
            if (!File.Exists(FilePath)) return;

            // This uses default serializer options, so unlike SpawnConfig.Options it does not
            // accept comments or trailing commas. Keys that are not valid unsigned integers, such
            // as "abc" or "-5", are skipped without a warning.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
            if (dict == null) return;

            lock (_lock)
            {
                foreach (var kv in dict)
                {
                    if (ulong.TryParse(kv.Key, out var id))
                        _players[id] = kv.Value;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[NpcSpawner] optout.json не прочитан: {e.Message}");
        }
    }

    /// <summary>
    /// The entries are copied into a string-keyed snapshot under the lock, and the file is written
    /// after the lock is released, so slow disk I/O never blocks readers.
    /// </summary>
    private static void Save()
    {
        try
        {
            var dict = new Dictionary<string, string>();
            lock (_lock)
            {
                foreach (var kv in _players)
                    dict[kv.Key.ToString()] = kv.Value;
            }
            Directory.CreateDirectory(SpawnConfig.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[NpcSpawner] optout.json не сохранён: {e.Message}");
        }
    }

    internal static bool IsOptedOut(ulong platformId)
    {
        // An id of zero is treated as no player at all: it is never opted out, and Set ignores it.
        if (platformId == 0) return false;
        lock (_lock) return _players.ContainsKey(platformId);
    }

    internal static void Set(ulong platformId, string name, bool optOut)
    {
        if (platformId == 0) return;
        lock (_lock)
        {
            // A null name is stored as an empty string, which Names later shows as the numeric id.
            if (optOut) _players[platformId] = name ?? string.Empty;
            else        _players.Remove(platformId);
        }
        // The file is rewritten on every call, even when removing an id that was not present.
        Save();
        Plugin.Logger.LogInfo($"[NpcSpawner] спавн для {name} (id {platformId}) {(optOut ? "отключён" : "включён")}.");
    }

    /// <summary>
    /// This is a linear, case-insensitive ordinal scan. If two ids share a name, the first one in
    /// dictionary enumeration order is returned.
    /// </summary>
    internal static bool TryFindByName(string name, out ulong platformId, out string realName)
    {
        platformId = 0;
        realName   = null;
        if (string.IsNullOrWhiteSpace(name)) return false;
        lock (_lock)
        {
            foreach (var kv in _players)
            {
                if (string.Equals(kv.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    platformId = kv.Key; realName = kv.Value; return true;
                }
            }
        }
        return false;
    }

    internal static int Count
    {
        get { lock (_lock) return _players.Count; }
    }

    internal static List<string> Names()
    {
        lock (_lock)
        {
            var list = new List<string>();
            foreach (var kv in _players)
                list.Add(string.IsNullOrEmpty(kv.Value) ? kv.Key.ToString() : kv.Value);
            return list;
        }
    }
}
