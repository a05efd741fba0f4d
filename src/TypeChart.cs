/*
 * Answers type matchups from a table keyed by attacking type. Each row lists the defending types
 * it hits for double damage, half damage, or none at all. Single looks up one attacker/defender
 * pair, and Effectiveness multiplies that result over a defender's two types. ColorOf maps each
 * type to a fixed display color, returning gray for None or any type it does not list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HowToFishMon;

/// <summary>
/// Type matchups and the display color of each type.
/// </summary>
public static class TypeChart
{
    // attacker -> (super effective on, not very effective on, immune to)
    private static readonly Dictionary<MonType, (MonType[] Super, MonType[] Resist, MonType[] Immune)> Chart = new()
    {
        { MonType.Normal, (new MonType[]{}, new[]{MonType.Rock, MonType.Steel}, new[]{MonType.Ghost}) },
        { MonType.Fire, (new[]{MonType.Grass, MonType.Ice, MonType.Bug, MonType.Steel}, new[]{MonType.Fire,MonType.Water,MonType.Rock,MonType.Dragon}, new MonType[]{}) },
        { MonType.Water, (new[]{MonType.Fire, MonType.Ground, MonType.Rock}, new[]{MonType.Water,MonType.Grass,MonType.Dragon}, new MonType[]{}) },
        { MonType.Electric, (new[]{MonType.Water, MonType.Flying}, new[]{MonType.Electric,MonType.Grass,MonType.Dragon}, new[]{MonType.Ground}) },
        { MonType.Grass, (new[]{MonType.Water, MonType.Ground, MonType.Rock}, new[]{MonType.Fire,MonType.Grass,MonType.Poison,MonType.Flying,MonType.Bug,MonType.Dragon,MonType.Steel}, new MonType[]{}) },
        { MonType.Ice, (new[]{MonType.Grass, MonType.Ground, MonType.Flying, MonType.Dragon}, new[]{MonType.Fire,MonType.Water,MonType.Ice,MonType.Steel}, new MonType[]{}) },
        { MonType.Fighting, (new[]{MonType.Normal,MonType.Ice,MonType.Rock,MonType.Dark,MonType.Steel}, new[]{MonType.Poison,MonType.Flying,MonType.Psychic,MonType.Bug,MonType.Fairy}, new[]{MonType.Ghost}) },
        { MonType.Poison, (new[]{MonType.Grass,MonType.Fairy}, new[]{MonType.Poison,MonType.Ground,MonType.Rock,MonType.Ghost}, new[]{MonType.Steel}) },
        { MonType.Ground, (new[]{MonType.Fire,MonType.Electric,MonType.Poison,MonType.Rock,MonType.Steel}, new[]{MonType.Grass,MonType.Bug}, new[]{MonType.Flying}) },
        { MonType.Flying, (new[]{MonType.Grass,MonType.Fighting,MonType.Bug}, new[]{MonType.Electric,MonType.Rock,MonType.Steel}, new MonType[]{}) },
        { MonType.Psychic, (new[]{MonType.Fighting,MonType.Poison}, new[]{MonType.Psychic,MonType.Steel}, new[]{MonType.Dark}) },
        { MonType.Bug, (new[]{MonType.Grass,MonType.Psychic,MonType.Dark}, new[]{MonType.Fire,MonType.Fighting,MonType.Poison,MonType.Flying,MonType.Ghost,MonType.Steel,MonType.Fairy}, new MonType[]{}) },
        { MonType.Rock, (new[]{MonType.Fire,MonType.Ice,MonType.Flying,MonType.Bug}, new[]{MonType.Fighting,MonType.Ground,MonType.Steel}, new MonType[]{}) },
        { MonType.Ghost, (new[]{MonType.Psychic,MonType.Ghost}, new[]{MonType.Dark}, new[]{MonType.Normal}) },
        { MonType.Dragon, (new[]{MonType.Dragon}, new[]{MonType.Steel}, new[]{MonType.Fairy}) },
        { MonType.Dark, (new[]{MonType.Psychic,MonType.Ghost}, new[]{MonType.Fighting,MonType.Dark,MonType.Fairy}, new MonType[]{}) },
        { MonType.Steel, (new[]{MonType.Ice,MonType.Rock,MonType.Fairy}, new[]{MonType.Fire,MonType.Water,MonType.Electric,MonType.Steel}, new MonType[]{}) },
        { MonType.Fairy, (new[]{MonType.Fighting,MonType.Dragon,MonType.Dark}, new[]{MonType.Fire,MonType.Poison,MonType.Steel}, new MonType[]{}) },
    };

    /// <summary>
    /// Returns 0, 2, 0.5 or 1 for one pair.
    /// </summary>
    public static float Single(MonType attack, MonType defend)
    {
        // A None on either side, or an attacker without a row, counts as neutral.
        if (attack == MonType.None || defend == MonType.None || !Chart.TryGetValue(attack, out var row))
            return 1;
        // Immunity is checked first, so a type that also appeared in another list of the same row
        // would still read as immune.
        if (System.Array.IndexOf(row.Immune, defend) >= 0) return 0f;
        if (System.Array.IndexOf(row.Super, defend) >= 0) return 2f;
        if (System.Array.IndexOf(row.Resist, defend) >= 0) return 0.5f;
        return 1;
    }

    /// <summary>
    /// Results are products of two single factors, giving values such as 0, 0.25, 0.5, 1, 2 and 4.
    /// Ice on Grass/Flying is 2*2 = 4, Electric on Water/Ground is 2*0 = 0, and Fire on Fire/Grass
    /// is 0.5*2 = 1.
    /// </summary>
    public static float Effectiveness(MonType attack, MonType defend1, MonType defend2)
    {
        float e = Single(attack, defend1);
        // Skipping a repeated type keeps a fish that stores the same type in both slots from being
        // counted twice, so Fire on Grass/Grass stays 2 rather than 4. A None second type already
        // contributes 1 through Single.
        if (defend2 != defend1) e *= Single(attack, defend2);
        return e;
    }

    /// <summary>Display color for each type.</summary>
    public static Color ColorOf(MonType t) => t switch
    {
        MonType.Normal => new Color(0.66f, 0.66f, 0.47f),
        MonType.Fire => new Color(0.94f, 0.50f, 0.19f),
        MonType.Water => new Color(0.41f, 0.56f, 0.94f),
        MonType.Electric => new Color(0.97f, 0.82f, 0.19f),
        MonType.Grass => new Color(0.47f, 0.78f, 0.31f),
        MonType.Ice => new Color(0.60f, 0.85f, 0.85f),
        MonType.Fighting => new Color(0.75f, 0.19f, 0.16f),
        MonType.Poison => new Color(0.63f, 0.25f, 0.63f),
        MonType.Ground => new Color(0.88f, 0.75f, 0.41f),
        MonType.Flying => new Color(0.66f, 0.56f, 0.94f),
        MonType.Psychic => new Color(0.97f, 0.35f, 0.53f),
        MonType.Bug => new Color(0.66f, 0.72f, 0.13f),
        MonType.Rock => new Color(0.72f, 0.63f, 0.22f),
        MonType.Ghost => new Color(0.44f, 0.35f, 0.60f),
        MonType.Dragon => new Color(0.44f, 0.22f, 0.97f),
        MonType.Dark => new Color(0.44f, 0.35f, 0.28f),
        MonType.Steel => new Color(0.72f, 0.72f, 0.82f),
        MonType.Fairy => new Color(0.93f, 0.60f, 0.67f),
        _ => Color.gray
    };
}
