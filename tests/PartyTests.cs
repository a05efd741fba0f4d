/*
 * Drives the party menu through the test GUI and checks the FishMon data behind it.
 * OpenWithCodAndPerch gives each test a fresh world with a caught Cod and Perch and opens the menu
 * on its Party tab. The tests then press buttons by text with Click, pick rows or move slots by
 * name with ClickOn and type with Type. They assert on party, Box, money, bag and the rendered
 * screen text. Each test presses F6 once more at its end, closing the menu it opened.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HowToFishMon;
using UnityEngine;
using Xunit;
using static CatchingTests;

// The party menu (F6): summary, nickname, lead and Box, the paid buttons, release, the Moves and Item tabs.
public class PartyTests
{
    /// <summary>
    /// Strips anything between angle brackets, so "&lt;b&gt;Perch&lt;/b&gt; Lv 5" compares as
    /// "Perch Lv 5" and name checks see only visible text.
    /// </summary>
    static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");

    // A click on a button, then one more frame so the panel shows what the click changed.
    internal static void Click(string text) { Assert.True(TestWorld.Click(text), "no button " + text); Engine.Frame(); }

    // A click on a row's (or a move slot's) name: the blank button under the label takes it.
    internal static void ClickOn(string name)
    {
        // One snapshot of the visible controls serves both the label search and the button search
        // below.
        var cs = GUI.Controls.Where(c => c.Visible).ToList();
        // A label qualifies when its tag-free text starts with the name and an enabled button with
        // empty text covers its center. First throws when no row matches, failing the test. When
        // several rows start alike, the first match wins.
        var label = cs.First(c => c.Kind == "Label" && Plain(c.Text).StartsWith(name)
            && cs.Any(b => b.Kind == "Button" && b.Enabled && b.Text == "" && b.Screen.Contains(c.Screen.center)));
        GUI.QueueClick(label.Screen.center);
        // The click is only queued, so two frames run before the screen is read, one more than
        // Click uses.
        Engine.Frame(); Engine.Frame();
    }

    internal static void Type(string text)
    {
        // Text goes to the first visible text field; in these tests that is the nickname field on
        // the summary.
        GUI.QueueText(GUI.Controls.First(c => c.Kind == "TextField" && c.Visible).Screen.center, text);
        Engine.Frame();
    }

    /// <summary>
    /// Returns the two FishMon in catch order, which is also their party order, as the first test's
    /// Party assertion shows.
    /// </summary>
    static (FishMon, FishMon) OpenWithCodAndPerch(int money = 0)
    {
        TestWorld.Fresh();
        var mons = (CatchSure("Cod"), CatchSure("Perch"));
        MoneyManager.Money = money;   // after the new-species bonuses
        TestWorld.Key(KeyCode.F6);
        // The tab's text carries the count, like "Party (2/6)", so only its start is given.
        Click("Party (");
        return mons;
    }

    [Fact]
    public void ThePartyMenuShowsTheSummaryRenamesAndMovesBetweenPartyAndBox()
    {
        var (cod, perch) = OpenWithCodAndPerch();
        Assert.Contains("\"Party (2/6)\"", TestWorld.Screen);
        Assert.Contains("\"Box (0)\"", TestWorld.Screen);
        ClickOn("Perch");
        Click("Summary");
        var s = Plain(TestWorld.Screen);
        Assert.Contains(Natures.All[perch.Nature].Name + " nature", s);
        Assert.Contains("IV total " + perch.IVTotal + "/186 — " + perch.IVJudge(), s);
        // The judge of the sixth IV is the whole text of a control, hence the quotes around it.
        Assert.Contains("\"" + FishMon.StatJudge(perch.IVs[5]) + "\"", s);
        Assert.Contains("Ability: " + perch.AbilityInfo.Name, s);
        Assert.Contains(perch.GetMoves()[0].Name, s);
        // Either line can be right depending on the species, so the expectation follows
        // Evolutions.Next.
        Assert.Contains(Evolutions.Next(perch) is EvoStage e ? "Evolves into " + e.Name : "Fully evolved", s);

        Type("Percy");
        ClickOn("Cod");
        // The typed nickname is checked only after another row has been picked.
        Assert.Equal("Percy", perch.Nickname);
        // From here the row shows the nickname, so it is picked by "Percy".
        ClickOn("Percy");
        Click("Make Lead");
        Assert.Equal(perch, FishMonStorage.Party[0]);
        Click("Send to Box");
        Assert.Equal(new[] { perch }, FishMonStorage.Box);
        Click("Box (1)");
        ClickOn("Percy");
        Click("Add to Party");
        // Add to Party appends, so Perch comes back behind the Cod rather than as lead.
        Assert.Equal(new[] { cod, perch }, FishMonStorage.Party);
        // The ability button shows the current state: clicking ON turns the ability off, and the
        // button then reads OFF.
        Click("ON");
        Assert.False(perch.AbilityOn);
        Click("OFF");
        Assert.True(perch.AbilityOn);
        TestWorld.Key(KeyCode.F6);
    }

    [Fact]
    public void PaidButtonsChargeOnlyWhenTheyDoSomethingAndNeverMoreThanThereIs()
    {
        // With $10, the Cod at 1 HP and the Perch fainted, every paid action below is
        // unaffordable.
        var (cod, perch) = OpenWithCodAndPerch(10);
        cod.CurrentHp = 1;
        perch.CurrentHp = 0;
        ClickOn("Perch");
        Click("Summary");
        Click("Revive");
        Assert.Contains("You need $100 to revive Perch. You have $10.", TestWorld.Screen);
        Click("Heal All");
        Assert.Contains("You need $25 to heal your FishMon. You have $10.", TestWorld.Screen);
        Click("Reroll ability");
        Assert.Contains("You need $250 to reroll Perch's ability. You have $10.", TestWorld.Screen);
        Click("Item");
        Click("Buy ($" + Items.PriceOf(Items.Get(HeldItem.LuckyEgg)));
        Assert.Contains("You need $" + Items.PriceOf(Items.Get(HeldItem.LuckyEgg)) + " to buy a Lucky Egg. You have $10.", TestWorld.Screen);
        // The refusals changed nothing: still $10, the same HP and no egg in the bag.
        Assert.Equal((10, 1, 0, 0), (MoneyManager.Money, cod.CurrentHp, perch.CurrentHp, FishMonStorage.BagCount(HeldItem.LuckyEgg)));

        MoneyManager.Money = 1000;
        Click("Heal All");
        // 1000 − 25 = 975: Heal All fills the Cod but leaves the fainted Perch at 0.
        Assert.Equal((975, cod.MaxHp, 0), (MoneyManager.Money, cod.CurrentHp, perch.CurrentHp));
        Assert.Contains("Healed! (1 fainted FishMon still need a Revive.)", TestWorld.Screen);
        Click("Heal All");
        // Only a fainted FishMon is left to heal; the later balance of 625 shows that this click
        // cost nothing.
        Assert.Contains("Everyone else is at full health. Fainted FishMon need a Revive.", TestWorld.Screen);
        // Summary reopens the selected Perch's page, where Revive is.
        Click("Summary");
        Click("Revive");
        // 975 − 100 = 875, and the revive restores half the max HP, rounded.
        Assert.Equal((875, Mathf.RoundToInt(perch.MaxHp * 0.5f)), (MoneyManager.Money, perch.CurrentHp));
        var before = perch.Ability;
        Click("Reroll ability");
        // 875 − 250 = 625, and the new ability must differ from the old one.
        Assert.Equal(625, MoneyManager.Money);
        Assert.NotEqual(before, perch.Ability);
        perch.CurrentHp = perch.MaxHp;
        // With everyone at full HP, Heal All says so and the balance stays at 625.
        Click("Heal All");
        Assert.Contains("Everyone is already at full health!", TestWorld.Screen);
        Assert.Equal(625, MoneyManager.Money);
        TestWorld.Key(KeyCode.F6);
    }

    [Fact]
    public void ReleaseAsksFirstAndGivesTheHeldItemBack()
    {
        var (cod, perch) = OpenWithCodAndPerch();
        perch.Item = HeldItem.LuckyEgg;
        ClickOn("Perch");
        Click("Summary");
        Click("Release");
        Click("Cancel");
        Assert.Equal(2, FishMonStorage.Party.Count);
        Click("Release");
        Click("Yes, release");
        Assert.Equal(new[] { cod }, FishMonStorage.Party);
        // The held Lucky Egg lands in the bag, and the screen still lists the Cod.
        Assert.Equal(1, FishMonStorage.BagCount(HeldItem.LuckyEgg));
        Assert.Contains("Bye bye, Perch! Its Lucky Egg went back in your bag.", TestWorld.Screen);
        Assert.Contains("\"Cod\"", TestWorld.Screen);
        TestWorld.Key(KeyCode.F6);
    }

    [Fact]
    public void TheMovesTabTeachesForgetsAndGoesBackToAuto()
    {
        var (cod, _) = OpenWithCodAndPerch();
        // Level 35 opens enough of the pool for teach, which is the first learnable move the auto
        // set lacks.
        cod.Level = 35;
        ClickOn("Cod");
        Click("Moves");
        var auto = cod.GetMoves();
        var teach = Moves.PoolFor(cod.Type1, cod.Type2).First(m => m.LearnLevel <= cod.Level && !auto.Contains(m));
        ClickOn(teach.Name);
        // No slot is picked, so teaching is refused while the auto moves fill all four slots, and
        // KnownMoves stays null, the auto state.
        Assert.Contains("All 4 move slots are full", TestWorld.Screen);
        Assert.Null(cod.KnownMoves);
        ClickOn(auto[0].Name);
        ClickOn(teach.Name);
        // Picking slot 0 first makes the new move replace it in place, keeping the other three in
        // auto order.
        Assert.Equal(new[] { teach.Name }.Concat(auto.Skip(1).Select(m => m.Name)), cod.KnownMoves);
        Assert.Contains("forgot " + auto[0].Name + " and learned " + teach.Name, TestWorld.Screen);
        ClickOn(auto[1].Name);
        Click("Forget");
        Assert.Equal(3, cod.KnownMoves.Count);
        Assert.DoesNotContain(auto[1].Name, cod.KnownMoves);
        Click("Back to Auto");
        Assert.Null(cod.KnownMoves);
        TestWorld.Key(KeyCode.F6);
    }

    [Fact]
    public void TheItemTabBuysGivesSwapsAndTakesBack()
    {
        var (cod, _) = OpenWithCodAndPerch(2000);
        ClickOn("Cod");
        Click("Item");
        int egg = Items.PriceOf(Items.Get(HeldItem.LuckyEgg)), left = Items.PriceOf(Items.Get(HeldItem.Leftovers));
        // Give is disabled while the bag holds nothing to give.
        Assert.Contains("\"Give\" (disabled)", TestWorld.Screen);
        Click("Buy ($" + egg + ")");
        Assert.Equal((2000 - egg, 1), (MoneyManager.Money, FishMonStorage.BagCount(HeldItem.LuckyEgg)));
        Click("Give");
        Assert.Equal((HeldItem.LuckyEgg, 0), (cod.Item, FishMonStorage.BagCount(HeldItem.LuckyEgg)));
        Click("Buy ($" + left + ")");
        Click("Give");
        // Giving Leftovers to a FishMon that already holds an item swaps them, so the egg goes
        // back to the bag.
        Assert.Equal((HeldItem.Leftovers, 1, 0), (cod.Item, FishMonStorage.BagCount(HeldItem.LuckyEgg), FishMonStorage.BagCount(HeldItem.Leftovers)));
        Click("Take back");
        Assert.Equal((HeldItem.None, 1), (cod.Item, FishMonStorage.BagCount(HeldItem.Leftovers)));
        TestWorld.Key(KeyCode.F6);
    }
}
