/*
 * Defines the move table, the rules that choose and describe moves, the stat index constants and
 * the nature table. MovesetFor filters All by level and by the fish's two types plus Normal. It
 * takes the best-scoring move of each of its own types first, then fills up to four slots by the
 * same score. PoolFor applies the same type filter without a level cap, and LearnableFor adds the
 * cap; both sort by learn level, then name. Traits builds a readable tag line from a move's
 * fields, and Natures.Modifier gives the multiplier a nature applies to one stat index.
 */
using System.Collections.Generic;
using System.Linq;

namespace HowToFishMon;

/// <summary>The move list. Each move has a type, so specials are naturally
/// fire/water/grass/etc.</summary>
public static class Moves
{
    /// <summary>
    /// Short aliases keep each table row on a single line.
    /// </summary>
    private const MoveCategory P = MoveCategory.Physical, S = MoveCategory.Special;
    private const StatusCond BRN = StatusCond.Burn, PSN = StatusCond.Poison,
        PAR = StatusCond.Paralysis, SLP = StatusCond.Sleep, FRZ = StatusCond.Freeze;

    //                     name               type           cat  pow acc lvl pri drain spread status chance
    public static readonly List<Move> All = new()
    {
        new("Tackle",       MonType.Normal, P, 40,  100, 1,  0, 0, false, StatusCond.None),
        new("Flail",        MonType.Normal, P, 60,  100, 12, 0, 0, false, StatusCond.None),
        new("Body Slam",    MonType.Normal, P, 85,  100, 30, 0, 0, false, StatusCond.None),
        new("Swift",        MonType.Normal, S, 60,  100, 20, 0, 0, true,  StatusCond.None),
        new("Hyper Voice",  MonType.Normal, S, 90,  100, 45, 0, 0, true,  StatusCond.None),

        new("Water Gun",    MonType.Water,  S, 40,  100, 1,  0, 0, false, StatusCond.None),
        new("Aqua Jet",     MonType.Water,  P, 40,  100, 8,  1, 0, false, StatusCond.None),
        new("Bubble Beam",  MonType.Water,  S, 65,  100, 16, 0, 0, false, StatusCond.None),
        new("Waterfall",    MonType.Water,  P, 80,  100, 28, 0, 0, false, StatusCond.None),
        new("Surf",         MonType.Water,  S, 90,  100, 38, 0, 0, true,  StatusCond.None),
        new("Hydro Pump",   MonType.Water,  S, 110, 80,  52, 0, 0, false, StatusCond.None),

        new("Ember",        MonType.Fire,   S, 40,  100, 1,  0, 0, false, BRN, 10),
        new("Flame Wheel",  MonType.Fire,   P, 60,  100, 18, 0, 0, false, BRN, 10),
        new("Lava Plume",   MonType.Fire,   S, 80,  100, 30, 0, 0, true,  BRN, 30),
        new("Flamethrower", MonType.Fire,   S, 90,  100, 42, 0, 0, false, BRN, 10),

        new("Thunder Shock",MonType.Electric,S,40,  100, 1,  0, 0, false, PAR, 10),
        new("Spark",        MonType.Electric,P,65,  100, 16, 0, 0, false, PAR, 30),
        new("Thunderbolt",  MonType.Electric,S,90,  100, 36, 0, 0, false, PAR, 10),
        new("Wild Charge",  MonType.Electric,P,90,  100, 48, 0, 0, false, StatusCond.None),
        new("Discharge",    MonType.Electric,S,80,  100, 30, 0, 0, true,  PAR, 30),

        new("Absorb",       MonType.Grass,  S, 40,  100, 1,  0, 0.5f, false, StatusCond.None),
        new("Razor Leaf",   MonType.Grass,  P, 55,  95,  15, 0, 0, true,  StatusCond.None),
        new("Giga Drain",   MonType.Grass,  S, 75,  100, 32, 0, 0.5f, false, StatusCond.None),
        new("Energy Ball",  MonType.Grass,  S, 90,  100, 44, 0, 0, false, StatusCond.None),

        new("Powder Snow",  MonType.Ice,    S, 40,  100, 1,  0, 0, true,  FRZ, 10),
        new("Ice Fang",     MonType.Ice,    P, 65,  95,  18, 0, 0, false, FRZ, 10),
        new("Ice Beam",     MonType.Ice,    S, 90,  100, 40, 0, 0, false, FRZ, 10),
        new("Icy Wind",     MonType.Ice,    S, 55,  95,  12, 0, 0, true,  StatusCond.None),

        new("Rock Smash",   MonType.Fighting,P,40,  100, 1,  0, 0, false, StatusCond.None),
        new("Brick Break",  MonType.Fighting,P,75,  100, 24, 0, 0, false, StatusCond.None),
        new("Close Combat", MonType.Fighting,P,120, 100, 50, 0, 0, false, StatusCond.None),

        new("Poison Sting", MonType.Poison, P, 30,  100, 1,  0, 0, false, PSN, 30),
        new("Sludge",       MonType.Poison, S, 65,  100, 18, 0, 0, false, PSN, 30),
        new("Poison Jab",   MonType.Poison, P, 80,  100, 30, 0, 0, false, PSN, 30),
        new("Sludge Bomb",  MonType.Poison, S, 90,  100, 42, 0, 0, false, PSN, 30),
        new("Sludge Wave",  MonType.Poison, S, 95,  100, 48, 0, 0, true,  PSN, 10),

        new("Mud Slap",     MonType.Ground, S, 20,  100, 1,  0, 0, false, StatusCond.None),
        new("Bulldoze",     MonType.Ground, P, 60,  100, 20, 0, 0, true,  StatusCond.None),
        new("Earthquake",   MonType.Ground, P, 100, 100, 46, 0, 0, true,  StatusCond.None),

        new("Peck",         MonType.Flying, P, 35,  100, 1,  0, 0, false, StatusCond.None),
        new("Wing Attack",  MonType.Flying, P, 60,  100, 16, 0, 0, false, StatusCond.None),
        new("Air Slash",    MonType.Flying, S, 75,  95,  32, 0, 0, false, StatusCond.None),
        new("Brave Bird",   MonType.Flying, P, 120, 100, 50, 0, 0, false, StatusCond.None),
        new("Air Cutter",   MonType.Flying, S, 60,  95,  22, 0, 0, true,  StatusCond.None),

        new("Confusion",    MonType.Psychic,S, 50,  100, 1,  0, 0, false, SLP, 10),
        new("Psybeam",      MonType.Psychic,S, 65,  100, 20, 0, 0, false, SLP, 20),
        new("Psychic",      MonType.Psychic,S, 90,  100, 40, 0, 0, false, SLP, 10),

        new("Bug Bite",     MonType.Bug,    P, 60,  100, 1,  0, 0, false, StatusCond.None),
        new("Signal Beam",  MonType.Bug,    S, 75,  100, 24, 0, 0, false, StatusCond.None),
        new("X-Scissor",    MonType.Bug,    P, 80,  100, 36, 0, 0, false, StatusCond.None),
        new("Struggle Bug", MonType.Bug,    S, 50,  100, 12, 0, 0, true,  StatusCond.None),

        new("Rock Throw",   MonType.Rock,   P, 50,  90,  1,  0, 0, false, StatusCond.None),
        new("Rock Slide",   MonType.Rock,   P, 75,  90,  24, 0, 0, true,  StatusCond.None),
        new("Stone Edge",   MonType.Rock,   P, 100, 80,  44, 0, 0, false, StatusCond.None),

        new("Astonish",     MonType.Ghost,  P, 30,  100, 1,  0, 0, false, StatusCond.None),
        new("Shadow Claw",  MonType.Ghost,  P, 70,  100, 24, 0, 0, false, StatusCond.None),
        new("Shadow Ball",  MonType.Ghost,  S, 80,  100, 38, 0, 0, false, StatusCond.None),

        new("Twister",      MonType.Dragon, S, 40,  100, 1,  0, 0, true,  StatusCond.None),
        new("Dragon Breath",MonType.Dragon, S, 60,  100, 18, 0, 0, false, PAR, 30),
        new("Dragon Pulse", MonType.Dragon, S, 85,  100, 38, 0, 0, false, StatusCond.None),
        new("Outrage",      MonType.Dragon, P, 120, 100, 54, 0, 0, false, StatusCond.None),

        new("Bite",         MonType.Dark,   P, 60,  100, 1,  0, 0, false, StatusCond.None),
        new("Crunch",       MonType.Dark,   P, 80,  100, 26, 0, 0, false, StatusCond.None),
        new("Dark Pulse",   MonType.Dark,   S, 80,  100, 36, 0, 0, false, StatusCond.None),
        new("Snarl",        MonType.Dark,   S, 55,  95,  14, 0, 0, true,  StatusCond.None),

        new("Metal Claw",   MonType.Steel,  P, 50,  95,  1,  0, 0, false, StatusCond.None),
        new("Iron Head",    MonType.Steel,  P, 80,  100, 28, 0, 0, false, StatusCond.None),
        new("Flash Cannon", MonType.Steel,  S, 80,  100, 38, 0, 0, false, StatusCond.None),

        new("Fairy Wind",   MonType.Fairy,  S, 40,  100, 1,  0, 0, false, StatusCond.None),
        new("Draining Kiss",MonType.Fairy,  S, 50,  100, 20, 0, 0.75f, false, StatusCond.None),
        new("Moonblast",    MonType.Fairy,  S, 95,  100, 44, 0, 0, false, StatusCond.None),
        new("Dazzling Gleam",MonType.Fairy, S, 80,  100, 32, 0, 0, true,  StatusCond.None),
    };

    /// <summary>
    /// Exact, case-sensitive name match. It returns the first match in table order, or null when
    /// the name is not in All.
    /// </summary>
    public static Move Find(string name) => All.FirstOrDefault(m => m.Name == name);

    /// <summary>Every move a fish of these types *could* eventually learn.</summary>
    public static List<Move> PoolFor(MonType t1, MonType t2) => All
        .Where(m => m.Type == t1 || m.Type == t2 || m.Type == MonType.Normal)
        .OrderBy(m => m.LearnLevel).ThenBy(m => m.Name).ToList();

    /// <summary>Moves available at a given level (learned so far).</summary>
    public static List<Move> LearnableFor(MonType t1, MonType t2, int level)
        => PoolFor(t1, t2).Where(m => m.LearnLevel <= level).ToList();

    /// <summary>Short trait tags describing a move.</summary>
    public static string Traits(Move m)
    {
        // Tags are added in a fixed order and joined with commas; a move with none of these traits
        // yields an empty string.
        List<string> list = new();
        if (m.Spread) list.Add("hits all nearby foes");
        if (m.Priority > 0) list.Add("fast");
        // P0 renders the fraction as a whole percent, so a drain of 0.5f reads "heals 50% of
        // damage" and 0.75f reads "heals 75% of damage".
        if (m.DrainPercent > 0) list.Add($"heals {m.DrainPercent:P0} of damage");
        // StatusChance is printed as a bare number followed by %, so it is expected to be a whole
        // percentage rather than a 0..1 fraction.
        if (m.Status != StatusCond.None) list.Add($"{m.StatusChance}% to {StatusVerb(m.Status)}");
        // Only the fact of imperfect accuracy is shown, not the accuracy value itself.
        if (m.Accuracy < 100) list.Add("can miss");
        return string.Join(", ", list);
    }

    /// <summary>
    /// Falls back to an empty string for None or any unlisted condition; Traits only calls it once
    /// a status is set.
    /// </summary>
    private static string StatusVerb(StatusCond c) => c switch
    {
        StatusCond.Burn => "burn",
        StatusCond.Poison => "poison",
        StatusCond.Paralysis => "paralyze",
        StatusCond.Sleep => "put to sleep",
        StatusCond.Freeze => "freeze",
        _ => ""
    };

    /// <summary>Pick the 4 moves a fresh fish knows: one move per type if
    /// available, then highest power*accuracy, biased physical or special.</summary>
    public static List<Move> MovesetFor(MonType t1, MonType t2, int level, bool physicalLeaning)
    {
        // Uses the same type filter as PoolFor, but capped by level and left in table order. That
        // order decides ties below, because LINQ ordering is stable.
        List<Move> pool = All.Where(m => m.LearnLevel <= level
                                         && (m.Type == t1 || m.Type == t2 || m.Type == MonType.Normal)).ToList();
        List<Move> result = new();
        // Reserves up to one own-type move per fish type before filling by score. This way Normal
        // moves, which only get the same-type boost when a slot is Normal, cannot crowd out the
        // fish's own types.
        foreach (MonType t in new[] { t1, t2 })
        {
            // A None slot gets no reserved pick.
            if (t == MonType.None) continue;
            // Excluding moves already chosen means a fish with t1 == t2 gets its two best moves of
            // that type, rather than the same move twice.
            Move stab = pool.Where(m => m.Type == t && !result.Contains(m))
                            .OrderByDescending(Score).FirstOrDefault();
            if (stab != null) result.Add(stab);
        }
        // Fills the remaining slots best-first. At most two moves were added above, so the cap of
        // four is never overrun, but a small pool returns fewer. Example: a special-leaning
        // Water/None fish at level 1 has only Water Gun (40*1.5*1.2 = 72) and Tackle (40), so it
        // gets exactly those two.
        foreach (Move m in pool.OrderByDescending(Score))
        {
            if (result.Count >= 4) break;
            if (!result.Contains(m)) result.Add(m);
        }
        return result;

        // Local function that captures t1, t2 and physicalLeaning. Expected damage is power times
        // hit rate, boosted for an own type, the preferred category and spread, with a flat bonus
        // for priority.
        float Score(Move m)
        {
            float s = m.Power * (m.Accuracy / 100f);
            if (m.Type == t1 || m.Type == t2) s *= 1.5f;
            if ((m.Category == MoveCategory.Physical) == physicalLeaning) s *= 1.2f;
            // The flat +15 comes after the type and category multipliers, so they do not scale it,
            // though the spread factor would. For a physical-leaning Water fish, Aqua Jet scores
            // 40*1.5*1.2+15 = 87, while Hydro Pump scores 110*0.8*1.5 = 132.
            if (m.Priority > 0) s += 15;
            // Example: Razor Leaf for a physical-leaning Grass fish scores 55*0.95*1.5*1.2*1.1 ≈
            // 103.5.
            if (m.Spread) s *= 1.1f;
            return s;
        }
    }
}

/// <summary>Stat indices: 0 Hp, 1 Attack, 2 Defense, 3 SpecialAttack, 4 SpecialDefense, 5 Speed.</summary>
public static class Stat
{
    /// <summary>
    /// Index constants shared by Short, Long and the Up/Down fields of Natures.All.
    /// </summary>
    public const int HP = 0, Atk = 1, Def = 2, SpA = 3, SpD = 4, Spe = 5;
    /// <summary>
    /// Both arrays follow the index order above, so Short[Stat.Spe] is "Spe" and Long[Stat.Spe] is
    /// "Speed".
    /// </summary>
    public static readonly string[] Short = { "HP", "Atk", "Def", "SpA", "SpD", "Spe" };
    public static readonly string[] Long = { "HP", "Attack", "Defense", "Sp. Atk", "Sp. Def", "Speed" };
}

/// <summary>
/// Twenty-five natures in rows of five. The five with Up and Down both -1 are neutral, and no row
/// lists HP (0), so HP is never changed by a nature.
/// </summary>
public static class Natures
{
    /// <summary>Each nature raises stat Up and lowers stat Down; -1 = neutral.</summary>
    public static readonly (string Name, int Up, int Down)[] All =
    {
        ("Hardy",-1,-1), ("Lonely",1,2), ("Brave",1,5), ("Adamant",1,3), ("Naughty",1,4),
        ("Bold",2,1), ("Docile",-1,-1), ("Relaxed",2,5), ("Impish",2,3), ("Lax",2,4),
        ("Timid",5,1), ("Hasty",5,2), ("Serious",-1,-1), ("Jolly",5,3), ("Naive",5,4),
        ("Modest",3,1), ("Mild",3,2), ("Quiet",3,5), ("Bashful",-1,-1), ("Rash",3,4),
        ("Calm",4,1), ("Gentle",4,2), ("Sassy",4,5), ("Careful",4,3), ("Quirky",-1,-1),
    };

    /// <summary>
    /// Takes an index into All and a stat index from Stat. Adamant (index 3) returns 1.1 for Atk
    /// (1), 0.9 for SpA (3) and 1 for every other stat.
    /// </summary>
    public static float Modifier(int nature, int stat)
    {
        // An out-of-range nature index, including -1, is treated as neutral instead of throwing.
        if (nature < 0 || nature >= All.Length) return 1;
        var n = All[nature];
        // Up is tested before Down; the only rows where the two are equal are the neutral -1 ones.
        if (n.Up == stat) return 1.1f;
        if (n.Down == stat) return 0.9f;
        return 1;
    }
}
