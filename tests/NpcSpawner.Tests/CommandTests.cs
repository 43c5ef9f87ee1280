/*
 * Drives the plug-in's chat commands from end to end. Each test loads the plug-in, joins players
 * to Host, types a line with Host.Say and compares the replies that Host.Chat and Last collect for
 * each player. Replies are checked as literal strings, Russian text and color tags included, so
 * rewording a reply breaks these tests. Lasting state goes through files in Dir, mainly
 * optout.json, so some tests unload and load again, or rewrite the files before a reload.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NpcSpawner.Tests;

public class CommandTests : PluginTest
{
    /// <summary>Cyrillic as it arrives when UTF-8 chat text is read as Latin-1.</summary>
    private static string Mojibake(string text) => Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Chat limits are checked in UTF-8 bytes, where a Cyrillic letter counts twice, so the string
    /// length would give the wrong size.
    /// </summary>
    private static int Bytes(string text) => Encoding.UTF8.GetByteCount(text);

    [Fact]
    public void OffAndOn_SaveTheSendersOwnChoice_ReadBackOnLoad()
    {
        Load();
        Host.Join("Bob");
        Host.Say("Bob", ".npcs off");
        Assert.Equal("<color=#ff9d00>Спавн НПС у тебя отключён. Включить обратно: .npcs on</color>", Last("Bob"));
        // The opt-out is written at once, with the name stored as a quoted JSON string.
        Assert.Contains("\"Bob\"", File.ReadAllText(Path.Combine(Dir, "optout.json")));

        // Unloading and loading the same instance checks that Bob's opt-out is still reported
        // afterwards, and his .npcs on then leaves the list empty.
        Plugin.Unload();
        Plugin.Load();
        Host.Join("Ann", admin: true);
        Host.Say("Ann", ".npcs offlist");
        Assert.Equal("Спавн отключён (1): Bob", Last("Ann"));
        Host.Say("Bob", ".npcs on");
        Assert.Equal("<color=#3cff8a>Спавн НПС у тебя снова включён.</color>", Last("Bob"));
        Host.Say("Ann", ".npcs offlist");
        Assert.Equal("Спавн никому не отключали.", Last("Ann"));
    }

    [Fact]
    public void Help_IsShortForPlayers_AndFullForAdmins()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Join("Bob");
        Host.Say("Ann", ".npcs help");
        // Upper-case command words get the same reply, so command matching ignores case.
        Host.Say("Bob", ".NPCS HELP");

        // The admin gets twelve lines, while the player gets only the header and the off and on
        // lines.
        Assert.Equal(12, Host.Chat("Ann").Count);
        Assert.Equal(new[] { "--- NPC Spawner ---", ".npcs off — отключить спавн НПС у себя", ".npcs on — включить обратно" }, Host.Chat("Bob"));
    }

    [Fact]
    public void DisableAndEnable_FindOnlinePlayersByPrefix_AndOfflineOnesFromTheList()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Join("Bobby");
        // The lower-case prefix "bob" finds the online Bobby, and the reply uses his real name.
        Host.Say("Ann", ".npcs disable bob");
        Assert.Equal("<color=#ff9d00>Спавн отключён для Bobby.</color>", Last("Ann"));

        // Once Bobby is offline, he is found by his full name in the opt-out list. The second
        // enable fails because that entry is gone.
        Host.Leave("Bobby");
        Host.Say("Ann", ".npcs enable bobby");
        Assert.Equal("<color=#3cff8a>Спавн включён для Bobby.</color>", Last("Ann"));
        Host.Say("Ann", ".npcs enable bobby");
        Assert.Equal("<color=#ff8080>Игрок 'bobby' не найден (нет в сети и не в списке отключённых).</color>", Last("Ann"));
    }

    [Fact]
    public void OffList_ComesInNumberedChunksOfAtMost300Bytes()
    {
        // Each name is 24 bytes: ten Cyrillic letters at two bytes, two underscores and two
        // digits. Joined with ", " that is 30×24 + 29×2 = 778 bytes, plus 34 for the header, so at
        // least three 300-byte chunks are needed.
        string[] names = Enumerable.Range(10, 30).Select(i => $"Игрок_номер_{i}").ToArray();
        // optout.json is an object that maps a key to a player name. Here the keys are simply 1 to
        // 30.
        Load(("optout.json", "{" + string.Join(",", names.Select((n, i) => $"\"{i + 1}\": \"{n}\"")) + "}"));
        Host.Join("Ann", admin: true);
        Host.Say("Ann", ".npcs offlist");

        var replies = Host.Chat("Ann");
        Assert.True(replies.Count > 1);
        // Strips the counter prefix, such as the six characters of "(1/3) ", before a chunk is
        // measured.
        string[] chunks = replies.Select((r, i) => r[$"({i + 1}/{replies.Count}) ".Length..]).ToArray();
        Assert.All(replies.Select((r, i) => (r, i)), x => Assert.StartsWith($"({x.i + 1}/{replies.Count}) ", x.r));
        Assert.All(chunks, c => Assert.True(Bytes(c) <= 300));
        // Joining the chunks with ", " rebuilds the whole line, so chunks are split only at
        // separators, which are dropped.
        Assert.Equal("Спавн отключён (30): " + string.Join(", ", names), string.Join(", ", chunks));
    }

    [Fact]
    public void List_ShowsTheGroups()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Say("Ann", ".npcs list");
        // Both groups come from the default npcs.json written on load.
        Assert.Equal("Группы (2): bandits, wolves", Last("Ann"));
    }

    [Fact]
    public void SpawnAndSpawnMe_PutTheGroupAroundTheSender()
    {
        Load();
        Host.Join("Ann", admin: true, x: 50, z: 50);
        // "WOL" is an upper-case prefix of wolves, and the reply echoes the text as typed.
        Host.Say("Ann", ".npcs spawn WOL");
        Assert.Equal("<color=#3cff8a>Заспавнено 3 НПС из группы 'WOL'.</color>", Last("Ann"));
        Host.Say("Ann", ".npcspawner spawnme bandits");
        // The default groups give wolves three Wolf units, and bandits two Thug units and one
        // Hunter, all within 10 of Ann's x.
        Assert.Equal((3, 2, 1), (UnitsOf(Wolf), UnitsOf(Thug), UnitsOf(Hunter)));
        Assert.All(Host.Units(), u => Assert.InRange(Host.Position(u).x, 40, 60));

        Host.Say("Ann", ".npcs spawn dragons");
        Assert.Equal("<color=#ff8080>Не вышло: группа 'dragons' не найдена — смотри .npcs list</color>", Last("Ann"));
    }

    [Fact]
    public void SpawnFor_PutsTheGroupAroundAnotherOnlinePlayer()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Join("Bob", x: 100);
        Host.Join("Bobby", x: -100);
        // "bo" is a prefix of both Bob and Bobby, so nobody is chosen, while "bob" picks Bob
        // exactly. After Bobby leaves, spawnfor does not reach him either.
        Host.Say("Ann", ".npcs spawnfor bo wolves");
        Assert.Equal("<color=#ff8080>Игрок 'bo' не в сети.</color>", Last("Ann"));

        Host.Say("Ann", ".npcs spawnfor bob wolves");
        Assert.Equal("<color=#3cff8a>Заспавнено 3 НПС из группы 'wolves' у bob.</color>", Last("Ann"));
        Assert.All(Host.Units(), u => Assert.InRange(Host.Position(u).x, 90, 110));
        Host.Leave("Bobby");
        Host.Say("Ann", ".npcs spawnfor bobby wolves");
        Assert.Equal("<color=#ff8080>Игрок 'bobby' не в сети.</color>", Last("Ann"));
    }

    [Fact]
    public void Random_SpawnsARandomGroupAtAnEligiblePlayer()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Join("Bob", x: 100);
        // Bob's opt-out leaves Ann as the only eligible player, and either default group makes
        // three units.
        Host.Say("Bob", ".npcs off");
        Host.Say("Ann", ".npcs random");
        Assert.Matches("^<color=#3cff8a>Случайный спавн: группа '(bandits|wolves)' \\(3 НПС\\) у игрока Ann</color>$", Last("Ann"));
        Assert.Equal(3, Host.Units().Count);
    }

    [Fact]
    public void Loot_ShowsTheNpcsLootLines()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Say("Ann", $".npcs loot {Thug}");
        // Each loot line in the default loot.json shows its amount and its chance as a percentage.
        // A prefab with no entry gets a hint that names the file.
        Assert.Equal($"{Thug}: {Stone} x5 (100%), {Wood} x3 (50%)", Last("Ann"));
        Host.Say("Ann", ".npcs loot 42");
        Assert.Equal("Для '42' лут не настроен (см. BepInEx/config/NpcSpawner/loot.json)", Last("Ann"));
    }

    [Fact]
    public void Reload_ReadsConfigsCombatBuffsAndOptOutsAgain()
    {
        Load();
        Host.Join("Ann", admin: true);
        // Groups b and c are empty but still counted, so the reload reports three groups.
        File.WriteAllText(Path.Combine(Dir, "npcs.json"), "{ \"a\": { \"Prefabs\": { \"1\": 1 } }, \"b\": {}, \"c\": {} }");
        // The second part of LootOf is file text with one loot entry, so one entry is reported.
        File.WriteAllText(Path.Combine(Dir, "loot.json"), LootOf(Wolf, "").Item2);
        File.WriteAllText(Path.Combine(Dir, "optout.json"), "{ \"7\": \"Zed\" }");
        // Setting the value in memory is enough: reload rebuilds the combat-buff list from it, and
        // the InCombat buff added afterwards no longer counts as combat.
        Settings.CombatBuffGuids.Value = "697095869";

        Host.Say("Ann", ".npcs reload");
        Assert.Equal("<color=#3cff8a>Перечитано: групп 3, записей лута 1.</color>", Last("Ann"));
        Host.Say("Ann", ".npcs offlist");
        Assert.Equal("Спавн отключён (1): Zed", Last("Ann"));
        Host.AddBuff("Ann", InCombat);
        Host.Say("Ann", ".npcs debug");
        Assert.Equal("Ann: в бою=False, в замке/под крышей=False", Last("Ann"));
    }

    [Fact]
    public void Debug_ShowsPlayersCastlesAndCombat()
    {
        Load();
        Host.Join("Ann", admin: true);
        Host.Join("Bob", x: 300);
        Host.AddBuff("Ann", InCombat);
        // A castle at Bob's x shows 25 floor tiles and one heart, and Bob counts as inside. The
        // two combat buffs are the defaults.
        Host.PlaceCastle(300, 0);
        Host.Say("Ann", ".npcs debug");

        Assert.Equal(new[]
        {
            "игроков онлайн: 2; групп: 2", "плит замка видно: 25; сердец замка: 1", "баффов боя в списке: 2",
            "Ann: в бою=True, в замке/под крышей=False", "Bob: в бою=False, в замке/под крышей=True",
        }, Host.Chat("Ann"));
    }

    [Fact]
    public void AdminCommands_AreRefusedToPlayers_AndNothingRuns()
    {
        Load();
        Host.Join("Bob");
        // Every admin subcommand is given valid arguments, so only the permission check can stop
        // it.
        string[] commands =
        {
            "list", "spawn wolves", "spawnme wolves", "spawnfor Bob wolves", "random", "loot 1", "reload",
            "disable Bob", "enable Bob", "offlist", "debug",
        };
        foreach (string command in commands) Host.Say("Bob", ".npcs " + command);

        Assert.Equal(commands.Length, Host.Chat("Bob").Count);
        Assert.All(Host.Chat("Bob"), m => Assert.Equal("Denied: this command is for admins only.", m));
        Assert.Empty(Host.Units());
        // disable would have written optout.json, so its absence shows that no command ran.
        Assert.False(File.Exists(Path.Combine(Dir, "optout.json")));
    }

    [Theory]
    [InlineData("WOLF", Wolf)]
    [InlineData("wolfp", Thug)]
    [InlineData("\"wolf pack\"", Hunter)]
    [InlineData("wo", 0)]
    public void Group_IsFoundByExactNameOrAUniquePrefix(string typed, int spawned)
    {
        // Three groups where "wolf" is also a prefix of the other two names and one name holds a
        // space.
        Load(("npcs.json", $"{{ \"wolf\": {{ \"Prefabs\": {{ \"{Wolf}\": 1 }} }}, \"wolfpack\": {{ \"Prefabs\": {{ \"{Thug}\": 1 }} }}, \"wolf pack\": {{ \"Prefabs\": {{ \"{Hunter}\": 1 }} }} }}"));
        Host.Join("Ann", admin: true);
        Host.Say("Ann", ".npcs spawn " + typed);
        // "WOLF" wins as an exact match even though it is a prefix, "wolfp" is a unique prefix,
        // the quotes keep the space, and the ambiguous "wo" spawns nothing.
        Assert.Equal(spawned == 0 ? 0 : 1, spawned == 0 ? Host.Units().Count : UnitsOf(spawned));
    }

    [Fact]
    public void CyrillicNamesTypedAsMojibake_AreRepaired()
    {
        Load(("npcs.json", $"{{ \"волки\": {{ \"Prefabs\": {{ \"{Wolf}\": 2 }} }} }}"));
        Host.Join("Ann", admin: true);
        Host.Join("Вася", x: 100);
        // Both arguments are repaired: the player is found and the two wolves appear near Вася at
        // x 100.
        Host.Say("Ann", $".npcs spawnfor {Mojibake("Вася")} {Mojibake("волки")}");
        Assert.Equal(2, UnitsOf(Wolf));
        Assert.All(Host.Units(), u => Assert.InRange(Host.Position(u).x, 90, 110));
    }

    [Fact]
    public void LongReplies_AreCutTo450Bytes()
    {
        Load();
        Host.Join("Ann", admin: true);
        // 300 "ж" make a 600-byte group name. The reply is cut to 450 bytes, or 449 when cutting
        // at 450 would split a two-byte letter.
        Host.Say("Ann", ".npcs spawn " + new string('ж', 300));
        Assert.StartsWith("<color=#ff8080>Не вышло: группа 'жжж", Last("Ann"));
        Assert.InRange(Bytes(Last("Ann")), 449, 450);
    }

    [Fact]
    public void WrongArgumentCount_GetsTheUsage()
    {
        Load();
        Host.Join("Ann", admin: true);
        // spawnfor needs both a name and a group. With only a name it replies with the usage line
        // and spawns nothing.
        Host.Say("Ann", ".npcs spawnfor Ann");
        Assert.Equal("Usage: .npcs spawnfor <ник> <группа>", Last("Ann"));
        Assert.Empty(Host.Units());
    }
}
