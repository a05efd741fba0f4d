using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace HowToFishMon
{
    public static class FishMonStorage
    {
        /// <summary>
        /// The shared save lives in BepInEx/config/FishMon_save.json. A world with a save of its
        /// own uses BepInEx/config/FishMon_worlds/&lt;world&gt;.json instead. null = the shared save.
        /// </summary>
        static string WorldsDir => Path.Combine(Paths.ConfigPath, "FishMon_worlds");
        static string ChoicesPath => Path.Combine(Paths.ConfigPath, "FishMon_world_choices.json");
        public static string CurrentWorld { get; private set; }
        static string FilePath => CurrentWorld == null
            ? Path.Combine(Paths.ConfigPath, "FishMon_save.json")
            : Path.Combine(WorldsDir, SafeFileName(CurrentWorld) + ".json");
        static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // A name that is empty or only whitespace after trimming maps to "_unnamed".
            return name.Trim().Length == 0 ? "_unnamed" : name.Trim();
        }

        static Dictionary<string, bool> _choices;

        /// <summary>Remembers the answer, does not ask about the same world twice.</summary>
        static Dictionary<string, bool> Choices => _choices ??= ReadChoices();

        /// <summary>
        /// This is read lazily on first use. An unreadable file counts as no choices, so every
        /// world is asked again.
        /// </summary>
        static Dictionary<string, bool> ReadChoices()
        {
            try
            {
                if (File.Exists(ChoicesPath))
                    return JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(ChoicesPath)) ?? new Dictionary<string, bool>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't read FishMon world choices: {e.Message}");
            }
            return new Dictionary<string, bool>();
        }

        public static bool HasChoice(string world, out bool ownSave) => Choices.TryGetValue(world, out ownSave);

        public static void SetChoice(string world, bool ownSave)
        {
            // The answer is kept in memory even if the write fails, so it still holds for this
            // session.
            Choices[world] = ownSave;
            try
            {
                Directory.CreateDirectory(WorldsDir);
                File.WriteAllText(ChoicesPath, JsonConvert.SerializeObject(Choices, Formatting.Indented));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't save FishMon world choices: {e.Message}");
            }
        }

        public static void UseSave(string world)
        {
            // Picking the save already in use does nothing, so nothing is reloaded.
            if (world == CurrentWorld) return;
            // Save runs before CurrentWorld changes so pending changes reach the old file, and
            // Load runs after it so it reads the new one.
            Save();              // whatever changed last, into the save it belongs to
            CurrentWorld = world;
            Load();              // starts fresh if that save has never been written
            Fishdex.Refill();    // and rebuilds what it has caught from its own party and box
            Plugin.Log.LogInfo(world == null
                ? "Using the shared FishMon save"
                : $"Using this world's own FishMon save ({world})");
        }

        public static System.Collections.Generic.Dictionary<int, int> BadgeTiers
            => _data.Badges ??= new System.Collections.Generic.Dictionary<int, int>();
        public static void SetBadge(int bossId, int tier) { BadgeTiers[bossId] = tier; Save(); }

        /// <summary>Badges can add party slots.</summary>
        public static int PartyLimit => Plugin.MaxPartySize.Value + Badges.ExtraPartySlots;
        public static List<FishMon> Party => _data.Party;
        public static List<FishMon> Box => _data.Box;
        public static int TotalCaught => _data.TotalCaught;
        public static Dictionary<int, DexEntry> Dex => _data.Dex ??= new Dictionary<int, DexEntry>();
        private static Dictionary<string, int> Bag => _data.Bag ??= new Dictionary<string, int>();
        private static List<string> Claimed => _data.ClaimedRewards ??= new List<string>();

        public static bool IsClaimed(string rewardId) => Claimed.Contains(rewardId);
        public static void MarkClaimed(string rewardId)
        {
            // A duplicate id isn't added again, but the save still runs.
            if (!Claimed.Contains(rewardId)) Claimed.Add(rewardId);
            Save();
        }

        /// <summary>
        /// Keys are HeldItem names, so renaming an enum member leaves its old count unreachable.
        /// </summary>
        public static int BagCount(HeldItem i) => Bag.TryGetValue(i.ToString(), out int n) ? n : 0;
        public static void AddToBag(HeldItem i, int n = 1)
        {
            if (i == HeldItem.None || n <= 0) return;
            Bag[i.ToString()] = BagCount(i) + n;
            Save();
        }
        /// <summary>
        /// This doesn't save, so the caller has to Save or SaveSoon. The key is removed at zero so
        /// the bag never holds empty entries.
        /// </summary>
        public static bool TakeFromBag(HeldItem i)
        {
            int c = BagCount(i);
            if (c <= 0) return false;
            if (c == 1) Bag.Remove(i.ToString());
            else Bag[i.ToString()] = c - 1;
            return true;
        }
        public static void SaveSoon() => Dirty = true;

        /// <summary>For the stuff that keeps changing while the player sits at a fish, HP after every
        /// battle being the main one. A save every time would be far too many writes per session.
        /// The things that actually matter (a catch, a release, a level up) still save on their own.</summary>
        public static bool Dirty;

        /// <summary>First healthy fish.</summary>
        public static FishMon Lead
        {
            // Returns null when the party is empty or every fish has fainted.
            get { foreach (var m in Party) if (!m.Fainted) return m; return null; }
        }

        private static SaveData _data = new SaveData();

        public static void Load()
        {
            // State is reset before reading, so a missing file leaves an empty save.
            Dirty = false;
            _data = new SaveData();
            try
            {
                if (File.Exists(FilePath))
                    _data = JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(FilePath)) ?? new SaveData();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read FishMon save, backing it up and starting fresh: {e.Message}");
                // Any earlier .broken copy is overwritten.
                try { File.Copy(FilePath, FilePath + ".broken", true); } catch { }
                _data = new SaveData();
            }

            // Changing FishHpMultiplier scales everyone's current HP by the same amount so nobody is
            // fainted just for turning the setting up.
            float mult = Mathf.Max(0.05f, Plugin.FishHpMultiplier.Value);
            // A save without HpMult reads as 1. The 0.05 floor keeps both values away from zero.
            // Example: saved under 1 and loaded under 2, 30 HP becomes 60. Fainted fish stay at 0,
            // and a living fish never drops below 1.
            float old = Mathf.Max(0.05f, _data.HpMult);
            if (Mathf.Abs(mult - old) > 0.001f)
            {
                foreach (var m in Party) if (m.CurrentHp > 0) m.CurrentHp = Math.Max(1, Mathf.RoundToInt(m.CurrentHp * mult / old));
                foreach (var m in Box) if (m.CurrentHp > 0) m.CurrentHp = Math.Max(1, Mathf.RoundToInt(m.CurrentHp * mult / old));
            }
            // This runs after the scaling, so any HP pushed above MaxHp is reset to full.
            foreach (var m in Party) Fix(m);
            foreach (var m in Box) Fix(m);
            // Skipped when the Injector failed.
            if (Api.Injector.Succeeded) RelinkCustomSpecies();
            // Only once the Fishdex has loaded.
            if (Fishdex.Loaded) RefreshGameTypes();
        }

        /// <summary>
        /// An item that is not in the game's shipped database gets a fresh number every time
        /// the script load order changes, and the save only stores that number. This puts
        /// each one back onto the right item id for this session, and also corrects a saved
        /// name to what the item calls itself now.
        /// </summary>
        public static void RelinkCustomSpecies()
        {
            int relinked = 0, renamed = 0;
            foreach (var mon in Party.Concat(Box))
            {
                var def = Api.FishMonAPI.Get(mon.SpeciesKey);
                if (def == null || !def.Live) continue; // only fully installed species get a fresh item id

                if (mon.SpeciesId != def.RuntimeItemId)
                {
                    mon.SpeciesId = def.RuntimeItemId;
                    relinked++;
                }

                // Stage decides the stored name, not an old stored name.
                string shouldBe = mon.Stage == 0 ? def.Name
                    : (def.Evolutions != null && mon.Stage <= def.Evolutions.Length ? def.Evolutions[mon.Stage - 1].Name : mon.SpeciesName);
                if (mon.SpeciesName != shouldBe || mon.BaseSpecies != def.Name)
                {
                    mon.SpeciesName = shouldBe;
                    mon.BaseSpecies = def.Name;
                    renamed++;
                }
            }
            if (relinked > 0) Plugin.Log.LogInfo($"{relinked} FishMon of custom species had a new item id this session, fixed.");
            if (renamed > 0)  Plugin.Log.LogInfo($"{renamed} FishMon of renamed custom species now use the new name.");
            // SaveSoon rather than Save, because this runs during Load.
            if (relinked + renamed > 0) SaveSoon();
        }

        /// <summary>
        /// Re-reads the types of every fish that is not a custom species from the game's creature
        /// data and the evolution stages it has reached, and corrects any saved fish whose types
        /// no longer match. Self-correcting, not a one-time migration.
        /// </summary>
        public static void RefreshGameTypes()
        {
            int fixedUp = 0;
            foreach (var m in Party.Concat(Box))
            {
                // Custom species keep the types their SpeciesDef declares, nothing to re-read here. One whose
                // mod is gone keeps its own: its old item id may now belong to another species.
                if (!string.IsNullOrEmpty(m.SpeciesKey)) continue;

                Creature c = null;
                try { c = GameInfo.IDToItem(m.SpeciesId)?.GetComponent<Creature>(); } catch { }
                // Unity's bool check treats a destroyed component like null.
                if (!c) continue;

                var baseInfo = Fishdex.InfoFor(c); // the species' base types
                // each stage reached may change the types; a stage that does not name a type
                // keeps the one established before it.
                var t1 = baseInfo.Type1;
                var t2 = baseInfo.Type2;
                var chain = Evolutions.ChainFor(m);
                for (int s = 0; s < m.Stage && s < chain.Length; s++)
                {
                    if (chain[s].NewType1 != MonType.None) t1 = chain[s].NewType1;
                    // A second type equal to the current first type is ignored. Each stage builds
                    // on the types set by the stages before it.
                    if (chain[s].NewType2 != MonType.None && chain[s].NewType2 != t1) t2 = chain[s].NewType2;
                }
                // Example: Water/Water becomes Water/None.
                if (t2 == t1) t2 = MonType.None;
                if (t1 == m.Type1 && t2 == m.Type2) continue;

                Plugin.Log.LogInfo($"{m.DisplayName} ({m.SpeciesName}): types {m.Type1}/{m.Type2} -> {t1}/{t2}.");
                m.Type1 = t1;
                m.Type2 = t2;
                m.PruneMoves();   // its attacks were only chosen because they matched the old types
                fixedUp++;
            }
            if (fixedUp > 0)
            {
                Plugin.Log.LogInfo($"{fixedUp} FishMon got updated types.");
                SaveSoon();
            }
        }

        private static void Fix(FishMon m)
        {
            if (m.BaseStats == null || m.BaseStats.Length != 6) m.BaseStats = new[] { 50, 50, 50, 50, 50, 50 };
            if (m.IVs == null || m.IVs.Length != 6) m.IVs = new int[6];
            if (m.EVs == null || m.EVs.Length != 6) m.EVs = new int[6];
            // This check depends on BaseStats and IVs having been repaired above, because MaxHp is
            // only valid once they are.
            if (m.CurrentHp < 0 || m.CurrentHp > m.MaxHp) m.CurrentHp = m.MaxHp;
            if (m.Ability == Ability.None || Abilities.Get(m.Ability) == null)
            {
                // saves from before abilities existed
                m.Ability = Abilities.Roll(new System.Random(), m.Shiny, Ability.None);
                // Marked dirty so the rolled ability is written. Otherwise it would be rolled
                // again on every load.
                Dirty = true;
            }
        }

        /// <summary>
        /// Written next to the real file and then moved over it, so a crash or power cut
        /// half way through a write can't leave someone with a truncated save.
        /// </summary>
        public static void Save()
        {
            // Cleared before writing, so a failed write still leaves Dirty false.
            Dirty = false;
            try
            {
                // Records the multiplier in use so the next Load can scale HP by the change.
                _data.HpMult = Plugin.FishHpMultiplier.Value;
                string tempPath = FilePath + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(_data, Formatting.Indented));
                // The old file is deleted first because File.Move fails on .NET Framework when the
                // destination already exists.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tempPath, FilePath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not save FishMon data: {e.Message}");
            }
        }

        /// <summary>Returns true if the fish went into the party, false if the party was full and it went to the box.</summary>
        public static bool Add(FishMon mon)
        {
            // TotalCaught and the dex are updated before placing the fish, and everything is saved
            // at once.
            _data.TotalCaught++;
            Fishdex.RecordCatch(mon);
            // When the party is at PartyLimit the fish goes to the box.
            bool toParty = Party.Count < PartyLimit;
            if (toParty) Party.Add(mon); else Box.Add(mon);
            Save();
            return toParty;
        }

        /// <summary>For a fish that was not caught by the player. TotalCaught is untouched.</summary>
        public static bool AddTraded(FishMon mon)
        {
            Fishdex.RecordCatch(mon);
            bool toParty = Party.Count < PartyLimit;
            if (toParty) Party.Add(mon); else Box.Add(mon);
            Save();
            return toParty;
        }

        public static void Release(FishMon mon)
        {
            Party.Remove(mon);
            Box.Remove(mon);
            Save();
        }

        public static bool MoveToBox(FishMon mon)
        {
            // The party can never be emptied.
            if (!Party.Contains(mon) || Party.Count <= 1) return false;   // always keep at least one
            Party.Remove(mon);
            Box.Add(mon);
            Save();
            return true;
        }

        public static bool MoveToParty(FishMon mon)
        {
            if (!Box.Contains(mon) || Party.Count >= PartyLimit) return false;
            Box.Remove(mon);
            Party.Add(mon);
            Save();
            return true;
        }

        public static void MakeLead(FishMon mon)
        {
            // Does nothing if the fish is not in the party.
            if (!Party.Remove(mon)) return;
            Party.Insert(0, mon);
            Save();
        }

        public static void HealAll()
        {
            // Fainted fish are left as they are.
            foreach (var m in Party) if (!m.Fainted) m.HealFull();
            foreach (var m in Box) if (!m.Fainted) m.HealFull();
            Save();
        }

        /// <summary>Just the shape of the save file, the live collections live on FishMonStorage.</summary>
        private class SaveData
        {
            public List<FishMon> Party = new List<FishMon>();
            public List<FishMon> Box = new List<FishMon>();
            public int TotalCaught;
            public int Version = 2;
            public System.Collections.Generic.Dictionary<int, DexEntry> Dex = new System.Collections.Generic.Dictionary<int, DexEntry>();
            /// <summary>
            /// The FishHpMultiplier these numbers were saved under, so changing the setting
            /// between sessions can scale current HP by the same ratio.
            /// </summary>
            public float HpMult = 1f;
            // HeldItem name -> how many are left.
            public System.Collections.Generic.Dictionary<string, int> Bag = new System.Collections.Generic.Dictionary<string, int>();

            // Kept per save, so a reward can't be claimed twice.
            public System.Collections.Generic.List<string> ClaimedRewards = new System.Collections.Generic.List<string>();
            /// <summary>
            /// Boss id maps to tier.
            /// </summary>
            public System.Collections.Generic.Dictionary<int, int> Badges = new System.Collections.Generic.Dictionary<int, int>();
        }
    }
}
