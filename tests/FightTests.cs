// The FishMon out in the world (issue 5): orders, fights, bosses and badges, open panels; then the rules they
// rest on (damage and types, statuses, EXP and evolution, the boss EXP split, badges).
using System;
using System.Linq;
using System.Text;
using HowToFishMon;
using UnityEngine;
using Xunit;

/// <summary>
/// These static helpers are shared, and AbilityTests imports them with a static using. Facts step
/// the world through Engine and read TestWorld.Screen and TestWorld.Log.
/// </summary>
public class FightTests
{
    // A FishMon of that species and level in the party, at full HP.
    internal static FishMon Mon(string species, int level, Ability ability = Ability.None, HeldItem item = HeldItem.None)
    {
        var m = Species.CreateFromCreature(World.Prefab(species));
        // Exp is set to the level's threshold so level and EXP agree. HealFull comes after the
        // level so HP matches the new maximum.
        m.Level = level; m.Exp = FishMon.ExpForLevel(level); m.Ability = ability; m.Item = item;
        m.HealFull();
        FishMonStorage.Add(m);
        return m;
    }

    // A fresh world with the player at the origin looking ahead (floating texts are drawn only in view).
    internal static void Fresh(int money = 0)
    {
        TestWorld.Fresh(money);
        World.Goto(0f, 0f);
        Player.LocalPlayer.CamObject.localRotation = Quaternion.identity;
    }

    internal static Creature Spawn(string name, float d) => World.Spawn(World.Prefab(name), World.InFront(d));

    // Runs frames until `done` holds for everything drawn so far (or `max` seconds pass); returns what was drawn.
    internal static string RunUntil(Func<string, bool> done, float max)
    {
        var seen = new StringBuilder();
        // done is checked before each 0.1 s step, and each step's screen text is appended, so a
        // message shown only briefly still counts.
        for (float t = 0f; t < max && !done(seen.ToString()); t += 0.1f) { Engine.Run(0.1f); seen.Append(TestWorld.Screen); }
        return seen.ToString();
    }

    [Fact]
    public void OrdersSendOutRecallSwapAttackAndStay()
    {
        Fresh();
        TestWorld.Key(KeyCode.F7);
        Assert.Contains("You don't have any FishMon!", TestWorld.Screen);
        var cod = Mon("Cod", 10);
        var perch = Mon("Perch", 10);
        // F7 sends out the first party member, the Cod, and the next F7 recalls it. F8, with one
        // out, swaps to the next, the Perch.
        TestWorld.Key(KeyCode.F7);
        var hud = TestWorld.Screen;
        Assert.Contains($"Go! {cod.DisplayName}!", hud);
        Assert.Contains("Lv. 10", hud);
        Assert.Contains($"{cod.MaxHp}/{cod.MaxHp}", hud);
        Assert.Contains("Following you", hud);
        TestWorld.Key(KeyCode.F7);
        Assert.Null(FishMonController.Active);
        TestWorld.Key(KeyCode.F7);
        TestWorld.Key(KeyCode.F8);
        Assert.Same(perch, FishMonController.Active.Mon);

        var target = Spawn("Cod", 10f);
        // G with the Cod aimed at orders an attack. After the camera is turned away, G cancels the
        // order.
        World.Aim("Cod");
        TestWorld.Key(KeyCode.G);
        Assert.Contains($"{perch.DisplayName}, attack the Cod!", TestWorld.Screen);
        Assert.Same(target, FishMonController.Active.OrderedTarget);
        Engine.Run(0.2f);
        Assert.Contains("Attacking Cod (your order)", TestWorld.Screen);
        var cam = Player.LocalPlayer.CamObject;
        cam.LookAt(cam.position + Vector3.back);
        TestWorld.Key(KeyCode.G);
        Assert.Contains($"{perch.DisplayName}, come back!", TestWorld.Screen);
        Assert.Null(FishMonController.Active.OrderedTarget);
        // H toggles between staying put and following.
        TestWorld.Key(KeyCode.H);
        Assert.Contains("Staying put", TestWorld.Screen);
        TestWorld.Key(KeyCode.H);
        Assert.Contains("Following you", TestWorld.Screen);
        // Damage equal to the player's max health downs the player, and the FishMon that was out
        // is recalled.
        World.Hurt(Player.LocalPlayer.Vitals.MaxHealth);
        Engine.Frame();
        Assert.Null(FishMonController.Active);
    }

    [Fact]
    public void AFightKillsAWildCreaturePaysExpAndEvolves()
    {
        Fresh();
        var perch = Mon("Perch", 24);
        string name = perch.DisplayName;
        TestWorld.Key(KeyCode.F7);
        var first = FishMonController.Active;
        var foe = Spawn("Piranha", 6f);
        // The EXP that trickles in with the hits stops one short of Lv. 25; the kill's EXP evolves it.
        perch.Exp = FishMon.ExpForLevel(25) - 1 - Mathf.FloorToInt(BossMon.From(foe).FullExp * 0.5f);
        var seen = RunUntil(s => foe.IsDead && s.Contains("evolving"), 10f);
        Assert.Contains(TestWorld.Log, l => l.Contains($"{name} used") && l.Contains("on Piranha"));
        Assert.Contains("What? Perch is evolving!", seen);
        Assert.Equal(1, perch.Stage);
        // Evolving replaces the controller that was out with a new one, which still holds the same
        // FishMon.
        Assert.NotSame(first, FishMonController.Active);
        Assert.Same(perch, FishMonController.Active.Mon);
        TestWorld.Key(KeyCode.F7);
    }

    [Fact]
    public void TheBossHitsBackAFaintedFishMonIsReplacedAndHpRegenerates()
    {
        Fresh();
        var weak = Mon("Cod", 3);
        var next = Mon("Perch", 3);
        TestWorld.Key(KeyCode.F7);
        Spawn("Megalodon", 15f);
        // Any of the boss's outcomes counts: a hit, a dodge or an immune target.
        var seen = RunUntil(s => s.Contains("Megalodon used") || s.Contains("Dodged") || s.Contains(": no effect"), 6f);
        Assert.Matches("Megalodon used|Dodged|: no effect", seen);
        // If the boss has not fainted it yet, 1 HP and a poison tick due now make the next frames
        // faint it.
        if (!weak.Fainted)
        {
            weak.CurrentHp = 1;
            weak.Status.Cond = StatusCond.Poison; weak.Status.Until = Time.time + 10f; weak.Status.NextTick = Time.time;
            seen = RunUntil(s => s.Contains("fainted!"), 1f);
        }
        Assert.Contains($"{weak.DisplayName} fainted! It needs a Revive", seen + TestWorld.Screen);
        Assert.Null(FishMonController.Active);
        // After 1.6 s, the next conscious party member, the Perch, is sent out in its place.
        Engine.Run(1.6f);
        Assert.Same(next, FishMonController.Active.Mon);

        TestWorld.Key(KeyCode.F7);
        float was = Plugin.RegenPercentPerMinute.Value;
        try
        {
            // With the Perch recalled, 600% per minute is 10% per second, so 1 s from 1 HP lands
            // near MaxHp/10; the band allows for the starting HP and rounding. The fainted Cod
            // gains nothing.
            Plugin.RegenPercentPerMinute.Value = 600f;
            next.CurrentHp = 1;
            Engine.Run(1f);
            Assert.InRange(next.CurrentHp, next.MaxHp / 10, next.MaxHp / 10 + 2);
            Assert.Equal(0, weak.CurrentHp);
        }
        finally { Plugin.RegenPercentPerMinute.Value = was; }
    }

    [Fact]
    public void ABossWonOnChallengeGivesABadgeSharesExpAndIsMarkedDefeated()
    {
        Fresh();
        var preset = Presets.Current;
        Presets.Set(Preset.Challenge);
        try
        {
            // The Cod is set to the Gold cap for the boss level that the preset gives, so winning
            // earns Gold.
            int level = Presets.FoeLevel(false, true);
            var mon = Mon("Cod", Badges.Cap(level, BadgeTier.Gold));
            TestWorld.Key(KeyCode.F7);
            var boss = Spawn("Giant Crab", 15f);
            Engine.Frame();
            Assert.Contains($"A boss appeared! {mon.DisplayName} is ready to fight!", TestWorld.Screen);
            Engine.Run(0.3f);
            Assert.Contains($"Gold ≤ Lv. {Badges.Cap(level, BadgeTier.Gold)}", TestWorld.Screen);
            int exp = mon.Exp;
            World.Kill("Giant Crab");
            Engine.Frame();
            Assert.Contains("Giant Crab was defeated!", TestWorld.Screen);
            Assert.Contains($"{mon.DisplayName} gained", TestWorld.Screen);
            Assert.True(mon.Exp > exp);
            Assert.Equal(BadgeTier.Gold, Badges.Earned(boss.ID));
            Assert.Contains(TestWorld.Log, l => l.Contains("Badge: Gold for Giant Crab"));
            // One Gold badge is enough for the first perk.
            Assert.True(Badges.Has(Badges.Perks[0]));
            Assert.Equal(1, Fishdex.Get(boss.ID).Defeated);
        }
        finally { Presets.Set(preset); TestWorld.Key(KeyCode.F7); }
    }

    [Fact]
    public void OpenPanelsBlockTheGameInputKeepTheCursorFreeAndEscapeClosesThem()
    {
        Fresh();
        var fish = Spawn("Cod", 2f);
        foreach (var key in new[] { Plugin.PartyKey.Value, Plugin.ModMenuKey.Value })
        {
            // Each panel must block the game's input and keep the cursor visible even after
            // ToggleMouse(false). E then picks nothing up, and Escape closes the panel without
            // pausing.
            TestWorld.Key(key);
            Assert.True(Player.LocalPlayer.BlockInputs);
            PlayerCamera.ToggleMouse(false);
            Assert.True(Cursor.visible);
            TestWorld.Key(KeyCode.E);
            Assert.False(fish.Holder);
            TestWorld.Key(KeyCode.Escape);
            Assert.False(FishMonController.UIOpen);
            Assert.False(PauseManager.IsPaused);
            Assert.False(Player.LocalPlayer.BlockInputs);
        }
        // With no panel open, E picks the Cod up and Escape pauses; the second Escape unpauses.
        TestWorld.Key(KeyCode.E);
        Assert.True(fish.Holder);
        TestWorld.Key(KeyCode.Escape);
        Assert.True(PauseManager.IsPaused);
        TestWorld.Key(KeyCode.Escape);
    }

    // ---- the rules ----

    static readonly Move Splash = new Move("Test", MonType.Water, MoveCategory.Physical, 80, 100, 1);

    [Fact]
    public void DamageFormulaTypeChartAndRealDamage()
    {
        Fresh();
        Assert.Equal(2f, TypeChart.Effectiveness(MonType.Water, MonType.Fire, MonType.None));
        // Two defender types multiply, 2 × 2 = 4, but the same type twice counts once.
        Assert.Equal(4f, TypeChart.Effectiveness(MonType.Electric, MonType.Water, MonType.Flying));
        Assert.Equal(2f, TypeChart.Effectiveness(MonType.Electric, MonType.Water, MonType.Water));
        Assert.Equal(0.25f, TypeChart.Effectiveness(MonType.Fire, MonType.Water, MonType.Rock));
        Assert.Equal(0f, TypeChart.Effectiveness(MonType.Ground, MonType.Fire, MonType.Flying));
        // Lv 50, power 80, atk = def = 100: base 37.2, x1.5 STAB, x2 super effective, roll 0.85-1.
        for (int i = 0; i < 200; i++)
        {
            // The last argument is int.MaxValue here, and 1 forces the crit below. Damage stays
            // within the roll times 37.2 × 1.5 × 2 = 111.6, about 94.9 to 111.6.
            var hit = Combat.Calc(50, 100, 100, Splash, MonType.Water, MonType.None, MonType.Fire, MonType.None, 1f, int.MaxValue);
            Assert.InRange(hit.Damage, 94, 111);
            Assert.Equal(2f, hit.Eff);
        }
        Assert.True(Combat.Calc(50, 100, 100, Splash, MonType.Fire, MonType.None, MonType.Fire, MonType.None, 1f, 1).Crit);
        var immune = Combat.Calc(50, 100, 100, new Move("T", MonType.Ground, MoveCategory.Physical, 80, 100, 1), MonType.Water, MonType.None, MonType.Flying, MonType.None, 1f);
        // An immune target takes 0 at effectiveness 0 and does not count as a miss, while accuracy
        // 0 misses.
        Assert.Equal((0, 0f, false), (immune.Damage, immune.Eff, immune.Missed));
        Assert.True(Combat.Calc(50, 100, 100, new Move("T", MonType.Water, MoveCategory.Physical, 80, 0, 1), MonType.Water, MonType.None, MonType.Fire, MonType.None, 1f).Missed);
        // Even a Lv. 1 hit against 999 defense, resisted and scaled by 0.01, deals at least 1.
        Assert.Equal(1, Combat.Calc(1, 1, 999, Splash, MonType.Fire, MonType.None, MonType.Water, MonType.None, 0.01f).Damage);
        // Battle damage scales into real HP: 40 of a 200 virtual max on a 1000 HP boss is 200.
        var b = new BossMon { VirtualMaxHp = 200, IsBoss = false };
        var c = Spawn("Oarfish", 30f);
        b.Creature = c;
        Assert.Equal(Mathf.RoundToInt(40f / 200f * c.MaxHp), Combat.ToRealDamage(40, b));
        Combat.DealRealDamage(b, c.MaxHp / 2, c.transform.position, Vector3.forward);
        Assert.Equal(c.MaxHp - c.MaxHp / 2, c.Hp);
        // Each real hit adds a damage number, and only the one that empties HP is marked as a
        // kill.
        Assert.Equal((c.MaxHp / 2, false), (PlayerUI.DamageNumbers.Last().amount, PlayerUI.DamageNumbers.Last().kill));
        Combat.DealRealDamage(b, c.Hp, c.transform.position, Vector3.forward);
        Assert.True(c.IsDead && PlayerUI.DamageNumbers.Last().kill);
    }

    [Fact]
    public void StatusesAreInflictedTickAndThaw()
    {
        Fresh();
        var burn = new Move("T", MonType.Fire, MoveCategory.Special, 40, 100, 1, 0, 0f, false, StatusCond.Burn, 100);
        var s = new StatusState();
        // A Fire target cannot be burned. A Water one is burned for 15 s, and once burned it
        // cannot also be poisoned.
        Assert.False(Statuses.TryInflict(s, burn, MonType.Fire, MonType.None, false));
        Assert.True(Statuses.TryInflict(s, burn, MonType.Water, MonType.None, false));
        Assert.Equal(Time.time + 15f, s.Until, 3);
        Assert.False(Statuses.TryInflict(s, new Move("T", MonType.Poison, MoveCategory.Special, 40, 100, 1, 0, 0f, false, StatusCond.Poison, 100), MonType.Water, MonType.None, false));
        // DueDamage pays out only once NextTick is reached and then moves it on: 1/16 once, then
        // 0. With true as the second argument it pays a quarter, 1/64.
        Assert.Equal(0f, Statuses.DueDamage(s, false));
        s.NextTick = Time.time;
        Assert.Equal(1f / 16f, Statuses.DueDamage(s, false));
        Assert.Equal(0f, Statuses.DueDamage(s, false));
        s.NextTick = Time.time;
        Assert.Equal(1f / 16f * 0.25f, Statuses.DueDamage(s, true));
        // A 0% chance never inflicts.
        Assert.False(Statuses.TryInflict(new StatusState(), new Move("T", MonType.Fire, MoveCategory.Special, 40, 100, 1, 0, 0f, false, StatusCond.Burn, 0), MonType.Water, MonType.None, false));
        var frozen = new StatusState { Cond = StatusCond.Freeze, Until = Time.time + 5f };
        Assert.True(Statuses.CantAct(frozen));
        // A Water move does not thaw a frozen target, but the Fire burn move does and clears the
        // status.
        Assert.False(Statuses.TryThaw(frozen, Splash));
        Assert.True(Statuses.TryThaw(frozen, burn));
        Assert.False(Statuses.Has(frozen));
        // A poisoned wild foe loses HP on its tick.
        var foe = Spawn("Oarfish", 30f);
        // Wild foes keep their status through Statuses.Foe. A tick due now costs HP in one frame
        // and lists the foe among those shown.
        var p = Statuses.Foe(foe);
        p.Cond = StatusCond.Poison; p.Until = Time.time + 10f; p.NextTick = Time.time;
        Engine.Frame();
        Assert.True(foe.Hp < foe.MaxHp);
        Assert.Contains(Statuses.Shown(), kv => kv.Key == foe);
    }

    [Fact]
    public void ExpLevelsUpTeachesMovesEvolvesAndCapsEvs()
    {
        Fresh();
        var m = Species.CreateFromCreature(World.Prefab("Perch"));
        // Set up as an unevolved Lv. 11 Perch with EXP at its threshold, so exactly enough EXP is
        // given for Lv. 12.
        m.Level = 11; m.Exp = FishMon.ExpForLevel(11); m.Stage = 0; m.SpeciesName = "Perch"; m.HealFull();
        int hp = m.MaxHp, atk = m.BaseStats[1];
        var before = m.GetMoves().Select(x => x.Name).ToList();
        var lines = m.GainExp(FishMon.ExpForLevel(12) - m.Exp);
        Assert.Equal(12, m.Level);
        Assert.Contains($"{m.DisplayName} grew to Lv. 12!", lines);
        var learned = m.GetMoves().Select(x => x.Name).Except(before).ToList();
        Assert.NotEmpty(learned);
        Assert.All(learned, n => Assert.Contains($"{m.DisplayName} learned {n}!", lines));
        // Leveling raises MaxHp and refills current HP to it.
        Assert.Equal((m.MaxHp, true), (m.CurrentHp, m.MaxHp > hp));
        m.GainExp(0, new[] { 300, 0, 0, 0, 0, 0 });
        // 300 EVs in one stat cap at 252. Asking 252 more in each of two other stats stops the
        // total at 510, which is 258 of the 504.
        Assert.Equal(252, m.EVs[0]);
        m.GainExp(0, new[] { 0, 252, 252, 0, 0, 0 });
        Assert.Equal(510, m.EVs.Sum());
        lines = m.GainExp(FishMon.ExpForLevel(25) - m.Exp);
        Assert.Contains("What? Perch is evolving!", lines);
        Assert.Equal((1, 25, true), (m.Stage, m.Level, m.JustEvolved));
        // Evolving raises base attack to 1.2 times plus 3, at most 200: 100 would become 123.
        Assert.Equal(Math.Min(200, Mathf.RoundToInt(atk * 1.2f) + 3), m.BaseStats[1]);
        m.Level = 100;
        // At Lv. 100, EXP produces no lines.
        Assert.Empty(m.GainExp(1000));
    }

    [Fact]
    public void BossExpIsSplitAmongTheFightersStillStanding()
    {
        Fresh();
        var a = Mon("Cod", 10); var b = Mon("Perch", 10); var down = Mon("Catfish", 10);
        down.CurrentHp = 0;
        var boss = Spawn("Megalodon", 15f);
        foreach (var m in new[] { a, b, down }) FishMonController.Participants.Add(m);
        // Half the boss's full EXP is split between the two standing fighters, at least 1 each, so
        // a FullExp of 100 gives 25.
        int share = Mathf.Max(1, Mathf.RoundToInt(BossMon.From(boss).FullExp * 0.5f / 2));
        int ea = a.Exp, eb = b.Exp, ed = down.Exp;
        World.Kill("Megalodon");
        Engine.Frame();
        Assert.Equal((ea + share, eb + share, ed), (a.Exp, b.Exp, down.Exp));
        // The fainted one gets no EXP, no boss count and no EVs, and the Cod's EVs total 4. The
        // participant list is then emptied.
        Assert.Equal((1, 4, 0), (a.BossesDefeated, a.EVs.Sum(), down.BossesDefeated));
        Assert.Empty(FishMonController.Participants);
        // A boss that goes away unbeaten shares nothing.
        var gone = Spawn("Giant Crab", 15f);
        FishMonController.Participants.Add(a);
        // Destroying the boss without a kill clears the participants and the current boss.
        gone.DestroyItem(0, 255);
        Engine.Frame();
        Assert.Empty(FishMonController.Participants);
        Assert.Null(BossManager.Boss);
    }

    [Fact]
    public void BadgeTiersCapsPerksAndNoBadgeOffChallenge()
    {
        Fresh();
        // For a Lv. 25 boss the caps are 15, 20 and 25, and a Lv. 1 boss still caps Gold at 1.
        Assert.Equal((15, 20, 25), (Badges.Cap(25, BadgeTier.Gold), Badges.Cap(25, BadgeTier.Silver), Badges.Cap(25, BadgeTier.Bronze)));
        Assert.Equal(1, Badges.Cap(1, BadgeTier.Gold));
        // A level at a cap earns that tier, and one above it falls to the next.
        Assert.Equal(new[] { BadgeTier.Gold, BadgeTier.Silver, BadgeTier.Bronze, BadgeTier.None },
            new[] { 15, 16, 25, 26 }.Select(l => Badges.TierFor(25, l)));
        // Points: bronze 1, silver 2, gold 3, against three per boss; each perk at its share.
        Assert.Equal((1f, 25, 1f, 0), (Badges.ExpBonus, Badges.HealAllCost(25), Badges.DamageBonus, Badges.ExtraPartySlots));
        int max = Badges.MaxPoints;
        // Tier 3, Gold's points, on max / 3 boss IDs from 100 up gives every point, unlocking
        // every perk at its full value.
        for (int i = 0; i < max / 3; i++) FishMonStorage.BadgeTiers[100 + i] = 3;
        Assert.True(Badges.Perks.All(Badges.Has));
        Assert.Equal(1.2f, Badges.ExpBonus, 4);
        Assert.Equal((12, 1.1f, 1, 0.05f), (Badges.HealAllCost(25), Badges.DamageBonus, Badges.ExtraPartySlots, Badges.CatchBonus));
        FishMonStorage.BadgeTiers.Clear();
        FishMonStorage.BadgeTiers[100] = 1;
        FishMonStorage.BadgeTiers[101] = 2;
        // A max of 9 means three bosses. One Bronze and one Silver make 3 points, enough for the
        // first two perks, which need 1 and 3.
        Assert.Equal(9, max);
        Assert.Equal(new[] { 1, 3, 4, 6, 8, 9 }, Badges.Perks.Select(Badges.Needed));
        Assert.Equal(new[] { true, true, false, false, false, false }, Badges.Perks.Select(Badges.Has));
        FishMonStorage.BadgeTiers.Clear();
        // On Normal a boss won by a low team gives no badge.
        var mon = Mon("Cod", 1);
        var boss = Spawn("Giant Crab", 15f);
        Badges.OnJoined(boss, mon);
        World.Kill("Giant Crab");
        Engine.Frame();
        Assert.Equal(BadgeTier.None, Badges.Earned(boss.ID));
        // Off Challenge, the boss gives no badge, and the log says why.
        Assert.Contains(TestWorld.Log, l => l.Contains("Badge: none for Giant Crab, not on the Challenge preset."));
    }
}
