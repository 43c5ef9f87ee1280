/*
 * Chat commands under the npcs/npcspawner group: any player can turn NPC spawning off or on for
 * themselves, and admins can list groups, spawn a group at themselves or at an online player,
 * trigger a random spawn, view loot, reload configs, manage other players' opt-outs and print
 * diagnostics. Every command body runs inside Run, which logs an exception and shows its message
 * in chat. All output goes through Reply, which cuts text to 450 UTF-8 bytes and swallows send
 * errors. Long lists are split by BuildChunks into numbered messages of at most 300 bytes each,
 * before the prefix is added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using VampireCommandFramework;

namespace NpcSpawner.Commands
{
    [CommandGroup("npcs", "npcspawner")]
    internal static class NpcCommands
    {
        /// <summary>
        /// Sent by Deny to a non-admin who reaches an admin command body.
        /// </summary>
        private const string DenyText = "<color=#ff4d4d>Команда доступна только администраторам.</color>";

        /// <summary>
        /// Byte budget for each list chunk built by ReplyList; it stays below Reply's 450-byte cut
        /// so the "(i/n) " prefix fits without trimming the list text.
        /// </summary>
        private const int MaxMessageBytes = 300;

        // ---------------- общие обёртки ----------------

        private static bool IsAdmin(ChatCommandContext ctx)
        {
            // Any failure reading the user counts as not admin, so admin commands are refused
            // rather than run.
            try { return ctx.User.IsAdmin; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when the caller must stop: the sender is not an admin and has already been
        /// told so. Every admin command body starts with "if (Deny(ctx)) return;".
        /// </summary>
        private static bool Deny(ChatCommandContext ctx)
        {
            if (IsAdmin(ctx)) return false;
            ctx.Reply(DenyText);
            return true;
        }

        /// <summary>
        /// Cuts the text to 450 UTF-8 bytes and logs instead of rethrowing, so a failed send never
        /// reaches Run's catch and never triggers a second reply.
        /// </summary>
        private static void Reply(ChatCommandContext ctx, string text)
        {
            // Reply бьёт исключением на длинных строках.
            try { ctx.Reply(TruncateBytes(text, 450)); }
            catch (Exception e) { Plugin.Logger.LogError($"[NpcSpawner] reply failed: {e}"); }
        }

        /// <summary>
        /// Любая исключение в команде — и у игрока в чате, и в лог.
        /// </summary>
        private static void Run(ChatCommandContext ctx, string command, Action body)
        {
            try
            {
                body();
            }
            catch (Exception e)
            {
                // The command label appears only in the log; the player sees just e.Message, and
                // the stack trace stays in the log.
                Plugin.Logger.LogError($"[NpcSpawner] команда '{command}': {e}");
                Reply(ctx, "<color=#ff8080>Ошибка команды: " + e.Message + " (подробности в логе)</color>");
            }
        }

        /// <summary>
        /// Measures UTF-8 bytes, not chars. Cyrillic letters take two bytes each, so a 300-letter
        /// Russian string is 600 bytes; with maxBytes 450 the loop stops at keep = 225.
        /// </summary>
        private static string TruncateBytes(string s, int maxBytes)
        {
            // Any encoding error returns the input unchanged.
            try
            {
                if (string.IsNullOrEmpty(s)) return s;
                if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;

                // Drops one trailing char per pass and recounts the whole prefix each time.
                int keep = s.Length;
                while (keep > 0 && Encoding.UTF8.GetByteCount(s.Substring(0, keep)) > maxBytes)
                    keep--;
                return s.Substring(0, keep);
            }
            catch { return s; }
        }

        /// <summary>
        /// Greedily packs items joined by ", " into strings of at most maxBytes UTF-8 bytes, and
        /// only the first chunk carries the header. Example with maxBytes 20, header "H: " and
        /// items "aaaaaaaa", "bbbbbbbb": the first item gives "H: aaaaaaaa" (11 bytes). Adding the
        /// second would make 21 bytes, so chunk one is flushed and chunk two is "bbbbbbbb".
        /// </summary>
        private static List<string> BuildChunks(string header, IReadOnlyList<string> items, int maxBytes)
        {
            var chunks = new List<string>();
            var sb = new StringBuilder(header);
            bool hadItem = false;

            foreach (var item in items)
            {
                string candidate = hadItem ? sb + ", " + item : sb + item;
                // A split happens only once the current chunk already holds an item. So the first
                // item always joins the header even if that alone exceeds maxBytes, and any single
                // oversized item gets a chunk of its own, which Reply later trims.
                if (Encoding.UTF8.GetByteCount(candidate) > maxBytes && hadItem)
                {
                    chunks.Add(sb.ToString());
                    sb.Clear();
                    // Continuation chunks start with the bare item, with no header and no leading
                    // separator.
                    sb.Append(item);
                    hadItem = true;
                    continue;
                }
                if (hadItem) sb.Append(", ");
                sb.Append(item);
                hadItem = true;
            }
            // Also flushes a non-empty header when there are no items.
            if (hadItem || sb.Length > 0) chunks.Add(sb.ToString());
            // Reached only with an empty header and no items, so callers always get at least one
            // chunk.
            if (chunks.Count == 0) chunks.Add(header);
            return chunks;
        }

        private static void ReplyList(ChatCommandContext ctx, string header, IReadOnlyList<string> items)
        {
            var chunks = BuildChunks(header, items, MaxMessageBytes);
            for (int i = 0; i < chunks.Count; i++)
            {
                // Numbering appears only when the list needed more than one message, e.g. "(2/3) "
                // on the second of three.
                var prefix = chunks.Count > 1 ? $"({i + 1}/{chunks.Count}) " : string.Empty;
                Reply(ctx, prefix + chunks[i]);
            }
        }

        /// <summary>
        /// Персонаж берётся из User.LocalCharacter, иначе — ctx.Event.SenderCharacterEntity.
        /// </summary>
        private static Entity ResolveCharacter(ChatCommandContext ctx)
        {
            try
            {
                var userEntity = ctx.Event.SenderUserEntity;
                // Each step is guarded: the service must be initialised, and both the user entity
                // and its LocalCharacter must still exist. Any miss or exception falls through to
                // the event's own character entity.
                if (userEntity != Entity.Null && Svc.Ready && Svc.EM.Exists(userEntity) && Svc.EM.HasComponent<User>(userEntity))
                {
                    var character = Svc.EM.GetComponentData<User>(userEntity).LocalCharacter._Entity;
                    if (character != Entity.Null && Svc.EM.Exists(character))
                        return character;
                }
            }
            catch { }

            return ctx.Event.SenderCharacterEntity;
        }

        private static ulong MyPlatformId(ChatCommandContext ctx)
        {
            // 0 stands for an unknown id; SetSelf refuses to store it.
            try { return ctx.User.PlatformId; }
            catch { return 0; }
        }

        // ---------------- свои настройки спавна (любой игрок) ----------------

        [Command("off", description: "Отключить спавн НПС у себя")]
        public static void Off(ChatCommandContext ctx) => SetSelf(ctx, true);

        /// <summary>
        /// Passes false as the opt-out flag, which clears the player's opt-out; Off above passes
        /// true.
        /// </summary>
        [Command("on", description: "Включить спавн НПС у себя")]
        public static void On(ChatCommandContext ctx) => SetSelf(ctx, false);

        /// <summary>
        /// Open to every player, so there is no Deny check. The record is keyed by the caller's
        /// platform id and stores their display name with the flag.
        /// </summary>
        private static void SetSelf(ChatCommandContext ctx, bool optOut)
        {
            // The log label follows the flag, so failures are logged as 'off' or 'on'.
            Run(ctx, optOut ? "off" : "on", () =>
            {
                var id = MyPlatformId(ctx);
                if (id == 0) { Reply(ctx, "<color=#ff8080>Не удалось определить твой id.</color>"); return; }

                var name = SafeName(ctx);
                OptOut.Set(id, name, optOut);

                Reply(ctx, optOut
                    ? "<color=#ff9d00>Спавн НПС у тебя отключён. Включить обратно: .npcs on</color>"
                    : "<color=#3cff8a>Спавн НПС у тебя снова включён.</color>");
            });
        }

        [Command("help", description: "Справка по командам NPC Spawner")]
        public static void Help(ChatCommandContext ctx)
        {
            Run(ctx, "help", () =>
            {
                // Non-admins see only the two self-service commands. Each help line is sent as its
                // own message.
                if (!IsAdmin(ctx))
                {
                    Reply(ctx, "--- NPC Spawner ---");
                    Reply(ctx, ".npcs off — отключить спавн НПС у себя");
                    Reply(ctx, ".npcs on — включить обратно");
                    return;
                }

                Reply(ctx, "--- NPC Spawner (админ) ---");
                Reply(ctx, ".npcs list — список групп из npcs.json");
                Reply(ctx, ".npcs spawn <группа> — заспавнить у себя");
                Reply(ctx, ".npcs spawnme <группа> — то же самое");
                Reply(ctx, ".npcs spawnfor <ник> <группа> — заспавнить у игрока");
                Reply(ctx, ".npcs random — случайный спавн сейчас");
                Reply(ctx, ".npcs loot <id НПС> — лут для НПС");
                Reply(ctx, ".npcs reload — перечитать конфиги");
                Reply(ctx, ".npcs disable <ник> — отключить спавн игроку");
                Reply(ctx, ".npcs enable <ник> — включить спавн игроку");
                Reply(ctx, ".npcs offlist — кто отключил спавн");
                Reply(ctx, ".npcs debug — диагностика");
            });
        }

        // ================= per-player opt-out (только админ) =================

        [Command("disable", description: "Отключить спавн НПС конкретному игроку", usage: "<ник>", adminOnly: true)]
        public static void Disable(ChatCommandContext ctx, string playerName) => SetOther(ctx, playerName, true);

        [Command("enable", description: "Включить спавн НПС конкретному игроку", usage: "<ник>", adminOnly: true)]
        public static void Enable(ChatCommandContext ctx, string playerName) => SetOther(ctx, playerName, false);

        /// <summary>
        /// Looks the target up by name. The opt-out is stored under the id that was found, and the
        /// reply uses the name returned by the lookup rather than the typed text.
        /// </summary>
        private static void SetOther(ChatCommandContext ctx, string playerName, bool optOut)
        {
            Run(ctx, optOut ? "disable" : "enable", () =>
            {
                // Checked inside the body as well as through the adminOnly attribute, so the
                // handler itself refuses non-admins.
                if (Deny(ctx)) return;

                if (!SpawnerService.TryFindPlayer(playerName, out var id, out var name))
                {
                    Reply(ctx, $"<color=#ff8080>Игрок '{playerName}' не найден (нет в сети и не в списке отключённых).</color>");
                    return;
                }

                OptOut.Set(id, name, optOut);
                Reply(ctx, optOut
                    ? $"<color=#ff9d00>Спавн отключён для {name}.</color>"
                    : $"<color=#3cff8a>Спавн включён для {name}.</color>");
            });
        }

        [Command("offlist", description: "Показать, у кого отключён спавн", adminOnly: true)]
        public static void OffList(ChatCommandContext ctx)
        {
            Run(ctx, "offlist", () =>
            {
                if (Deny(ctx)) return;

                var names = OptOut.Names();
                // An empty list gets a plain message; otherwise the count goes into the header and
                // the names are chunked by ReplyList.
                if (names.Count == 0) { Reply(ctx, "Спавн никому не отключали."); return; }
                ReplyList(ctx, $"Спавн отключён ({names.Count}): ", names);
            });
        }

        [Command("list", description: "Список групп НПС", adminOnly: true)]
        public static void List(ChatCommandContext ctx)
        {
            Run(ctx, "list", () =>
            {
                if (Deny(ctx)) return;

                var g = SpawnerService.GroupNames;
                // With no groups loaded, the admin is pointed to the npcs.json path.
                if (g.Count == 0) { Reply(ctx, "Групп нет. Проверь BepInEx/config/NpcSpawner/npcs.json"); return; }
                ReplyList(ctx, $"Группы ({g.Count}): ", g);
            });
        }

        [Command("spawn", description: "Заспавнить группу НПС рядом с собой", usage: "<группа>", adminOnly: true)]
        public static void Spawn(ChatCommandContext ctx, string group) => SpawnSelf(ctx, group);

        [Command("spawnme", description: "Заспавнить группу НПС рядом с собой", usage: "<группа>", adminOnly: true)]
        public static void SpawnMe(ChatCommandContext ctx, string group) => SpawnSelf(ctx, group);

        /// <summary>
        /// Shared by spawn and spawnme, so both are logged and reported under the label 'spawn'.
        /// The target is the caller's character from ResolveCharacter. On success n is the spawned
        /// count; otherwise info holds the reason, shown in red.
        /// </summary>
        private static void SpawnSelf(ChatCommandContext ctx, string group)
        {
            Run(ctx, "spawn", () =>
            {
                if (Deny(ctx)) return;
                Plugin.Logger.LogInfo($"[NpcSpawner] команда spawn '{group}' от {SafeName(ctx)}");

                if (SpawnerService.TrySpawnForCharacter(ResolveCharacter(ctx), group, out var n, out var info))
                    Reply(ctx, $"<color=#3cff8a>Заспавнено {n} НПС из группы '{group}'.</color>");
                else
                    Reply(ctx, "<color=#ff8080>Не вышло: " + info + "</color>");
            });
        }

        [Command("spawnfor", description: "Заспавнить группу НПС у другого игрока", usage: "<ник> <группа>", adminOnly: true)]
        public static void SpawnFor(ChatCommandContext ctx, string playerName, string group)
        {
            Run(ctx, "spawnfor", () =>
            {
                if (Deny(ctx)) return;

                Entity entity;
                // Only online players can be targets. The success message repeats the name as
                // typed.
                if (!SpawnerService.TryFindOnlineCharacter(playerName, out entity))
                {
                    Reply(ctx, "<color=#ff8080>Игрок '" + playerName + "' не в сети.</color>");
                    return;
                }

                if (SpawnerService.TrySpawnForCharacter(entity, group, out var n, out var info))
                    Reply(ctx, $"<color=#3cff8a>Заспавнено {n} НПС из группы '{group}' у {playerName}.</color>");
                else
                    Reply(ctx, "<color=#ff8080>Не вышло: " + info + "</color>");
            });
        }

        [Command("random", description: "Случайный спавн как по таймеру (сейчас)", adminOnly: true)]
        public static void Random(ChatCommandContext ctx)
        {
            Run(ctx, "random", () =>
            {
                if (Deny(ctx)) return;

                // info is shown on both outcomes, so it holds either a description of the spawn or
                // the reason it did not happen.
                if (SpawnerService.TrySpawnRandomNow(out var info))
                    Reply(ctx, "<color=#3cff8a>Случайный спавн: " + info + "</color>");
                else
                    Reply(ctx, "<color=#ff8080>Не вышло: " + info + "</color>");
            });
        }

        [Command("loot", description: "Показать настроенный лут для НПС", usage: "<id НПС>", adminOnly: true)]
        public static void Loot(ChatCommandContext ctx, string npcId)
        {
            Run(ctx, "loot", () =>
            {
                if (Deny(ctx)) return;

                var loot = SpawnConfig.GetLoot(npcId);
                // Null and empty are treated alike, as no loot configured.
                if (loot == null || loot.Count == 0)
                {
                    Reply(ctx, "Для '" + npcId + "' лут не настроен (см. BepInEx/config/NpcSpawner/loot.json)");
                    return;
                }

                var items = new List<string>();
                foreach (var e in loot)
                    items.Add($"{e.ItemId} x{e.Amount} ({e.Chance * 100f:0.#}%)");
                ReplyList(ctx, npcId + ": ", items);
            });
        }

        [Command("reload", description: "Перечитать npcs.json и loot.json без рестарта", adminOnly: true)]
        public static void Reload(ChatCommandContext ctx)
        {
            Run(ctx, "reload", () =>
            {
                if (Deny(ctx)) return;

                // Configs are reloaded first, then combat buffs, then the opt-out list. The reply
                // reports the group and loot counts read after all three.
                SpawnConfig.LoadAll();
                SpawnerService.ReloadCombatBuffs();
                OptOut.Load();
                Reply(ctx, $"<color=#3cff8a>Перечитано: групп {SpawnConfig.Groups.Count}, записей лута {SpawnConfig.Loot.Count}.</color>");
            });
        }

        [Command("debug", description: "Диагностика: кто в бою, где найдены замки", adminOnly: true)]
        public static void Debug(ChatCommandContext ctx)
        {
            Run(ctx, "debug", () =>
            {
                if (Deny(ctx)) return;

                // Each diagnostic line is its own message and is trimmed by Reply on its own.
                foreach (var line in SpawnerService.DebugSnapshot())
                    Reply(ctx, line);
            });
        }

        private static string SafeName(ChatCommandContext ctx)
        {
            // Falls back to "?" so logging and opt-out records still get a name when the user
            // cannot be read.
            try { return ctx.Name; }
            catch { return "?"; }
        }
    }
}
