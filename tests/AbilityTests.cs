// Abilities and held items (issue 5, job 4): the Medic job, then each ability's trigger and each held item.
using System;
using System.Linq;
using System.Reflection;
using HowToFishMon;
using UnityEngine;
using Xunit;
using static FightTests;

/// <summary>
/// Each fact rebuilds the world through FightTests' Fresh and Mon, reached by the static using.
/// Most end with F7, which recalls the FishMon that is out, so none is left out for the next test.
/// </summary>
public class AbilityTests
{
    // A fresh world with one FishMon of that ability (and item) out.
    static FishMon Out(Ability ability, HeldItem item = HeldItem.None)
    {
        Fresh();
        var m = Mon("Cod", 20, ability, item);
        // After Fresh the party is empty, so the summon key sends out the Lv. 20, full-HP FishMon
        // that Mon has just added.
        TestWorld.Key(Plugin.SummonKey.Value);
        return m;
    }

    [Fact]
    public void MedicHealsThePlayerEveryFourSecondsWhileOut()
    {
        Out(Ability.Medic);
        World.Hurt(10);
        Engine.Run(4.2f);
        // The asserts imply 2 HP per heal: 90 after the hurt, 92 once the first heal lands by 4.2
        // s, and 94 after 4 s more.
        Assert.Equal(92, Player.LocalPlayer.Vitals.Health);
        Engine.Run(4f);
        Assert.Equal(94, Player.LocalPlayer.Vitals.Health);
        // F7 recalls it, and the 8 s that follow span two more heal periods, so health held at 94
        // shows the heal runs only while it is out.
        TestWorld.Key(KeyCode.F7);
        Engine.Run(8f);
        Assert.Equal(94, Player.LocalPlayer.Vitals.Health);
    }

    [Fact]
    public void GuardMerchantAndTreasureHunterTrigger()
    {
        var guard = Out(Ability.Guard);
        TestWorld.Key(KeyCode.H);
        var foe = Spawn("Piranha", 3f);
        // The Guard's line must appear within 3 s. The player still takes some damage, and the
        // Guard takes the Piranha as its ordered target.
        var seen = RunUntil(s => s.Contains("protects you!"), 3f);
        Assert.Contains($"{guard.DisplayName} protects you!", seen);
        Assert.True(Player.LocalPlayer.Vitals.Health < 100);
        Assert.Same(foe, FishMonController.Active.OrderedTarget);

        var merchant = Out(Ability.Merchant);
        var me = Player.LocalPlayer;
        var grilled = Spawn("Cod", 5f);
        grilled.Kill();
        Assert.True(Merchant.CanSell(grilled, me));
        var grill = UnityEngine.Object.FindObjectsByType<GrillBox>()[0];
        // The grill keeps its items in a private list, reached by reflection. A dead Cod on it
        // stops being sellable, and a living Cod is not sellable either.
        var onGrill = (System.Collections.Generic.List<Item>)typeof(GrillBox).GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grill);
        onGrill.Add(grilled);
        Assert.False(Merchant.CanSell(grilled, me));
        var alive = Spawn("Cod", 4f);
        Assert.False(Merchant.CanSell(alive, me));
        alive.Kill();
        // Once the second Cod dies, the Merchant must sell it within 6 s for its full $20 from a
        // start of $0, while the grilled Cod stays undestroyed.
        seen = RunUntil(s => s.Contains(" sold "), 6f);
        Assert.Contains($"{merchant.DisplayName} sold Cod for $20.", seen);
        Assert.Equal(20, MoneyManager.Money);
        Assert.True(grilled);
        // Emptied so the grill holds nothing from this test.
        onGrill.Clear();

        var hunter = Out(Ability.TreasureHunter);
        // Sets the private dig countdown of the FishMon that is out to 0.1 s, so a dig falls
        // inside the 1 s wait.
        typeof(Companion).GetField("_digTimer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(FishMonController.Active, 0.1f);
        seen = RunUntil(s => s.Contains(" dug up "), 1f);
        Assert.Contains($"{hunter.DisplayName} dug up ", seen);
        // A dig yields either at least $15 or a dead creature item, so either outcome passes.
        Assert.True(MoneyManager.Money >= 15 || ItemManager.Items.Values.OfType<Creature>().Any(c => c && c.IsDead));
        TestWorld.Key(KeyCode.F7);
    }

    [Fact]
    public void AnglerHagglerAndLuckyCharmTrigger()
    {
        Fresh();
        // With no FishMon out, a cast left for 4.1 s hooks nothing; with the Angler out, the same
        // wait lands something on the rod.
        World.Cast();
        Engine.Run(4.1f);
        Assert.Null(World.OnRod());
        Out(Ability.Angler);
        World.Cast();
        Engine.Run(4.1f);
        Assert.NotNull(World.OnRod());

        var haggler = Out(Ability.Haggler);
        Spawn("Cod", 3f);
        World.Sell("Cod");
        Engine.Frame();
        // A $20 Cod sold with the Haggler out pays 20 + 5 = 25.
        Assert.Equal(25, MoneyManager.Money);
        Assert.Contains($"{haggler.DisplayName} haggled an extra $5!", TestWorld.Screen);

        var lucky = Out(Ability.LuckyCharm);
        float was = Plugin.CatchDifficulty.Value;
        try
        {
            // Difficulty 0 makes the catch certain, so the Lucky Charm line always follows the
            // pickup. The finally restores the setting and recalls the FishMon even if an assert
            // fails.
            Plugin.CatchDifficulty.Value = 0f;
            World.Hook("Mackerel");
            World.Pickup();
            Engine.Frame();
            Assert.Contains($"{lucky.DisplayName}'s Lucky Charm gave Mackerel a boost!", TestWorld.Screen);
        }
        finally { Plugin.CatchDifficulty.Value = was; TestWorld.Key(KeyCode.F7); }
    }

    [Fact]
    public void ScholarLuckyEggAndMentorBoostExp()
    {
        Fresh();
        // Party order is lead, scholar, egg, both, mentor, down, matching the Mentor assert below.
        // F7 sends out lead, the first.
        var lead = Mon("Cod", 10);
        var scholar = Mon("Cod", 10, Ability.Scholar);
        var egg = Mon("Cod", 10, Ability.None, HeldItem.LuckyEgg);
        var both = Mon("Cod", 10, Ability.Scholar, HeldItem.LuckyEgg);
        var mentor = Mon("Cod", 10, Ability.Mentor);
        var down = Mon("Cod", 10);
        down.CurrentHp = 0;
        TestWorld.Key(KeyCode.F7);
        var before = FishMonStorage.Party.Select(m => m.Exp).ToArray();
        foreach (var m in new[] { scholar, egg, both }) FishMonController.GiveExp(m, 100, null);
        // From 100 EXP, Scholar gives 125 and Lucky Egg 150, and both together give 100 × 1.25 ×
        // 1.5 = 187.5, kept as 187.
        Assert.Equal(new[] { 125, 150, 187 }, new[] { scholar, egg, both }.Select(m => m.Exp - before[FishMonStorage.Party.IndexOf(m)]));
        before = FishMonStorage.Party.Select(m => m.Exp).ToArray();
        // before is taken again so only the Mentor's gift is measured. The bench shares are a flat
        // 30 each, with no Scholar or Lucky Egg boost applied to them.
        FishMonController.GiveExp(mentor, 100, null);
        // 30% to each conscious one on the bench; none to the one that's out or a fainted one.
        Assert.Equal(new[] { 0, 30, 30, 30, 100, 0 }, FishMonStorage.Party.Select((m, i) => m.Exp - before[i]));
        Assert.Same(lead, FishMonController.Active.Mon);
        TestWorld.Key(KeyCode.F7);
    }

    /// <summary>
    /// Averages 2000 hits so the random roll and crits even out, which lets damage ratios be
    /// checked within narrow bands.
    /// </summary>
    static float Mean(Func<HitResult> hit) => (float)Enumerable.Range(0, 2000).Average(_ => hit().Damage);

    [Fact]
    public void BerserkerThickScalesBurnAndTheBattleItemsChangeDamage()
    {
        Fresh();
        // Builds a Lv. 100 Cod with nature 0 and zero IVs and EVs, so two of them differ only in
        // ability and item. It is not put in the party.
        FishMon F(Ability a = Ability.None, HeldItem i = HeldItem.None)
        {
            var m = Species.CreateFromCreature(World.Prefab("Cod"));
            m.Level = 100; m.Nature = 0; m.IVs = new int[6]; m.EVs = new int[6]; m.Ability = a; m.Item = i; m.HealFull();
            return m;
        }
        // P and S share type, power 80 and accuracy 100 and differ only in category. W is a Water
        // special move, super effective on the Fire foe set below.
        var phys = new Move("P", MonType.Dark, MoveCategory.Physical, 80, 100, 1);
        var spec = new Move("S", MonType.Dark, MoveCategory.Special, 80, 100, 1);
        var super = new Move("W", MonType.Water, MoveCategory.Special, 80, 100, 1);
        var foe = BossMon.From(World.Prefab("Oarfish"));
        // The boss gets fixed stats and a single Fire type, so every ratio divides two means taken
        // against the same target.
        foe.Level = 100; foe.Stats = new[] { 300, 200, 200, 200, 200, 200 };
        foe.Type1 = MonType.Fire; foe.Type2 = MonType.None;
        var plain = F();
        // Ratio is the mean damage of m over that of the plain Cod with the same move. Choice Band
        // and Choice Specs come out near 1.3 in their own category only, and Expert Belt near 1.2
        // only on a super effective hit.
        float Ratio(FishMon m, Move mv) => Mean(() => Combat.FishHitsBoss(m, foe, mv)) / Mean(() => Combat.FishHitsBoss(plain, foe, mv));

        Assert.InRange(Ratio(F(Ability.None, HeldItem.ChoiceBand), phys), 1.25f, 1.35f);
        Assert.InRange(Ratio(F(Ability.None, HeldItem.ChoiceBand), spec), 0.95f, 1.05f);
        Assert.InRange(Ratio(F(Ability.None, HeldItem.ChoiceSpecs), spec), 1.25f, 1.35f);
        Assert.InRange(Ratio(F(Ability.None, HeldItem.ExpertBelt), super), 1.15f, 1.25f);
        Assert.InRange(Ratio(F(Ability.None, HeldItem.ExpertBelt), spec), 0.95f, 1.05f);
        var berserk = F(Ability.Berserker);
        Assert.InRange(Ratio(berserk, phys), 0.95f, 1.05f);
        // Berserker grows as HP falls: about 1.0 at full, 1.25 at half and 1.5 at 0 HP.
        berserk.CurrentHp = berserk.MaxHp / 2;
        Assert.InRange(Ratio(berserk, phys), 1.2f, 1.3f);
        berserk.CurrentHp = 0;
        Assert.InRange(Ratio(berserk, phys), 1.45f, 1.55f);
        var burned = F();
        // The burn lasts 60 s so it holds through all the sampling. It halves physical damage and
        // leaves special damage alone.
        burned.Status.Cond = StatusCond.Burn; burned.Status.Until = Time.time + 60f;
        Assert.InRange(Ratio(burned, phys), 0.45f, 0.55f);
        Assert.InRange(Ratio(burned, spec), 0.95f, 1.05f);
        int Crits(FishMon m) => Enumerable.Range(0, 16000).Count(_ => Combat.FishHitsBoss(m, foe, spec).Crit);
        Assert.InRange(Crits(F(Ability.None, HeldItem.ScopeLens)) / (float)Crits(plain), 1.6f, 2.5f);

        var scales = F(Ability.ThickScales);
        // Thick Scales cuts physical damage taken to about 0.8, from a boss and from another
        // FishMon alike.
        Assert.InRange(Mean(() => Combat.BossHitsFish(foe, scales, phys)) / Mean(() => Combat.BossHitsFish(foe, plain, phys)), 0.75f, 0.85f);
        Assert.InRange(Mean(() => Combat.FishHitsFish(plain, scales, phys)) / Mean(() => Combat.FishHitsFish(plain, plain, phys)), 0.75f, 0.85f);
    }

    [Fact]
    public void LeechHealsOnHitsAndSpeedsterMovesFaster()
    {
        var leech = Out(Ability.Leech);
        int half = leech.MaxHp / 2;
        leech.CurrentHp = half;
        FishMonController.Active.OrderAttack(Spawn("Oarfish", 8f));
        RunUntil(_ => leech.CurrentHp > half, 6f);
        Assert.True(leech.CurrentHp > half);
        Assert.Contains(TestWorld.Log, l => l.Contains($"{leech.DisplayName} used") && l.Contains("on Oarfish"));

        var fast = Out(Ability.None);
        var body = FishMonController.Active.transform;
        // Moving the player 20 m away leaves the FishMon moving to follow, so each Step measures
        // it mid-move.
        World.Goto(20f, 0f);
        float Step()
        {
            var from = body.position;
            Engine.Run(0.3f);
            var d = body.position - from;
            // Height is dropped so only ground distance over the 0.3 s counts.
            d.y = 0f;
            return d.magnitude;
        }
        Engine.Frame();
        float slow = Step();
        // Only the ability changes between the two steps, on the same FishMon, and Speedster
        // should carry it about 25% farther.
        fast.Ability = Ability.Speedster;
        Assert.InRange(Step() / slow, 1.2f, 1.3f);
        World.Goto(0f, 0f);
        TestWorld.Key(KeyCode.F7);
    }

    [Fact]
    public void LeftoversSitrusAndLumBerryWorkWhileOut()
    {
        var m = Out(Ability.None, HeldItem.Leftovers);
        float regen = Plugin.RegenPercentPerMinute.Value;
        // Natural regen is off so every HP gained comes from the item; the finally restores the
        // setting.
        Plugin.RegenPercentPerMinute.Value = 0f;
        try
        {
            m.CurrentHp = m.MaxHp / 2;
            int at = m.CurrentHp;
            Engine.Run(5.1f);
            // The 5.1 s holds one Leftovers heal of MaxHp/16, rounded: a 64 HP maximum would gain
            // 4.
            Assert.Equal(at + Mathf.RoundToInt(m.MaxHp / 16f), m.CurrentHp);
            m.Item = HeldItem.SitrusBerry;
            // HP is set one below half, so the Sitrus Berry fires on the next frame, heals a
            // quarter of MaxHp and is used up.
            m.CurrentHp = at = m.MaxHp / 2 - 1;
            Engine.Frame();
            Assert.Equal(at + Mathf.RoundToInt(m.MaxHp * 0.25f), m.CurrentHp);
        }
        finally { Plugin.RegenPercentPerMinute.Value = regen; }

        Assert.Equal(HeldItem.None, m.Item);
        Assert.Contains(TestWorld.Log, l => l.EndsWith(" used up its Sitrus Berry"));

        m.Item = HeldItem.LumBerry;
        // A 10 s sleep is cured on the next frame by the Lum Berry, which is then gone.
        m.Status.Cond = StatusCond.Sleep; m.Status.Until = Time.time + 10f;
        Engine.Frame();
        Assert.False(Statuses.Has(m.Status));
        Assert.Equal(HeldItem.None, m.Item);
        TestWorld.Key(KeyCode.F7);
    }
}
