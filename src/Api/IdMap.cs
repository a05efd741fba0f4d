using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace HowToFishMon.Api
{
    /// <summary>
    /// Custom fish carry a one byte item id. Each species prefers an id derived from its key, so
    /// the same set of species gets the same ids on every machine.
    /// </summary>
    internal static class IdMap
    {
        /// <summary>
        /// Lowest to Highest inclusive is 250 - 128 + 1 = 123 ids, which must equal Slots.
        /// </summary>
        public const byte Lowest = 128, Highest = 250;
        public const int Slots = 123;

        private class FileData
        {
            public int Version = 1;
            public Dictionary<string, byte> Assigned = new Dictionary<string, byte>();
        }

        private static FileData _file;
        private static string FilePath =>
            Path.Combine(UnityEngine.Application.persistentDataPath, "FishMon", "species-ids.json");

        public static byte Preferred(string key)
        {
            uint h = 2166136261; // FNV-1a, the same on every machine and every version
            // The key is lowercased to match the case-insensitive key comparison, so "Trout" and
            // "trout" hash alike.
            var s = key.ToLowerInvariant();
            for (var i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
            // h % 123 lies in 0..122, so the result is always in 128..250.
            return (byte)(Lowest + h % Slots);
        }

        /// <summary>Assign every species an id taken by nothing else, in a stable order.</summary>
        public static Dictionary<string, byte> Assign(List<SpeciesDef> defs, IDictionary takenItems)
        {
            Load();
            var assigned = new Dictionary<string, byte>(System.StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<byte>();

            foreach (var d in defs)
            {
                var want = Preferred(d.Key);
                byte got = 0;
                for (var n = 0; n < Slots; n++)
                {
                    // Probing wraps inside the range. For example, want 249 tries 249, 250, 128,
                    // 129 in turn.
                    var candidate = (byte)(Lowest + ((want - Lowest + n) % Slots));
                    // The game's item table is keyed by byte, so the boxed candidate byte matches
                    // its keys.
                    if (used.Contains(candidate) || takenItems.Contains(candidate)) continue;
                    got = candidate;
                    break;
                }
                // 0 lies outside 128..250, so it means no free id was found. That species gets no
                // id and is skipped later.
                if (got == 0)
                {
                    Plugin.Log.LogError($"No free item id left for species '{d.Key}'. Only {Slots} custom fish can exist across all fish mods.");
                    continue;
                }
                assigned[d.Key] = got;
                used.Add(got);
                // The fallback id depends on which species were placed before this one, so
                // different mod sets can disagree.
                if (got != want)
                    Plugin.Log.LogWarning($"Species '{d.Key}' wanted id {want} but it was taken, so it got {got}. Players with a different set of fish mods may not match.");
            }

            ReportDrift(assigned);
            return assigned;
        }

        /// <summary>
        /// One number for the whole species set, so two setups can be compared by eye.
        /// </summary>
        public static string Checksum(Dictionary<string, byte> assigned)
        {
            var keys = new List<string>(assigned.Keys);
            // Sorting makes the checksum independent of dictionary order.
            keys.Sort(System.StringComparer.OrdinalIgnoreCase);
            uint h = 2166136261;
            foreach (var k in keys)
            {
                var s = k.ToLowerInvariant();
                for (var i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                // Each id is folded in after its key, so the same keys with different ids give a
                // different checksum.
                h ^= assigned[k]; h *= 16777619;
            }
            return h.ToString("X8");
        }

        private static void Load()
        {
            // The record is read at most once per process.
            if (_file != null) return;
            try
            {
                if (File.Exists(FilePath))
                    _file = JsonConvert.DeserializeObject<FileData>(File.ReadAllText(FilePath));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't read the species id record, it will be rewritten: {e.Message}"); }
            // A missing or unreadable file, or JSON that yields no table, starts a fresh record.
            if (_file?.Assigned == null) _file = new FileData();
        }

        /// <summary>
        /// Warn about every species whose id changed since the last run, and remember the table.
        /// </summary>
        private static void ReportDrift(Dictionary<string, byte> assigned)
        {
            var dirty = false;
            foreach (var kv in assigned)
            {
                if (_file.Assigned.TryGetValue(kv.Key, out var before) && before != kv.Value)
                    Plugin.Log.LogWarning($"Species '{kv.Key}' had id {before} last time and {kv.Value} now. Your FishMon are fine, but that fish in the game's own inventory won't come back as the same fish.");
                // Entries are only added or updated. Species absent this run keep their old ids,
                // and the file is written only on a change.
                if (!_file.Assigned.TryGetValue(kv.Key, out var b) || b != kv.Value) { _file.Assigned[kv.Key] = kv.Value; dirty = true; }
            }
            if (!dirty) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_file, Formatting.Indented));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't write the species id record: {e.Message}"); }
        }
    }
}
