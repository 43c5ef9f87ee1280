using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NpcSpawner;

/// <summary>
/// Группа НПС в npcs.json. Может состоять из нескольких видов: словарь
/// "PrefabGUID NPC" -> сколько штук. RandomAround — разброс в метрах
/// вокруг игрока.
/// </summary>
internal sealed class SpawnGroup
{
    /// <summary>
    /// Keys are NPC PrefabGUIDs kept as text because JSON object keys are strings; values are
    /// counts.
    /// </summary>
    [JsonPropertyName("Prefabs")]
    public Dictionary<string, int> Prefabs { get; set; } = new();

    [JsonPropertyName("RandomAround")]
    public float RandomAround { get; set; } = 8f;
}
