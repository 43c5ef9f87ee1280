/*
 * Finds the mod's folder under the BepInEx config path and loads npcs.json and loot.json into two
 * dictionaries. LoadAll first creates any missing file from an embedded resource, or from "{ }" if
 * that resource is absent. It then replaces Groups and Loot as whole objects rather than changing
 * them in place. If a file fails to parse, the error is logged and the matching dictionary is left
 * empty, so a reload with a broken file clears that data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;

namespace NpcSpawner;

/// <summary>
/// Загрузчик конфигов в JSON (регистронезависимые свойства, допускаются //
/// комментарии, висячие запятые). Файлов два:
///  - <b>npcs.json</b> — группы НПС для спавна (см. <see cref="SpawnGroup"/>).
///  - <b>loot.json</b> — лут за убийство, по PrefabGUID НПС (см. <see cref="LootEntry"/>).
/// Дефолты встроены в ресурсы мода и восстанавливаются при удалении.
/// </summary>
internal static class SpawnConfig
{
    /// <summary>
    /// OptOut and Plugin also build their file paths from Dir.
    /// </summary>
    internal static readonly string Dir    = Path.Combine(Paths.ConfigPath, "NpcSpawner");
    internal static readonly string NpcsFile      = Path.Combine(Dir, "npcs.json");
    internal static readonly string LootFile      = Path.Combine(Dir, "loot.json");

    /// <summary>
    /// Both dictionaries use the default ordinal string comparer. PropertyNameCaseInsensitive
    /// affects only property names, not these keys, so a lookup must match a GUID exactly as it is
    /// written in the file.
    /// </summary>
    internal static Dictionary<string, SpawnGroup> Groups { get; private set; } = new();
    internal static Dictionary<string, List<LootEntry>> Loot { get; private set; } = new();

    /// <summary>
    /// Returns a new options instance on every call, so every load gets its own settings object.
    /// </summary>
    internal static JsonSerializerOptions Options()
    {
        JsonSerializerOptions jsonOptions = new JsonSerializerOptions();
        jsonOptions.PropertyNameCaseInsensitive = true;
        jsonOptions.ReadCommentHandling = JsonCommentHandling.Skip;
        jsonOptions.AllowTrailingCommas = true;
        jsonOptions.WriteIndented = true;
        return jsonOptions;
    }

    internal static void LoadAll()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // EnsureFile has no try block of its own. If writing a default file throws, the
            // exception skips both loads, and Groups and Loot keep their previous contents.
            EnsureFile(NpcsFile,    "NpcSpawner.npcs.default.json",    "{ }");
            EnsureFile(LootFile,    "NpcSpawner.loot.default.json",    "{ }");
            Groups       = LoadGroups();
            Loot         = LoadLoot();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[NpcSpawner] ошибка загрузки конфигов: {e}");
        }
    }

    private static Dictionary<string, SpawnGroup> LoadGroups()
    {
        try
        {
            string json = File.ReadAllText(NpcsFile);
            // A file whose content is the JSON literal null deserializes to null and is replaced
            // with an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, SpawnGroup>>(json, Options())
                   ?? new Dictionary<string, SpawnGroup>();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[NpcSpawner] npcs.json не прочитан: {e.Message}");
            return new Dictionary<string, SpawnGroup>();
        }
    }

    private static Dictionary<string, List<LootEntry>> LoadLoot()
    {
        try
        {
            string json = File.ReadAllText(LootFile);
            return JsonSerializer.Deserialize<Dictionary<string, List<LootEntry>>>(json, Options())
                   ?? new Dictionary<string, List<LootEntry>>();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[NpcSpawner] loot.json не прочитан: {e.Message}");
            return new Dictionary<string, List<LootEntry>>();
        }
    }

    /// <summary>Список записей лута для НПС или null, если для него ничего не задано.</summary>
    internal static List<LootEntry> GetLoot(string npcGuid)
    {
        // The null check is needed because Dictionary.TryGetValue throws when given a null key.
        if (npcGuid != null && Loot.TryGetValue(npcGuid, out var list)) return list;
        return null;
    }

    /// <summary>Копирует дефолтный файл из ресурсов мода, если его нет на диске.</summary>
    private static void EnsureFile(string path, string resourceName, string fallback)
    {
        // A file that already exists is never overwritten, so user edits survive restarts.
        if (File.Exists(path)) return;
        string content = ReadResource(resourceName) ?? fallback;
        File.WriteAllText(path, content);
        Plugin.Logger.LogInfo($"[NpcSpawner] создан файл по умолчанию: {path}");
    }

    private static string ReadResource(string name)
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(name);
            // GetManifestResourceStream returns null when no resource has this name, which makes
            // the caller fall back to its default text.
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch { return null; }
    }
}
