// The Fishdex (entries, model preview, milestone rewards, badges) and world saves, run as the example runs them.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HowToFishMon;
using UnityEngine;
using Xunit;

/// <summary>
/// Each fact starts from TestWorld.Fresh and catches with difficulty 0 through its own Catch. The
/// UI is driven by clicking labelled buttons and reading GUI.Controls, where rows are found by
/// their number label.
/// </summary>
public class DexTests
{
    [Fact]
    public void FishdexListsEveryCreatureInOrderWithTagsAndEntriesAndBadges()
    {
        TestWorld.Fresh(2000);
        Catch("Cod");
        World.Spawn(World.Prefab("Perch"), World.InFront(10f));
        World.Spawn(World.Prefab("Megalodon"), World.InFront(40f));
        // The Perch 10 m ahead is seen but not caught, while the Megalodon 40 m ahead is killed;
        // 1.2 s runs before the Fishdex opens.
        World.Kill("Megalodon");
        Engine.Run(1.2f);
        OpenDex();
        // Every species gets one number label, so their count is the size of Fishdex.All.
        Assert.Equal(Fishdex.All.Count, GUI.Controls.Count(c => Regex.IsMatch(c.Text, @"^<color=#9aa6bd>#\d{3}</color>$")));
        Assert.Equal(("Cod", "CAUGHT"), Row(1));
        // Entry 2 is unseen, so its name shows as ??? with no tag.
        Assert.Equal(("???", ""), Row(2));
        Assert.Equal(("Perch", "seen"), Row(Fishdex.Number(World.Prefab("Perch").ID)));
        Assert.Equal(("Megalodon", "BOSS ✓"), Row(Fishdex.Number(World.Prefab("Megalodon").ID)));

        SelectRow(1);
        foreach (var s in new[] { "#001  Cod", "CAUGHT", "WATER", "Worth $20", "Evolution", "Base stats", "Moves it can learn", "\"FishMon model preview\"" })
            Assert.Contains(s, TestWorld.Screen);
        SelectRow(Fishdex.Number(World.Prefab("Perch").ID));
        // A seen but uncaught species hides its base stats.
        Assert.Contains("Catch one to see its base stats", TestWorld.Screen);
        Assert.DoesNotContain("Base stats", TestWorld.Screen);
        SelectRow(2);
        Assert.Contains("#002  ???", TestWorld.Screen);

        Click("Badges");
        foreach (var s in new[] { $"0</color> / {Badges.MaxPoints} points", "Quick Learner", "Badge Master", "Megalodon", "○ Gold" })
            Assert.Contains(s, TestWorld.Screen);
        Click("Back");
        CloseParty();
        // The Megalodon kill is wiped from the game's kill record so it does not carry into later
        // tests.
        SaveManager.Killed.Clear();
    }

    [Fact]
    public void EntryPreviewTurnsTheSpeciesModelAndGoesWhenTheFishdexCloses()
    {
        TestWorld.Fresh();
        Catch("Cod");
        OpenDex();
        SelectRow(1);
        // The preview camera renders into a texture. Its parent holds a Pivot carrying the Cod
        // mesh, which must turn more than 10° in half a second.
        var cam = PreviewCam();
        Assert.NotNull(cam);
        var pivot = cam.transform.parent.Find("Pivot");
        Assert.Contains(pivot.GetComponentsInChildren<MeshFilter>(), f => f.sharedMesh.name == "Cod mesh");
        var before = pivot.localRotation;
        Engine.Run(0.5f);
        Assert.True(Quaternion.Angle(before, pivot.localRotation) > 10f);
        CloseParty();
        Engine.Run(0.1f);
        // Closing the Fishdex removes the preview camera within 0.1 s.
        Assert.Null(PreviewCam());
    }

    [Fact]
    public void MilestonePaysMoneyAndItemsOnceWhenEnoughSpeciesAreCaught()
    {
        TestWorld.Fresh();
        Catch("Cod", "Mackerel", "Perch", "Bluegill");
        OpenDex();
        Click("Rewards");
        Assert.DoesNotContain("\"Claim\"", TestWorld.Screen);
        // Four caught is one short of the first milestone, a quarter of all species rounded up,
        // here 5.
        Assert.Contains($"of the Fishdex ({Mathf.CeilToInt(Fishdex.Total * 0.25f)} species)", TestWorld.Screen);
        Assert.Contains("4/5", TestWorld.Screen);

        Catch("Catfish");
        Engine.Frame();
        Assert.Equal(1, DexRewards.ReadyCount);
        int money = MoneyManager.Money;
        Click("Claim");
        Assert.Equal(money + 150, MoneyManager.Money);
        Assert.Equal(2, FishMonStorage.BagCount(HeldItem.SitrusBerry));
        Assert.Contains("✔ Claimed", TestWorld.Screen);
        Assert.DoesNotContain("\"Claim\"", TestWorld.Screen);
        // Claiming the same milestone again directly pays neither money nor berries.
        DexRewards.Claim(DexRewards.All[0]);
        Assert.Equal(money + 150, MoneyManager.Money);
        Assert.Equal(2, FishMonStorage.BagCount(HeldItem.SitrusBerry));
        Click("Back");
        CloseParty();
    }

    [Fact]
    public void NewWorldStartFreshGetsItsOwnSaveAndLeavingGoesBackToTheShared()
    {
        TestWorld.Fresh();
        // A random suffix gives a world name with no earlier save.
        string world = "Reef " + Guid.NewGuid().ToString("N").Substring(0, 6);
        try
        {
            Catch("Cod");
            World.Spawn(World.Prefab("Perch"), World.InFront(40f));
            World.Kill("Perch");
            Host(world);
            Assert.Contains("New world!", TestWorld.Screen);
            // Start fresh gives the world its own empty save, whose file exists once something is
            // caught.
            Click("Start fresh");
            Assert.Equal(world, FishMonStorage.CurrentWorld);
            Assert.Empty(FishMonStorage.Party);
            Assert.Equal(0, Fishdex.CaughtCount);
            Assert.True(Fishdex.Get(World.Prefab("Perch").ID).Seen); // the game's journal knows it was killed
            Catch("Mackerel");
            Assert.True(File.Exists(Path.Combine(TestWorld.Data, "FishMon_worlds", world + ".json")));

            // Leaving the world restores the shared save with the Cod. Returning loads the world's
            // save with the Mackerel and asks nothing.
            Host(null);
            Assert.Null(FishMonStorage.CurrentWorld);
            Assert.Equal(World.Prefab("Cod").ID, Assert.Single(FishMonStorage.Party).SpeciesId);
            Host(world);
            Assert.Null(FishMonController.WorldPrompt);
            Assert.Equal(World.Prefab("Mackerel").ID, Assert.Single(FishMonStorage.Party).SpeciesId);
        }
        finally { Host(null); SaveManager.Killed.Remove(World.Prefab("Perch").ID); }
    }

    [Fact]
    public void BringMyFishMonKeepsTheSharedSaveAndTheAnswerIsRemembered()
    {
        TestWorld.Fresh();
        string world = "Bay " + Guid.NewGuid().ToString("N").Substring(0, 6);
        try
        {
            Catch("Cod");
            Host(world);
            Click("Bring my FishMon");
            Assert.Null(FishMonController.WorldPrompt);
            Assert.Null(FishMonStorage.CurrentWorld);
            Assert.Single(FishMonStorage.Party);
            var choices = Path.Combine(TestWorld.Data, "FishMon_world_choices.json");
            // Bringing the FishMon is stored as false under the world name, so a later visit does
            // not ask again.
            Assert.Contains($"\"{world}\": false", File.ReadAllText(choices));
            Host(null);
            Host(world);
            Assert.Null(FishMonController.WorldPrompt);
            Assert.Single(FishMonStorage.Party);
            // A world named "choices" saves beside the answers, not over them.
            Host("choices");
            Click("Start fresh");
            Catch("Mackerel");
            Assert.Contains($"\"{world}\": false", File.ReadAllText(choices));
        }
        finally { Host(null); }
    }

    // Hooks and lands each species, with catching made certain.
    static void Catch(params string[] names)
    {
        float was = Plugin.CatchDifficulty.Value;
        Plugin.CatchDifficulty.Value = 0f;
        // The setting is restored in a finally, so a failing step cannot leave catching certain.
        try { foreach (var n in names) { World.Hook(n); Engine.Frame(); World.Pickup(); Engine.Frame(); } }
        finally { Plugin.CatchDifficulty.Value = was; }
    }

    /// <summary>
    /// A frame after hosting lets the prompt or the switched save take effect before anything is
    /// checked.
    /// </summary>
    static void Host(string world) { World.HostWorld(world); Engine.Frame(); }

    // A click, then a frame so what it changed is drawn.
    static void Click(string text) { Assert.True(TestWorld.Click(text), "no button " + text); Engine.Frame(); }

    static void OpenDex()
    {
        TestWorld.Key(Plugin.PartyKey.Value);
        // The panel opens on whichever tab was left last, so the Fishdex tab is clicked by its
        // label.
        Click("Fishdex (");
    }

    // Back on the Party tab, so the panel opens there next time.
    static void CloseParty()
    {
        Click("Party (");
        TestWorld.Key(Plugin.PartyKey.Value);
    }

    /// <summary>
    /// Gives -1 if the label is not among the drawn controls.
    /// </summary>
    static int RowIndex(int n) => GUI.Controls.FindIndex(c => c.Text == $"<color=#9aa6bd>#{n:000}</color>");

    // The name and tag drawn on Fishdex row n, scrolled into view or not.
    static (string, string) Row(int n)
    {
        int i = RowIndex(n);
        // The name and tag are the two controls drawn right after the number label, with their
        // rich text tags stripped.
        return (Plain(GUI.Controls[i + 1].Text), Plain(GUI.Controls[i + 2].Text));
    }

    static void SelectRow(int n)
    {
        // The click is only queued at the label's center, so frames must run before the selection
        // shows.
        GUI.QueueClick(GUI.Controls[RowIndex(n)].Screen.center);
        Engine.Frame(); Engine.Frame();
    }

    static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");

    /// <summary>
    /// Null once no camera renders into the preview texture.
    /// </summary>
    static Camera PreviewCam() => UnityEngine.Object.FindObjectsByType<Camera>().FirstOrDefault(c => c.targetTexture && c.targetTexture.name == "FishMon model preview");
}
