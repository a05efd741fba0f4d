namespace HowToFishMon
{
    // Numbers are saved and sent as bytes: only ever append.
    public enum MonType
    {
        None = 0, Normal, Fire, Water, Electric, Grass, Ice, Fighting, Poison,
        Ground, Flying, Psychic, Bug, Rock, Ghost, Dragon, Dark, Steel, Fairy
    }

    public enum StatusCond { None = 0, Burn, Poison, Paralysis, Sleep, Freeze }

    public enum MoveCategory { Physical, Special }

    // Names are saved: never rename a member.
    public enum HeldItem
    {
        None, LuckyEgg, Leftovers, ChoiceBand, ChoiceSpecs, QuickClaw,
        ExpertBelt, ScopeLens, FocusSash, SitrusBerry, LumBerry
    }

    // Names are saved and sent: never rename a member.
    public enum Ability
    {
        None, Merchant, Scholar, ThickScales, Speedster, Guard, Angler,
        Berserker, Mentor, Medic, TreasureHunter, Leech, Haggler, LuckyCharm
    }

    public enum Rarity { Common, Uncommon, Rare, Legendary }

    public enum Preset { Normal, Challenge, Custom }

    public enum BadgeTier { None = 0, Bronze = 1, Silver = 2, Gold = 3 }
}
