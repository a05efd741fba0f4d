using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace HowToFishMon.Api
{
    /// <summary>
    /// Add new fish to How to Fish. Your mod supplies the species; this plugin does the wiring:
    /// the item, its id, its networking slot, the journal and the bait tables.
    ///
    /// Register from your plugin's Awake, so your fish is known before the fish are built.
    /// </summary>
    public static class FishMonAPI
    {
        /// <summary>
        /// Keys match ignoring case, so "Trout" and "trout" are one species, and the duplicate
        /// check below rejects the second.
        /// </summary>
        private static readonly Dictionary<string, SpeciesDef> ByKey = new Dictionary<string, SpeciesDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised once the fish are in the game.</summary>
        public static event Action OnBuilt;

        /// <summary>True whenever this plugin is loaded.</summary>
        public static bool IsAvailable => true;

        /// <summary>Every registered species, in any order.</summary>
        public static IReadOnlyCollection<SpeciesDef> All => ByKey.Values;

        /// <summary>Add a species. Call from your plugin's Awake.</summary>
        //
        // NoInlining, so "the plugin that registered this" is a frame that has to exist.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Register(SpeciesDef def)
        {
            // Everything below reads def.Key, so a null def or empty key is turned away first.
            if (def == null || string.IsNullOrEmpty(def.Key))
            {
                Plugin.Log.LogError("A species was registered with no Key, ignoring it.");
                return false;
            }

            // A null prefab is allowed through. A prefab with no MeshFilter anywhere in it,
            // inactive children included, rejects the whole species.
            if (def.Prefab != null && def.Prefab.GetComponentInChildren<MeshFilter>(true) == null)
            {
                Plugin.Log.LogError($"Species '{def.Key}': prefab '{def.Prefab.name}' has no MeshFilter, ignoring it.");
                return false;
            }

            // One bad stage model must not throw the whole fish out: drop just that stage and
            // the fish keeps every other look.
            if (def.Evolutions != null)
            {
                foreach (var evo in def.Evolutions)
                {
                    if (evo?.Prefab != null && evo.Prefab.GetComponentInChildren<Renderer>(true) == null)
                    {
                        Plugin.Log.LogWarning($"Species '{def.Key}': stage model '{evo.Prefab.name}' for {evo.Name} has nothing to draw, ignoring it.");
                        evo.Prefab = null;
                    }
                }
            }

            // The first registration of a key wins. A duplicate returns false and leaves the
            // stored species untouched.
            if (ByKey.ContainsKey(def.Key))
            {
                Plugin.Log.LogWarning($"Species '{def.Key}' is already registered, ignoring the duplicate.");
                return false;
            }

            // Who registered this, so messages about the species can say so.
            def.SourcePlugin = Caller();

            // The wiring happens in a single pass over the game's fish tables. A species
            // registered after that pass would have no slot in any table.
            if (Injector.AlreadyBuilt)
            {
                Plugin.Log.LogError($"Species '{def.Key}' from {def.SourcePlugin} was registered too late. Register from your plugin's Awake.");
                return false;
            }

            // Name falls back to Key, so FromName can also find a species by its key.
            if (string.IsNullOrEmpty(def.Name)) def.Name = def.Key;
            def.Worth = Mathf.Max(0, def.Worth);
            // Rarity never reaches zero, and MeshScale never drops below 0.01.
            def.Rarity = Mathf.Max(0.0001f, def.Rarity);
            def.MeshScale = Mathf.Max(0.01f, def.MeshScale);
            // A fish whose second type equals its first is treated as single-typed.
            if (def.Type2 == def.Type1) def.Type2 = MonType.None;
            // A null BaseStats is allowed. Only an array of the wrong length is dropped.
            if (def.BaseStats != null && def.BaseStats.Length != 6)
            {
                Plugin.Log.LogWarning($"Species '{def.Key}': BaseStats needs 6 numbers (HP, Atk, Def, SpA, SpD, Spe), ignoring them.");
                def.BaseStats = null;
            }

            // The species is stored only after every check has passed. MarkDirty makes the
            // injector's next TryBuild do the work.
            ByKey[def.Key] = def;
            Injector.MarkDirty();
            return true;
        }

        public static SpeciesDef Get(string key)
        {
            // A null key would throw from TryGetValue, so null and empty keys return null instead.
            return string.IsNullOrEmpty(key) || !ByKey.TryGetValue(key, out var d) ? null : d;
        }

        /// <summary>The species behind an item, when it is one of ours.</summary>
        public static SpeciesDef FromItem(Item item) => Injector.FromItem(item);
        public static SpeciesDef FromId(byte id) => Injector.FromId(id);

        public static SpeciesDef FromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Display names can repeat across species. In that case whichever one the unordered
            // scan meets first is returned.
            foreach (var d in ByKey.Values)
                if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        public static List<SpeciesDef> Ordered()
        {
            var all = new List<SpeciesDef>(ByKey.Values);
            // An ordinal sort by key gives every machine the same order. IdMap.Assign settles id
            // collisions in this order.
            all.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return all;
        }

        /// <summary>
        /// Open an asset bundle and keep it, so asking for the same file again returns the
        /// bundle that is already open.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadBundle(string absolutePath)
        {
            if (string.IsNullOrEmpty(absolutePath)) return null;
            // A bundle Unity has already unloaded compares equal to null, so it is loaded again
            // rather than returned.
            if (Bundles.TryGetValue(absolutePath, out var cached) && cached != null) return cached;
            try
            {
                if (!File.Exists(absolutePath))
                {
                    Plugin.Log.LogError($"No asset bundle at {absolutePath}");
                    return null;
                }
                var bundle = AssetBundle.LoadFromFile(absolutePath);
                if (bundle == null)
                {
                    Plugin.Log.LogError($"Unity refused the asset bundle at {absolutePath} (already loaded, wrong platform or Unity version?).");
                    return null;
                }
                Bundles[absolutePath] = bundle;
                return bundle;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to load asset bundle: {e}");
                return null;
            }
        }

        /// <summary>
        /// Make the next catch come from a particular species. Logs a warning and does nothing
        /// if the species isn't in the game.
        /// </summary>
        public static bool ForceNextCatch(string key)
        {
            var d = Get(key);
            // Live is set only once the species is in the game's tables, so a registered but
            // unbuilt species is refused.
            if (d == null || !d.Live)
            {
                Plugin.Log.LogWarning($"Can't force '{key}': it isn't in the game.");
                return false;
            }
            // This stores the registered key rather than the argument, so the case always matches.
            Forced = d.Key;
            return true;
        }

        internal static string Forced;

        internal static void RaiseBuilt()
        {
            // Each listener is called on its own, so one that throws can't stop the rest.
            foreach (var listener in OnBuilt?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { ((Action)listener)(); }
                catch (Exception e) { Plugin.Log.LogError($"An OnBuilt listener threw, the others still ran: {e}"); }
            }
        }

        /// <summary>
        /// The first assembly on the stack that isn't this plugin, which is the mod that called
        /// Register.
        /// </summary>
        private static string Caller()
        {
            try
            {
                var frames = new System.Diagnostics.StackTrace();
                // Frame 0 is this method. Frames from this assembly, Register among them, are
                // skipped until an outside assembly is found.
                for (var i = 1; i < frames.FrameCount; i++)
                {
                    var type = frames.GetFrame(i).GetMethod()?.DeclaringType;
                    if (type == null) continue;
                    if (type.Assembly == typeof(FishMonAPI).Assembly) continue;
                    return type.Assembly.GetName().Name;
                }
            }
            catch { }
            // Used when no outside frame exists or the stack walk fails.
            return "FishMon";
        }
    }
}
