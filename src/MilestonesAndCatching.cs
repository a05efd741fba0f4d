/*
 * Holds a plain milestone record and the catch math. Rarity maps a creature's worth onto 0..1.
 * Chance turns rarity, the level's place in the preset catch range, luck and the badge bonus into
 * a keep probability scaled by the difficulty setting. Estimate evaluates Chance at the middle of
 * that range, and BrokeFree plays the toast, sound and splash for a failed catch.
 */
using UnityEngine;

namespace HowToFishMon;

public class Milestone
{
    public string Id;
    public string Name;
    public int Count;
    public float Percent;
    public (HeldItem Id, int Amount)[] Items = new (HeldItem, int)[0];
    public int Money;
}

public static class Catching
{
    /// <summary>0 (common) .. 1 (very rare), based on the fish's worth.</summary>
    public static float Rarity(Creature c)
    {
        if (!c) return 0;
        int worth = Mathf.Max(0, c.DefaultWorth);
        // The +1 keeps a worth of 0 at log10(1)=0, which clamps to 0. A worth of 9 gives (1-1)/2 =
        // 0, a worth of 99 gives 0.5, and 999 or more gives 1.
        return Mathf.Clamp01((Mathf.Log10(worth + 1) - 1f) / 2f);
    }

    /// <summary>Chance in 0..1 that a caught fish sticks with the player. Rare fish
    /// and higher-level fish make it less likely; luck makes it more likely.</summary>
    public static float Chance(Creature c, int level, bool lucky)
    {
        float k = Plugin.CatchDifficulty.Value;
        if (k <= 0f) return 1f;
        float chance = Mathf.Lerp(0.92f, 0.50f, Rarity(c));
        Presets.CatchRange(out int minL, out int maxL);
        // Forces a span of at least 1, so the level fraction below can never divide by zero.
        maxL = Mathf.Max(minL + 1, maxL);
        chance -= 0.10f * Mathf.Clamp01((float)(level - minL) / (maxL - minL));
        if (lucky) chance += 0.10f;
        chance += Badges.CatchBonus;
        // Difficulty multiplies the miss chance rather than the catch chance: with k=2, a raw 0.66
        // becomes 1-0.34*2 = 0.32. The floor keeps at least a 5% chance.
        return Mathf.Clamp(1f - (1f - chance) * k, 0.05f, 1f);
    }

    public static float Estimate(Creature c, bool lucky)
    {
        Presets.CatchRange(out int minL, out int maxL);
        // Integer division takes the lower middle level when minL+maxL is odd.
        return Chance(c, (minL + maxL) / 2, lucky);
    }

    public static void BrokeFree(Creature c, float chance)
    {
        string name = Species.SafeName(c);
        // Falls back to the transform position when the creature has no rigidbody, so the effects
        // still have a place to play.
        Vector3 p = c.Rig ? c.Rig.worldCenterOfMass : c.transform.position;
        FishMonController.ShowToast(
            $"Oh no! The {name} broke free! ({chance:P0} catch chance) It's just a normal fish now.",
            new Color(1f, 0.65f, 0.5f), 5f);
        Fx.Sound("Poof", p, 0.6f);
        Fx.Vfx("WaterSplash", p);
        Plugin.Log.LogInfo($"{name} broke free ({chance:P0} chance)");
    }
}
