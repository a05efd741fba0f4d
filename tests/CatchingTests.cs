/*
 * Exercises catching and the save through the same calls the player's actions make. With sets a
 * config entry for one block and restores it in a finally, so a setting never leaks into later
 * tests, and calls of it nest. Catch finds the new FishMon by comparing party and Box before and
 * after. CatchSure runs Catch at difficulty 0, and both are shared with other test classes.
 * QuitAndRestart writes the save through the quit handler and loads it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HowToFishMon;
using UnityEngine;
using Xunit;

// Catching (hook, pick up, break free, party full) and the save (round trip, HP scaling, broken file).
public class CatchingTests
{
    internal static void With<T>(ConfigEntry<T> e, T v, Action body)
    {
        T old = e.Value;
        e.Value = v;
        try { body(); } finally { e.Value = old; }
    }

    // A hook and a pick-up by the local player, as `hook NAME` and `pickup` do; returns the new FishMon, if any.
    internal static FishMon Catch(string name)
    {
        // SingleOrDefault gives null when the fish broke free and nothing new was added.
        var before = FishMonStorage.Party.Concat(FishMonStorage.Box).ToList();
        World.Hook(name); Engine.Frame();
        Assert.True(World.Pickup()); Engine.Frame();
        return FishMonStorage.Party.Concat(FishMonStorage.Box).Except(before).SingleOrDefault();
    }

    internal static FishMon CatchSure(string name)
    {
        FishMon m = null;
        // At difficulty 0 the chance is 1, as the chance test shows, so IsType fails only if no
        // FishMon was added.
        With(Plugin.CatchDifficulty, 0f, () => m = Catch(name));
        return Assert.IsType<FishMon>(m);
    }

    static string SavePath => Path.Combine(TestWorld.Data, "FishMon_save.json");

    static void QuitAndRestart()
    {
        // The quit handler is private, so it is invoked by reflection on the controller instance;
        // it writes the file read afterwards.
        typeof(FishMonController).GetMethod("OnApplicationQuit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FishMonController.Instance, null);
        FishMonStorage.Load();
    }

    [Fact]
    public void AHookedFishPickedUpIsCaughtWithTheNewSpeciesBonus()
    {
        // Starting with $1000 makes the new species bonus equal to the money above 1000.
        TestWorld.Fresh(1000);
        With(Plugin.CatchDifficulty, 0f, () =>
        {
            var cod = World.Hook("Cod"); Engine.Frame();
            Assert.Contains("Cod is hooked! Land it and pick it up (E) to catch it.", TestWorld.Screen);
            Assert.True(Fishdex.Get(cod.ID).Seen);
            World.Pickup(); Engine.Frame();
            var mon = Assert.Single(FishMonStorage.Party);
            Assert.Equal("Cod", mon.BaseSpecies);
            Assert.Equal(1, Fishdex.Get(cod.ID).Caught);
            Assert.Contains("Gotcha! Cod was caught!  Lv. " + mon.Level, TestWorld.Screen);
            Assert.Contains("New Fishdex entry!", TestWorld.Screen);
            Assert.True(MoneyManager.Money > 1000);
            Assert.Contains("New species bonus: +$" + (MoneyManager.Money - 1000) + "!", TestWorld.Screen);
        });
    }

    [Fact]
    public void WithCatchDifficultyAFishCanBreakFree()
    {
        TestWorld.Fresh();
        With(Plugin.CatchDifficulty, 100f, () =>
        {
            var c = World.Hook("Mackerel"); Engine.Frame();
            Assert.Contains("Catch chance about " + Catching.Estimate(c, false).ToString("P0") + ".", TestWorld.Screen);
            World.Pickup(); Engine.Frame();
            // The pickup already made counts as round 0. After every round, party size plus breaks
            // equals the rounds so far, so a round whose catch did not grow the party is a break.
            int broke = 0;
            for (int i = 0; i < 5; i++)   // 5 % each: at least one breaks free
            {
                if (i > 0) Catch("Mackerel");
                if (FishMonStorage.Party.Count + broke > i) continue;
                broke++;
                Assert.Contains("Oh no! The Mackerel broke free!", TestWorld.Screen);
            }
            // Every break must be logged once, and at least one of the five must happen.
            Assert.Equal(broke, TestWorld.Log.Count(l => l.Contains("Mackerel broke free")));
            Assert.InRange(broke, 1, 5);
        });
    }

    [Fact]
    public void OnlyHookedFishAreCaughtAndPastThePartySizeTheyGoToTheBox()
    {
        TestWorld.Fresh();
        // With a party of one, a Cod picked up without being hooked is not caught by default. Once
        // OnlyCatchHooked is off, it is caught.
        With(Plugin.CatchDifficulty, 0f, () => With(Plugin.MaxPartySize, 1, () =>
        {
            World.Spawn(World.Prefab("Cod"), World.InFront(3f)); Engine.Frame();
            World.Pickup(); Engine.Frame();
            Assert.Empty(FishMonStorage.Party);
            With(Plugin.OnlyCatchHooked, false, () =>
            {
                World.Spawn(World.Prefab("Cod"), World.InFront(3f)); Engine.Frame();
                World.Pickup(); Engine.Frame();
            });
            Assert.Single(FishMonStorage.Party);
            // The party is now full, so the hooked Perch goes to the Box.
            var perch = Catch("Perch");
            Assert.Equal(new[] { perch }, FishMonStorage.Box);
            Assert.Contains("Your party is full, so Perch was sent to the Box.", TestWorld.Screen);
        }));
    }

    [Fact]
    public void CatchChanceFallsWithRarityLevelAndDifficultyAndLevelsStayInTheRange()
    {
        TestWorld.Fresh();
        Creature cod = World.Prefab("Cod"), oarfish = World.Prefab("Oarfish");
        // At difficulty 0 even an Oarfish at Lv. 100 is a sure catch.
        With(Plugin.CatchDifficulty, 0f, () => Assert.Equal(1f, Catching.Chance(oarfish, 100, false)));
        With(Plugin.CatchDifficulty, 1f, () =>
        {
            Presets.CatchRange(out int lo, out int hi);
            float atLo = Catching.Chance(cod, lo, false), atHi = Catching.Chance(cod, hi, false);
            // At difficulty 1, a Cod at the top of the catch range is 0.10 harder than at the
            // bottom, and true as the last argument adds 0.10.
            Assert.Equal(0.10f, atLo - atHi, 3);
            Assert.Equal(0.10f, Catching.Chance(cod, hi, true) - atHi, 3);
            Assert.True(Catching.Chance(oarfish, lo, false) < atLo);
            // Difficulty 2 doubles the chance to fail: an atHi of 0.8 becomes 1 − 0.2 × 2 = 0.6.
            // At 100 the chance bottoms out at 0.05.
            With(Plugin.CatchDifficulty, 2f, () => Assert.Equal(1f - (1f - atHi) * 2f, Catching.Chance(cod, hi, false), 3));
            With(Plugin.CatchDifficulty, 100f, () => Assert.Equal(0.05f, Catching.Chance(cod, hi, false), 3));
        });
        // Under a preset, island 1 gives Lv. 3 to 8; Custom uses MinCatchLevel..MaxCatchLevel. A 10 kg Halibut weighs 8 to 12 kg.
        With(Plugin.SettingsPreset, Preset.Normal, () =>
        {
            for (int i = 0; i < 4; i++) { var m = CatchSure("Halibut"); Assert.InRange(m.Level, 3, 8); Assert.InRange(m.Weight, 8f, 12f); }
        });
        // A min and max of 12 pin the level of a Custom catch to exactly 12.
        With(Plugin.SettingsPreset, Preset.Custom, () => With(Plugin.MinCatchLevel, 12, () => With(Plugin.MaxCatchLevel, 12, () =>
            Assert.Equal(12, CatchSure("Mackerel").Level))));
    }

    [Fact]
    public void EveryChangeIsInTheSaveAfterQuitAndBackAfterARestart()
    {
        TestWorld.Fresh(1000);
        var cod = CatchSure("Cod");
        var perch = CatchSure("Perch");
        TestWorld.Key(KeyCode.F6);
        PartyTests.Click("Party (");
        PartyTests.ClickOn("Perch");
        PartyTests.Click("Summary");
        PartyTests.Type("Percy");
        // Clicking ON turns the ability off, as the loaded AbilityOn of false shows. The Quick
        // Claw bought is given, and the Leftovers bought after it stay in the bag.
        PartyTests.Click("ON");
        PartyTests.Click("Item");
        PartyTests.Click("Buy ($" + Items.PriceOf(Items.Get(HeldItem.QuickClaw)));
        PartyTests.Click("Give");
        PartyTests.Click("Buy ($" + Items.PriceOf(Items.Get(HeldItem.Leftovers)));
        PartyTests.Click("Summary");
        PartyTests.Click("Send to Box");
        TestWorld.Key(KeyCode.F6);
        // Cutting the known moves to one outside the panel shows that edits made without the UI
        // are saved too.
        perch.KnownMoves = perch.GetMoves().Take(1).Select(m => m.Name).ToList();
        QuitAndRestart();
        var json = File.ReadAllText(SavePath);
        Assert.Contains("\"Nickname\": \"Percy\"", json);
        Assert.Contains("\"HeldItem\": \"QuickClaw\"", json);
        var back = Assert.Single(FishMonStorage.Box);
        Assert.Equal(cod.Uid, Assert.Single(FishMonStorage.Party).Uid);
        // The Box FishMon that comes back must match the one sent there, field for field,
        // including the nickname, item and ability switch set through the UI.
        Assert.Equal((perch.Uid, "Percy", HeldItem.QuickClaw, false, perch.Ability, perch.Level, perch.CurrentHp),
                     (back.Uid, back.Nickname, back.Item, back.AbilityOn, back.Ability, back.Level, back.CurrentHp));
        Assert.Equal(perch.IVs, back.IVs);
        Assert.Equal(perch.KnownMoves, back.KnownMoves);
        Assert.Equal(1, FishMonStorage.BagCount(HeldItem.Leftovers));
        Assert.Equal(2, Fishdex.CaughtCount);
    }

    [Fact]
    public void CurrentHpScalesWhenTheHpMultiplierChangedBetweenSessions()
    {
        TestWorld.Fresh();
        var cod = CatchSure("Cod");
        var perch = CatchSure("Perch");
        cod.CurrentHp = 10;
        perch.CurrentHp = 0;
        FishMonStorage.Save();
        var save = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(SavePath));
        save["HpMult"] = Plugin.FishHpMultiplier.Value / 2f;   // as if saved under half today's multiplier
        File.WriteAllText(SavePath, save.ToString());
        // Load scales current HP by today's multiplier over the saved one, here 2: 10 becomes 20,
        // while 0 stays 0.
        FishMonStorage.Load();
        Assert.Equal(new[] { 20, 0 }, FishMonStorage.Party.Select(m => m.CurrentHp));
    }

    [Fact]
    public void AnUnreadableSaveIsKeptAsBrokenAndAFreshOneStarts()
    {
        TestWorld.Fresh();
        CatchSure("Cod");
        // The unreadable text is kept unchanged in a .broken file beside the save, and an empty
        // party starts.
        File.WriteAllText(SavePath, "{\"Party\": [ oops");
        FishMonStorage.Load();
        Assert.Empty(FishMonStorage.Party);
        Assert.Contains(TestWorld.Log, l => l.Contains("Could not read FishMon save, backing it up and starting fresh"));
        Assert.Equal("{\"Party\": [ oops", File.ReadAllText(SavePath + ".broken"));
        CatchSure("Perch");
        // Loading after catching the Perch finds only the Perch, so the fresh save replaced the
        // unreadable one.
        FishMonStorage.Load();
        Assert.Equal("Perch", Assert.Single(FishMonStorage.Party).BaseSpecies);
        // The backup is deleted so it does not stay in the data folder.
        File.Delete(SavePath + ".broken");
    }
}
