/*
 * Holds static handles to the settings in NpcSpawner.cfg, split into the General, Spawn, Messages
 * and Loot sections. Init has to run before any handle is read, because each field stays null
 * until it is bound. Plugin.Load calls Init right after creating the config folder. When the file
 * already holds a value, Bind returns that value, so edits to the file take precedence over the
 * defaults written here.
 */
using BepInEx.Configuration;

namespace NpcSpawner;

/// <summary>
/// Настройки BepInEx-конфига (NpcSpawner.cfg).
/// Состав и лут НПС задаются отдельными JSON-файлами в той же папке.
/// </summary>
internal static class Settings
{
    // ---------- General ----------
    public static ConfigEntry<bool>  Enabled;
    /// <summary>
    /// Both bounds are in seconds and default to 300 and 600. Bind accepts any float, so their
    /// order and sign depend only on what the file holds.
    /// </summary>
    public static ConfigEntry<float> IntervalMin;
    public static ConfigEntry<float> IntervalMax;
    /// <summary>
    /// According to its description, turning this on divides the interval by the number of players
    /// online. For example, 600 s with 3 players becomes 200 s.
    /// </summary>
    public static ConfigEntry<bool>  IntervalScalesWithPlayers;
    /// <summary>
    /// Defaults to 0. The description says that zero or any negative value means NPCs stay until
    /// they are killed.
    /// </summary>
    public static ConfigEntry<float> LifetimeSeconds;

    // ---------- Spawn ----------
    public static ConfigEntry<bool>  BlockNearCastles;
    /// <summary>
    /// These are two separate radii in metres: 4 around castle floor tiles and 30 around the castle
    /// heart.
    /// </summary>
    public static ConfigEntry<float> CastleBlockRadius;
    public static ConfigEntry<float> CastleHeartRadius;
    public static ConfigEntry<bool>  SkipPlayersInCombat;
    /// <summary>
    /// The ids are stored as one comma-separated string, so it is up to the code that reads this
    /// setting to split and parse them.
    /// </summary>
    public static ConfigEntry<string> CombatBuffGuids;

    /// <summary>Личный анонс игроку о появлении группы рядом.</summary>
    public static ConfigEntry<bool>   Announce;
    /// <summary>Шаблон личного анонса игроку. {0} = имя группы, {1} = число врагов.</summary>
    public static ConfigEntry<string> AnnounceMessage;

    // ---------- Global messages ----------
    /// <summary>Общий анонс всем игрокам о том, у кого случился случайный спавн.</summary>
    public static ConfigEntry<bool>   GlobalAnnounce;
    /// <summary>Шаблон общего анонса. {0} = ник игрока, {1} = имя группы, {2} = число врагов.</summary>
    public static ConfigEntry<string> GlobalSpawnMessage;

    // ---------- Loot ----------
    /// <summary>Выдача предметов за убийство НПС, прописанных в loot.json.</summary>
    public static ConfigEntry<bool>  LootEnabled;
    /// <summary>
    /// The template for the loot line to the killer takes the amount as {0} and the item id as {1}.
    /// </summary>
    public static ConfigEntry<bool>  NotifyKiller;
    public static ConfigEntry<string> NotifyMessage;
    /// <summary>Анонс всем игрокам об уничтожении группы.
    /// {0} = ник игрока, {1} = имя группы.</summary>
    public static ConfigEntry<bool>   SuccessAnnounce;
    /// <summary>
    /// The template takes the killer's name as {0} and the group name as {1}.
    /// </summary>
    public static ConfigEntry<string> SuccessMessage;

    /// <summary>
    /// Each Bind takes a section, key, default and description. An entry is identified by section
    /// plus key, so Loot/Enabled and General/Enabled are two distinct settings.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        //=== General ===
        Enabled                  = cfg.Bind("General", "Enabled",                  true, "Включён ли автоматический случайный спавн НПС.");
        IntervalMin              = cfg.Bind("General", "IntervalMinSeconds",        300f, "Минимальный интервал между случайными спавнами, секунды.");
        IntervalMax              = cfg.Bind("General", "IntervalMaxSeconds",        600f, "Максимальный интервал между случайными спавнами, секунды.");
        IntervalScalesWithPlayers = cfg.Bind("General", "IntervalScalesWithPlayers", false, "Если true — интервал делится на число игроков онлайн (больше игроков -> чаще спавн).");
        LifetimeSeconds          = cfg.Bind("General", "LifetimeSeconds",           0f,    "Сколько секунд живёт заспавненный НПС. 0 или меньше — бессрочно (до убийства).");

        //=== Spawn ===
        BlockNearCastles = cfg.Bind("Spawn", "BlockNearCastles", true,
            "Запрещать спавн в замках игроков и под крышами (рядом со плитами замка).");
        CastleBlockRadius = cfg.Bind("Spawn", "CastleBlockRadius", 4f,
            "Радиус в метрах вокруг плит замка, где спавн запрещён (при BlockNearCastles = true).");
        CastleHeartRadius = cfg.Bind("Spawn", "CastleHeartRadius", 30f,
            "Радиус в метрах вокруг СЕРДЦА замка, где спавн запрещён (любой этаж). Основная защита от спавна в замках.");
        SkipPlayersInCombat = cfg.Bind("Spawn", "SkipPlayersInCombat", true,
            "Не давать спавнить НПС у игрока, который находится в бою.");
        CombatBuffGuids = cfg.Bind("Spawn", "CombatBuffGuids", "581443919,697095869",
            "Список id баффов 'в бою' через запятую (обычный бой и PvP-бой). Менять только если игра обновила их.");
        // The personal announcement is bound under the Messages section even though it is declared
        // among the Spawn fields, so it appears under Messages in the file.
        Announce = cfg.Bind("Messages", "Announce", true,
            "Сообщать ЛИЧНО игроку, что рядом появилась группа НПС.");
        AnnounceMessage = cfg.Bind("Messages", "AnnounceMessage",
            "<color=#ff9d00>Рядом появилась группа «{0}»: врагов {1}. Убей их ради добычи!</color>",
            "Шаблон личного анонса. {0} — имя группы, {1} — число врагов.");

        //=== Global messages ===
        GlobalAnnounce = cfg.Bind("Messages", "GlobalAnnounce", true,
            "Сообщать ВСЕМ игрокам, что у кого-то произошёл случайный спавн группы.");
        // The template takes the player's name as {0}, the group name as {1} and the enemy count
        // as {2}. Its default wraps the text in a rich-text color tag.
        GlobalSpawnMessage = cfg.Bind("Messages", "GlobalSpawnMessage",
            "<color=#ff5a5a>Случайный спавн! У игрока {0} появилась группа «{1}» — врагов {2}.</color>",
            "Шаблон сообщения всем игрокам о случайном спавне. {0} — ник игрока, {1} — имя группы, {2} — число врагов.");

        //=== Loot ===
        LootEnabled = cfg.Bind("Loot", "Enabled", true,
            "Выдавать настраиваемый лут за убийство НПС (см. loot.json).");
        NotifyKiller = cfg.Bind("Loot", "NotifyKiller", true,
            "Сообщать игроку в чат, какой лут он получил.");
        NotifyMessage = cfg.Bind("Loot", "NotifyMessage",
            "<color=#ffd700>Добыча: {0} шт. (id {1}).</color>",
            "Шаблон сообщения о добыче. {0} — количество, {1} — id предмета.");
        // The success announcement also goes into the Messages section, even though it is declared
        // among the Loot fields.
        SuccessAnnounce = cfg.Bind("Messages", "SuccessAnnounce", true,
            "Сообщать ВСЕМ игрокам, что игрок справился с задачей (убил всю группу).");
        SuccessMessage = cfg.Bind("Messages", "SuccessMessage",
            "<color=#3cff8a>{0} справился с задачей — группа «{1}» уничтожена!</color>",
            "Шаблон сообщения об успехе. {0} — ник игрока, {1} — имя группы.");
    }
}
