using System.Text.Json.Serialization;

namespace NpcSpawner;

/// <summary>
/// Одна запись лута из loot.json. Указывается ключ = PrefabGUID NPC.
/// </summary>
internal sealed class LootEntry
{
    /// <summary>PrefabGUID выдаваемого предмета (int32).</summary>
    [JsonPropertyName("ItemId")]
    public int ItemId { get; set; }

    /// <summary>Количество выданных предметов.</summary>
    [JsonPropertyName("Amount")]
    public int Amount { get; set; } = 1;

    /// <summary>Шанс выпадения (0..1), например 0.5 = 50%.</summary>
    [JsonPropertyName("Chance")]
    public float Chance { get; set; } = 1f;
}
