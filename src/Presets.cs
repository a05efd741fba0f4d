using Assets.Scripts.Data.Island;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>
    /// Which preset the settings are at.
    ///
    /// Normal:    the way it's meant to be played. Main bosses get stronger
    ///            island by island (Lv. 10 on the first island, Lv. 50 on the
    ///            last).
    /// Challenge: Normal, but tougher - less fish HP, stronger bosses, slower
    ///            healing, more expensive heals. The only preset badges work in.
    /// Custom:    pick everything yourself. Your picks are remembered, the
    ///            presets don't overwrite them, and badges are off.
    /// </summary>
    public static class Presets
    {
        // Main bosses are always the hardest foe on an island: level FirstIsland
        // on the first island, LastIsland on the last. Mini bosses and wild
        // creatures always sit underneath that.
        public const int FirstIslandLevel = 10;
        /// <summary>
        /// Challenge's HealAllCost reuses this constant, so changing the last island's level also
        /// changes that cost.
        /// </summary>
        public const int LastIslandLevel = 50;

        /// <summary>Each setting a preset owns, with what it is at under Normal and under Challenge.</summary>
        private static Dictionary<ConfigEntryBase, (object Normal, object Challenge)> _values;

        /// <summary>The main island count found on the last read (0 = not read yet).</summary>
        private static int _mainIslands;

        public static Preset Current => Plugin.SettingsPreset.Value;

        /// <summary>True while one of the built-in presets owns the settings.</summary>
        public static bool Locked => Current != Preset.Custom;

        /// <summary>
        /// Each tuple value must have the same type as its entry (1f for a float entry, 25 for an
        /// int one). Apply and Init compare them with Equals, and a boxed int never equals a boxed
        /// float.
        /// </summary>
        private static Dictionary<ConfigEntryBase, (object Normal, object Challenge)> Values => _values ?? (_values = new Dictionary<ConfigEntryBase, (object Normal, object Challenge)>
        {
            { Plugin.ExpMultiplier,         (1f,   1f     ) },
            { Plugin.FishHpMultiplier,      (2f,   1.5f   ) },
            { Plugin.DamageToBossMultiplier, (1f,  1f     ) },
            { Plugin.BossDamageToFishMultiplier, (1f, 1.25f) },
            { Plugin.AttackSpeedMultiplier, (1f,   1f     ) },
            { Plugin.RegenPercentPerMinute, (10f,  5f     ) },
            { Plugin.HealAllCost,           (25,   LastIslandLevel) },
            { Plugin.ReviveCost,            (100,  200    ) },
            { Plugin.ReviveHpPercent,       (50f,  50f    ) },
            { Plugin.AbilityRerollCost,     (250,  250    ) },
            { Plugin.ItemPriceMultiplier,   (1f,   1f     ) },
            { Plugin.OnlyCatchHooked,       (true, true   ) },
            { Plugin.MaxPartySize,          (6, 6) },
            { Plugin.CatchDifficulty,       (1f, 1.25f) },
            { Plugin.DexRewardMultiplier, (1f, 1f) },
        });

        /// <summary>Settings a preset doesn't touch: the foe levels scale on the island.</summary>
        private static IEnumerable<ConfigEntryBase> LevelEntries =>
            new ConfigEntryBase[] { Plugin.BossLevel, Plugin.MiniBossLevel, Plugin.WildFoeLevel, Plugin.MinCatchLevel, Plugin.MaxCatchLevel };

        /// <summary>Every setting the whole lobby has to agree on, host included.</summary>
        internal static IEnumerable<ConfigEntryBase> SyncedEntries =>
            new ConfigEntryBase[] { Plugin.SettingsPreset }.Concat(Values.Keys).Concat(LevelEntries);

        /// <summary>
        /// A preset decides what these are at, and a host decides for its whole
        /// lobby - either way the settings screen has no say over them.
        /// </summary>
        public static bool IsLocked(ConfigEntryBase e)
        {
            // Under a host's settings every synced entry is locked, whatever the preset, including
            // the preset entry itself.
            if (LobbySettings.FromHost)
            {
                return SyncedEntries.Contains(e);
            }

            // Level entries are locked under a preset even though Apply never writes them, because
            // FoeLevel and CatchRange ignore them then.
            return Locked && (Values.ContainsKey(e) || LevelEntries.Contains(e));
        }

        public static string Describe(Preset p)
        {
            switch (p)
            {
                case Preset.Normal:
                    return "The way FishMon is meant to be played. Bosses, wild creatures and catches get stronger island by island (main bosses go from Lv. 10 to Lv. 50).";
                case Preset.Challenge:
                    return "Like Normal, but tougher: less HP, bosses hit harder, slower healing, pricier heals. The only preset where you can earn boss badges.";
                default:
                    return "Change everything yourself. Badges can't be earned.";
            }
        }

        /// <summary>
        /// First run: settings that already differ from the defaults were set by
        /// hand, so they become the custom preset rather than being overwritten.
        /// </summary>
        public static void Init(bool firstRun)
        {
            if (firstRun)
            {
                // Preset-owned entries are compared with their Normal value and level entries with
                // their declared default, so an entry left at Normal counts as untouched.
                bool tweaked =
                    Values.Any(kv => !Equals(kv.Key.BoxedValue, kv.Value.Normal)) ||
                    LevelEntries.Any(e => !Equals(e.BoxedValue, e.DefaultValue));

                Plugin.SettingsPreset.Value = tweaked ? Preset.Custom : Preset.Normal;

                // This save happens before anything is applied, so the hand-set values are kept on
                // disk.
                if (tweaked) SaveCustom();

                Plugin.Log.LogInfo(tweaked
                    ? "You had changed FishMon settings, so the Custom preset is on."
                    : "Using the Normal preset.");
            }

            // This runs on every start, not only the first, so hand edits to owned entries are put
            // back while a preset is on.
            if (Locked) Apply(Current);
        }

        public static void Set(Preset p)
        {
            Preset old = Current;
            // Choosing the current preset again does nothing, so reselecting Custom never reloads
            // the file.
            if (p == old) return;

            if (LobbySettings.FromHost)
            {
                FishMonController.ShowToast("You're using the host's settings. Only the host can change the preset.", new Color(1f, 0.8f, 0.5f));
                return;
            }

            // Leaving Custom keeps its picks for the next time it is chosen.
            if (old == Preset.Custom) SaveCustom();

            // The preset changes only after Custom's values are saved, so Apply cannot overwrite
            // them before they are kept.
            Plugin.SettingsPreset.Value = p;

            if (p == Preset.Custom) LoadCustom();
            else Apply(p);

            LobbySettings.SaveConfig();
            FishMonController.ShowToast($"{p} preset on.", new Color(0.7f, 0.9f, 1f));
        }

        /// <summary>Writes a built-in preset over the settings it owns (never anything else).</summary>
        private static void Apply(Preset p)
        {
            foreach (var kv in Values)
            {
                object want = p == Preset.Challenge ? kv.Value.Challenge : kv.Value.Normal;
                // Only entries that differ are written.
                if (!Equals(kv.Key.BoxedValue, want)) kv.Key.BoxedValue = want;
            }
        }

        private static string CustomPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "FishMon_custom_settings.json");
        /// <summary>
        /// This string is the key in the custom settings file, so renaming a section or key loses
        /// that saved pick.
        /// </summary>
        internal static string KeyOf(ConfigEntryBase e) => e.Definition.Section + "/" + e.Definition.Key;

        private static void SaveCustom()
        {
            try
            {
                // Only preset-owned entries are saved. Level entries keep their values in the
                // config itself.
                var all = Values.Keys.ToDictionary(KeyOf, e => e.GetSerializedValue());
                System.IO.File.WriteAllText(CustomPath, Newtonsoft.Json.JsonConvert.SerializeObject(all, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't save your custom FishMon settings: {ex.Message}");
            }
        }

        private static void LoadCustom()
        {
            try
            {
                // With no file, the owned entries stay at whatever the previous preset left them.
                if (!System.IO.File.Exists(CustomPath)) return;

                var all = JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(CustomPath));
                if (all == null) return;

                foreach (var e in Values.Keys)
                {
                    // Keys missing from the file leave their entry as it is, and unknown keys are
                    // ignored. If one value fails to parse, the loop stops, and entries already
                    // set keep their new values.
                    if (all.TryGetValue(KeyOf(e), out string v)) e.SetSerializedValue(v);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't load your custom FishMon settings: {ex.Message}");
            }
        }

        /// <summary>
        /// How many main islands the game has, read from its own island list
        /// and remembered once found.
        /// </summary>
        public static int MainIslandCount
        {
            get
            {
                // The count is cached only once it is positive, so a failed read is tried again on
                // the next access.
                if (_mainIslands > 0) return _mainIslands;

                int count = 0;
                try
                {
                    // Assets.Scripts.Data.Island.IslandManager._islandInfos
                    var info = Traverse.Create(typeof(IslandManager)).Field("_instance").Field("_islandInfos");
                    var arr = info.GetValue<Array>();
                    if (arr != null) count = arr.Length;
                }
                catch { }

                if (count > 0)
                {
                    _mainIslands = count;
                    Plugin.Log.LogInfo($"FishMon: the game has {count} main islands.");
                }

                // The result is never below 1, so the clamp and the division in IslandLevel stay
                // valid even when the read fails.
                return Mathf.Max(1, count);
            }
        }

        /// <summary>Which island the party is standing on, 0-based.</summary>
        public static int CurrentIsland
        {
            get { try { return OnlineIslandManager.Instance ? Mathf.Clamp((int)OnlineIslandManager.CurIsland, 0, MainIslandCount - 1) : 0; } catch { return 0; } }
        }

        public static string IslandText => $"Island {CurrentIsland + 1} of {MainIslandCount}";

        /// <summary>The main bosses' level on this island (Lv. 10 up to Lv. 50; islands in between fall between).</summary>
        public static int IslandLevel
        {
            get
            {
                int count = MainIslandCount;
                // With 5 islands, island index 2 gives t = 2/4 = 0.5, so the level is Lerp(10, 50,
                // 0.5) = 30. Index 1 gives 20. A single island always gives 10.
                float t = count <= 1 ? 0f : (float)CurrentIsland / (count - 1);
                return Mathf.RoundToInt(Mathf.Lerp(FirstIslandLevel, LastIslandLevel, t));
            }
        }

        /// <summary>Level for the next foe to spawn, with a preset's scaling applied.</summary>
        public static int FoeLevel(bool mainBoss, bool boss)
        {
            int level;
            if (!Locked)
            {
                level = mainBoss ? Plugin.BossLevel.Value
                      : boss     ? Plugin.MiniBossLevel.Value
                      :            Plugin.WildFoeLevel.Value;
            }
            else
            {
                int top = IslandLevel;
                // With top 30, a mini boss is 21 and a wild foe 12. With top 10 they are 7 and 4.
                // While top is at least 10, the floors of 5 and 3 never take effect.
                level = mainBoss ? top
                      : boss     ? Mathf.Max(5, Mathf.RoundToInt(top * 0.7f))
                      :            Mathf.Max(3, Mathf.RoundToInt(top * 0.4f));
            }

            // The clamp also applies to hand-picked Custom levels.
            return Mathf.Clamp(level, 1, 100);
        }

        /// <summary>Catch level range, scaled on the island under a preset.</summary>
        public static void CatchRange(out int min, out int max)
        {
            if (!Locked)
            {
                min = Plugin.MinCatchLevel.Value;
                // An inverted range is closed up, so max is never below min.
                max = Mathf.Max(min, Plugin.MaxCatchLevel.Value);
                return;
            }

            // Under a preset, examples: island level 10 gives 3 to 8, 30 gives 3 to 25, and 50
            // gives 3 to 45.
            min = 3;
            max = Mathf.Max(8, IslandLevel - 5);
        }
    }
}
