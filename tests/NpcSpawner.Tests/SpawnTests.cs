/*
 * Exercises spawning over simulated time. Tests place players, buffs, floors and castles on the
 * host, then either type commands or let Host.Run advance the clock. They then count units, chat
 * lines, inventory items and items dropped on the ground. The run times are chosen on either side
 * of the configured intervals and lifetimes.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Unity.Entities;
using Xunit;

namespace NpcSpawner.Tests;

public class SpawnTests : PluginTest
{
    /// <summary>
    /// Reads SpawnerService's private static Tracked field by reflection as a non-generic
    /// IDictionary, so renaming that field or changing its type breaks these tests.
    /// </summary>
    private static int TrackedCount() =>
        ((IDictionary)typeof(SpawnerService).GetField("Tracked", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Count;

    /// <summary>
    /// Distance is measured on x and z only, so height is ignored.
    /// </summary>
    private bool AllUnitsNear(string name, float within) => Host.Units().All(u =>
    {
        var (p, c) = (Host.Position(u), Host.Position(Host.Character(name)));
        return MathF.Sqrt((p.x - c.x) * (p.x - c.x) + (p.z - c.z) * (p.z - c.z)) <= within;
    });

    [Fact]
    public void FirstConnection_InitialisesTheService_WithTheKnownCombatBuffsOnly()
    {
        // One combat buff is known and one is not. The service stays not ready until the first
        // player joins. The unknown id is then logged and dropped, so debug reports one buff.
        Load(Cfg("[Spawn]\nCombatBuffGuids = 581443919, 12345"));
        Assert.False(Svc.Ready);

        Host.Join("Ann", admin: true);
        Assert.True(Svc.Ready);
        Assert.Contains("бафф '12345' не найден в префабах", Log.ToString());
        Assert.Contains("сек (init).", Log.ToString());
        Host.Say("Ann", ".npcs debug");
        Assert.Contains("баффов боя в списке: 1", Host.Chat("Ann"));
    }

    [Fact]
    public void TimedSpawn_ComesToAnEligiblePlayer_WithBothAnnouncements()
    {
        // With both interval bounds at 5 s, nothing has spawned after 4 s and something has after
        // 6 s.
        Load(Cfg("[General]\nIntervalMinSeconds = 5\nIntervalMaxSeconds = 5"));
        Host.Join("Ann");
        Host.Join("Bob", x: 200);
        Host.Join("Cid", x: -200);
        // Bob has opted out and Cid is in combat, so Ann is the only eligible player. She gets her
        // own notice first, and then all three get the same broadcast.
        Host.Say("Bob", ".npcs off");
        Host.AddBuff("Cid", InCombat);

        Host.Run(4);
        Assert.Empty(Host.Units());
        Host.Run(2);
        Assert.NotEmpty(Host.Units());
        Assert.True(AllUnitsNear("Ann", 10));
        Assert.StartsWith("<color=#ff9d00>Рядом появилась группа «", Host.Chat("Ann")[0]);
        Assert.StartsWith("<color=#ff5a5a>Случайный спавн! У игрока Ann появилась группа «", Last("Bob"));
        Assert.All(new[] { "Ann", "Cid" }, name => Assert.Equal(Last("Bob"), Last(name)));
    }

    /// <summary>An admin's random spawn starts the next wait with the four players online.</summary>
    [Theory]
    [InlineData("IntervalMinSeconds = 8\nIntervalMaxSeconds = 8\nIntervalScalesWithPlayers = true", true)]
    [InlineData("IntervalMinSeconds = 1\nIntervalMaxSeconds = 1", false)]
    [InlineData("Enabled = false\nIntervalMinSeconds = 8\nIntervalMaxSeconds = 8\nIntervalScalesWithPlayers = true", false)]
    public void NextTimedSpawn_FollowsTheInterval(string general, bool spawnsAgainWithin3Seconds)
    {
        Load(Cfg("[General]\n" + general));
        foreach (string name in new[] { "Ann", "Bob", "Cid", "Dan" }) Host.Join(name, admin: true);
        Host.Say("Ann", ".npcs random");
        int units = Host.Units().Count;

        Host.Run(3);
        Assert.Equal(spawnsAgainWithin3Seconds, Host.Units().Count > units);
    }

    [Fact]
    public void SpawnedUnits_AreTrackedAfterAMoment_AndLeaveWhenTheirLifetimeEnds()
    {
        // The first kill comes before tracking starts and gives no loot. After 1.7 s two wolves
        // are tracked, and a kill gives loot. After 3.3 s in all the lifetime has passed, and both
        // units and tracking are gone.
        Load(Cfg("[General]\nLifetimeSeconds = 3"), LootOf(Wolf, $"{{ \"ItemId\": {Stone}, \"Amount\": 1 }}"));
        Host.Join("Ann", admin: true);
        Host.Say("Ann", ".npcs spawn wolves");
        Host.Kill("Ann", 1);
        Assert.Empty(Host.InventoryOf("Ann").Items);

        Host.Run(1.7);
        Assert.Equal(2, TrackedCount());
        Host.Kill("Ann", 1);
        Assert.Single(Host.InventoryOf("Ann").Items);

        Host.Run(1.6);
        Assert.Empty(Host.Units());
        Assert.Equal(0, TrackedCount());
    }

    [Fact]
    public void KillingAWave_GivesTheKillerItsLoot_AndTheLastDeathIsAnnounced()
    {
        // Only Thug and Hunter drop loot. Each of the two Thug kills tells only the killer, and
        // each drop is a separate inventory entry.
        Load(("loot.json", $"{{ \"{Thug}\": [ {{ \"ItemId\": {Stone}, \"Amount\": 5 }} ], \"{Hunter}\": [ {{ \"ItemId\": {Wood}, \"Amount\": 2 }} ] }}"));
        Host.Join("Ann", admin: true);
        Host.Join("Bob", x: 200);
        SpawnTracked("Ann", "bandits");

        Host.Kill("Ann", 2);
        Assert.Equal($"<color=#ffd700>Добыча: 5 шт. (id {Stone}).</color>", Last("Ann"));
        Assert.Empty(Host.Chat("Bob"));
        Host.Kill("Ann");
        Assert.Equal(new[] { (Stone, 5), (Stone, 5), (Wood, 2) }, Host.InventoryOf("Ann").Items.Select(i => (i.Item.GuidHash, i.Amount)));
        // Bob hears nothing until the last unit of the wave dies, and then he and Ann get the same
        // announcement.
        Assert.Equal("<color=#3cff8a>Ann справился с задачей — группа «bandits» уничтожена!</color>", Last("Bob"));
        Assert.Equal(Last("Bob"), Last("Ann"));
    }

    [Fact]
    public void Loot_RollsEachChance_AndFallsToTheGroundWhenTheInventoryIsFull()
    {
        // A chance of 1 always drops and a chance of 0 never does. With the inventory full, the
        // stone falls to the ground, but the loot message is still sent.
        Load(LootOf(Thug, $"{{ \"ItemId\": {Stone}, \"Amount\": 2, \"Chance\": 1 }}, {{ \"ItemId\": {Wood}, \"Amount\": 3, \"Chance\": 0 }}"));
        Host.Join("Ann", admin: true);
        SpawnTracked("Ann", "bandits");
        Host.FillInventory("Ann");

        Host.Kill("Ann", 1);
        Assert.Equal(new[] { (Stone, 2) }, Host.Dropped().Select(d => (d.Item.GuidHash, d.Amount)));
        Assert.Equal($"<color=#ffd700>Добыча: 2 шт. (id {Stone}).</color>", Last("Ann"));
    }

    [Fact]
    public void UnitKilledByNoPlayer_LeavesItsWaveWithoutLoot()
    {
        Load();
        Host.Join("Ann", admin: true);
        SpawnTracked("Ann", "wolves");
        int messages = Host.Chat("Ann").Count;

        // Units killed with no killer leave the wave quietly, and the remaining kills still end it
        // with the announcement.
        Host.Kill(Host.Units().Take(2), Entity.Null);
        Assert.Equal(messages, Host.Chat("Ann").Count);
        Host.Kill("Ann");
        Assert.StartsWith("<color=#3cff8a>Ann справился", Last("Ann"));
        Assert.Empty(Host.Dropped());
    }

    [Fact]
    public void LootDisabled_GivesNothing_ButTheWaveStillEnds()
    {
        Load(Cfg("[Loot]\nEnabled = false"), LootOf(Wolf, $"{{ \"ItemId\": {Stone}, \"Amount\": 1 }}"));
        Host.Join("Ann", admin: true);
        SpawnTracked("Ann", "wolves");

        Host.Kill("Ann");
        Assert.Empty(Host.InventoryOf("Ann").Items);
        Assert.DoesNotContain(Host.Chat("Ann"), m => m.Contains("Добыча"));
        Assert.StartsWith("<color=#3cff8a>Ann справился", Last("Ann"));
    }

    [Theory]
    [InlineData("CastleBlockRadius = 10", 0f, float.NaN, true)]
    [InlineData("CastleBlockRadius = 10", 13f, float.NaN, false)]
    [InlineData("", float.NaN, 20f, true)]
    [InlineData("", float.NaN, 45f, false)]
    [InlineData("BlockNearCastles = false", float.NaN, 0f, false)]
    public void Spawn_KeepsAwayFromCastleFloorsOnTheSameStoreyAndFromHearts(string spawn, float floorY, float heartX, bool blocked)
    {
        Load(Cfg("[Spawn]\n" + spawn));
        Host.Join("Ann", admin: true);
        if (!float.IsNaN(floorY)) Host.PlaceFloor(0, floorY, 0);
        if (!float.IsNaN(heartX)) Host.PlaceCastle(heartX, 0);

        Host.Say("Ann", ".npcs spawn wolves");
        Assert.Equal(blocked, Last("Ann").Contains("рядом нет свободного места"));
        Assert.Equal(blocked ? 0 : 3, Host.Units().Count);
    }

    [Theory]
    [InlineData("", InCombat, false, false)]
    [InlineData("", BatForm, false, false)]
    [InlineData("SkipPlayersInCombat = false", InCombat, false, true)]
    [InlineData("", 0, true, false)]
    public void RandomSpawn_SkipsPlayersInCombatShapeshiftedOrOptedOut(string spawn, int buff, bool optedOut, bool spawns)
    {
        Load(Cfg("[Spawn]\n" + spawn));
        Host.Join("Ann", admin: true);
        if (buff != 0) Host.AddBuff("Ann", buff);
        if (optedOut) Host.Say("Ann", ".npcs off");

        Host.Say("Ann", ".npcs random");
        Assert.Equal(spawns, Last("Ann").StartsWith("<color=#3cff8a>Случайный спавн: группа"));
        Assert.Equal(spawns, Host.Units().Any());
    }

    [Theory]
    [InlineData("", InCombat, "игрок сейчас в бою")]
    [InlineData("SkipPlayersInCombat = false", InCombat, "Заспавнено 3 НПС")]
    [InlineData("SkipPlayersInCombat = false", BatForm, "игрок в форме зверя")]
    public void ManualSpawn_RefusesCombatByTheSetting_AndShapeshiftAlways(string spawn, int buff, string reply)
    {
        Load(Cfg("[Spawn]\n" + spawn));
        Host.Join("Ann", admin: true);
        Host.AddBuff("Ann", buff);

        Host.Say("Ann", ".npcs spawn wolves");
        Assert.Contains(reply, Last("Ann"));
    }
}
