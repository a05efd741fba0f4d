using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HowToFishMon.Api;
using UnityEngine;


namespace HowToFishMon.Api;

/// <summary>Item.GetName for tails, fish, mons.</summary>
[HarmonyPatch(typeof(Item), nameof(Item.GetName))]
internal static class ApiNamePatch
{
    static bool Prefix(Item __instance, ref string __result)
    {
        // Only items that map to a custom species get a replacement name. All others return true
        // and run the game's own GetName.
        var def = Injector.FromItem(__instance);
        if (def == null) return true;
        __result = def.Name;
        return false;
    }
}

[HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.LoadFromSave))]
internal static class ApiSaveGuardPatch
{
    static void Prefix(PlayerInventory __instance)
    {
        try
        {
            // The pending save is a private field read by name. If the field is missing or empty,
            // the load runs untouched.
            var toLoadF = AccessTools.Field(typeof(PlayerInventory), "_toLoadFrom");
            var toLoad = toLoadF?.GetValue(__instance) as SavedPlayer;
            if (toLoad == null) return;

            int fixedUp = 0;
            var items = toLoad.InventoryItems;
            if (items != null)
            {
                // Iterating backwards keeps indexes valid after RemoveAt. Only entries marked
                // Exists whose ItemID no longer resolves to a spawnable are dropped.
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i] != null && items[i].Exists
                        && GameInfo.GetSpawnable(items[i].ItemID) == null)
                    { items.RemoveAt(i); fixedUp++; }
            }
            // The held item is not removed. It is marked as not existing, which empties that slot.
            if (toLoad.HeldItem != null && toLoad.HeldItem.Exists
                && GameInfo.GetSpawnable(toLoad.HeldItem.ItemID) == null)
            { toLoad.HeldItem.Exists = false; fixedUp++; }

            if (fixedUp > 0)
                Plugin.Log.LogWarning($"This save holds {fixedUp} item(s) from a fish mod that " +
                    "isn't installed. Skipped them so the rest of the inventory loads.");
        }
        catch (Exception e)
        {
            // Any failure here is logged and the load still goes ahead. Items removed before the
            // failure stay removed.
            Plugin.Log.LogError("Couldn't check the saved inventory: " + e);
        }
    }
}


/// <summary>Shiny sparkle (SetDrip) skipped when a register call set AllowShiny to false.</summary>
[HarmonyPatch(typeof(Creature), nameof(Creature.SetDrip))]
internal static class ApiShinyPatch
{
    /// <summary>
    /// Items with no custom species get null here, which becomes true, so their sparkle runs as
    /// normal.
    /// </summary>
    static bool Prefix(Creature __instance) =>
        Injector.FromItem(__instance)?.AllowShiny ?? true;
}

[HarmonyPatch(typeof(CreatureManager), nameof(CreatureManager.GetRandomItem))]
internal static class ApiCatchPickPatch
{
    // Set while a forced pick is in flight so the postfix doesn't overwrite it, since that fires too.
    private static bool _forced;

    static bool Prefix(ref Fishable __result)
    {
        if (FishMonAPI.Forced == null) return true;
        Fishable f = BaitTables.SampleFor(FishMonAPI.Forced);
        // Forced is cleared before the sample check, so a forced pick is used up even when no
        // sample exists.
        FishMonAPI.Forced = null;
        if (f == null) return true;            // sample missing: fall back to the normal pick
        __result = f;
        _forced = true;
        return false;
    }

    static void Postfix(System.Collections.Generic.List<ItemInfoWeight> weights, ref Fishable __result)
    {
        if (_forced) { _forced = false; return; }
        if (__result == null || weights == null) return;
        // This converts the island number to the 1-based numbering used by SpeciesDef.Islands.
        int island = Presets.CurrentIsland + 1;
        bool quest = BaitTables.IsQuestTable(weights);

        if (Allowed(__result, island, quest)) return;

        // This re-rolls among allowed entries only, keeping their relative weights. For A=3
        // (allowed), B=5 (barred), C=1 (allowed), total is 4. A pick of 3.5 passes A (0.5 left)
        // and lands on C.
        float total = 0;
        foreach (var w in weights) if (Allowed(w.Fishable, island, quest)) total += w.Weight;
        if (total <= 0) return;                        // nothing fits here: leave the catch alone
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (var w in weights)
        {
            if (!Allowed(w.Fishable, island, quest)) continue;
            if ((pick -= w.Weight) <= 0) { __result = w.Fishable; return; }
        }
    }

    // Vanilla fish always pass; custom species only off quest tables and on their own islands.
    private static bool Allowed(Fishable f, int island, bool quest)
    {
        var def = f != null ? Injector.FromItem(f.ItemToSpawn) : null;
        // On a quest table, every custom species is rejected whatever its islands.
        return def == null || (!quest && def.BitesOn(island));
    }
}

internal static class ApiPreviews
{
    private static readonly System.Collections.Generic.Dictionary<Renderer, Material> Painted =
        new System.Collections.Generic.Dictionary<Renderer, Material>();

    public static void Paint(object slot, Item item)
    {
        // Inventory slots and journal slots hold their renderer differently. This tries the
        // private "_renderer" field first, then the renderer beside "_filter".
        var r = AccessTools.Field(slot.GetType(), "_renderer")?.GetValue(slot) as Renderer;
        if (r == null)
            r = (AccessTools.Field(slot.GetType(), "_filter")?.GetValue(slot) as MeshFilter)?.GetComponent<Renderer>();
        if (r == null) return;
        var def = Injector.FromItem(item);
        // Without a custom material the renderer is forgotten. A later custom item on the same
        // renderer is then painted again instead of skipped.
        if (def?.RuntimeMaterial == null) { Painted.Remove(r); return; }
        // Skip renderers that already hold this material.
        if (Painted.TryGetValue(r, out var m) && m == def.RuntimeMaterial) return;
        r.sharedMaterial = def.RuntimeMaterial;
        Painted[r] = def.RuntimeMaterial;
        // Destroyed Unity renderers compare equal to null. Once the cache passes 128 entries,
        // those dead keys are pruned.
        if (Painted.Count > 128)
        {
            var dead = new System.Collections.Generic.List<Renderer>();
            foreach (var k in Painted.Keys) if (k == null) dead.Add(k);
            foreach (var k in dead) Painted.Remove(k);
        }
    }
}

[HarmonyPatch(typeof(InventorySlot), nameof(InventorySlot.ApplySkin))]
internal static class ApiInventoryIconPatch
{
    static void Postfix(InventorySlot __instance, Item item) => ApiPreviews.Paint(__instance, item);
}

[HarmonyPatch(typeof(JournalSlot), nameof(JournalSlot.SetCreature))]
internal static class ApiJournalIconPatch
{
    static void Postfix(JournalSlot __instance, Creature creature)
        => ApiPreviews.Paint(__instance, creature);
}

/// <summary>
/// Per-bait custom fish: adds an ItemInfoWeight for each matching species to every non-quest
/// bait's own weight table, weighted against that table's own fish.
/// </summary>
internal static class BaitTables
{
    private static readonly HashSet<object> Added = new HashSet<object>();
    /// <summary>
    /// Forced-catch keys match regardless of case.
    /// </summary>
    private static readonly Dictionary<string, Fishable> Samples = new Dictionary<string, Fishable>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Name fragments of quest baits: custom species are never added to these.</summary>
    private static readonly string[] QuestBaits =
    {
        "leech", "crabcarcass", "carrot", "fishbucket", "chum", "boss", "testing", "coconut", "emptybeercan",
    };

    /// <summary>Weight tables of quest-sourced baits: custom species are kept out of the random picks done for them.</summary>
    private static readonly HashSet<System.Collections.IList> QuestTables =
        new HashSet<System.Collections.IList>(new RefEq());

    /// <summary>True when the bait's name holds one of the quest bait fragments.</summary>
    private static bool IsQuestBait(BaitInfo bait)
    {
        // Matching is by substring after removing spaces. "Crab Carcass" matches "crabcarcass",
        // and so does any bait name containing a fragment.
        string n = bait.name.Replace(" ", "").ToLowerInvariant();
        return QuestBaits.Any(n.Contains);
    }

    /// <summary>True for a weight table that belongs to a quest bait.</summary>
    public static bool IsQuestTable(object weights)
        => weights is System.Collections.IList l && QuestTables.Contains(l);

    /// <summary>The Fishable added for this species, for a forced catch to hand back.</summary>
    public static Fishable SampleFor(string key) =>
        !string.IsNullOrEmpty(key) && Samples.TryGetValue(key, out var f) ? f : null;

    public static void Inject(List<SpeciesDef> defs, FieldInfo allBaits)
    {
        var weightsF = AccessTools.Field(typeof(BaitInfo), "_itemWeights");
        var fishableF = AccessTools.Field(typeof(ItemInfoWeight), "fishable");
        var valueF = AccessTools.Field(typeof(ItemInfoWeight), "_weight");
        var itemF = AccessTools.Field(typeof(Fishable), "_itemToSpawn");

        // The bait list is a static field, so it is read with a null target. If it is empty,
        // nothing is injected.
        if (!(allBaits.GetValue(null) is IList baits) || baits.Count == 0)
        { Plugin.Log.LogWarning("No baits loaded yet, so custom species weren't added to any catch table."); return; }

        int count = 0;
        var names = new List<string>();
        var questSeen = new List<string>();
        // Quest tables are rebuilt from scratch before any entries are added. That lets a normal
        // bait sharing a quest table be detected in the loop below.
        QuestTables.Clear();
        foreach (var b in baits)
            if (b is BaitInfo bi && IsQuestBait(bi))
                if (weightsF.GetValue(bi) is IList questTable) QuestTables.Add(questTable);

        foreach (var b in baits)
        {
            if (!(b is BaitInfo bait)) continue;
            names.Add(bait.name);
            // Baits with no fish of their own get nothing, because there is no baseline to weigh
            // against.
            if (!(weightsF.GetValue(bait) is IList weights) || weights.Count == 0) continue;
            if (IsQuestBait(bait)) { questSeen.Add(bait.name); continue; }
            // A table shared with a quest bait stays free of custom species.
            if (QuestTables.Contains(weights))
            { Plugin.Log.LogWarning($"Bait '{bait.name}' shares its catch table with a quest bait, so custom species skip it too."); continue; }

            // Base each weight on the average of the host's own fish.
            float baseline = Baseline(weights, valueF);

            foreach (var d in defs)
            {
                if (!d.Live) continue;
                if (!Matches(d, bait)) continue;
                Item item = GameInfo.IDToItem(d.RuntimeItemId);
                // Species whose runtime item id does not resolve are skipped for this bait.
                if (item == null) continue;

                // A fresh Fishable per entry, kept across scenes and in Samples for forced catches.
                var fishable = ScriptableObject.CreateInstance<Fishable>();
                fishable.name = "FishMon_" + d.Key;
                itemF.SetValue(fishable, item);
                UnityEngine.Object.DontDestroyOnLoad(fishable);

                // Activator with the nonPublic flag, so a non-public constructor works too.
                object entry = Activator.CreateInstance(typeof(ItemInfoWeight), nonPublic: true);
                fishableF.SetValue(entry, fishable);
                // Baseline x rarity x the global slider.
                valueF.SetValue(entry, baseline * d.Rarity * Mathf.Max(0f, Plugin.CustomFishRarity.Value));
                weights.Add(entry);
                Added.Add(entry);             // own entries stay out of later baselines
                // Only one sample per species is kept. A later matching bait overwrites the
                // earlier one.
                Samples[d.Key] = fishable;
                count++;
            }
        }
        Plugin.Log.LogInfo($"Custom species added to catch tables {count} time(s). " +
            "Bait names for BaitFilter: " + string.Join(", ", names));
        if (questSeen.Count > 0)
            Plugin.Log.LogInfo("Quest baits, never used for custom species: " + string.Join(", ", questSeen));
    }

    private static float Baseline(IList weights, FieldInfo valueF)
    {
        float sum = 0; int n = 0;
        foreach (var w in weights)
        {
            if (Added.Contains(w)) continue;     // our own adds don't count toward the host's baseline
            object o = valueF.GetValue(w);
            if (o is float f && f > 0) { sum += f; n++; }
        }
        // Zero and negative weights are ignored, so host weights 4, 2 and 0 give 3. With no
        // positive host weights the baseline is 1.
        return n > 0 ? sum / n : 1f;
    }

    private static bool Matches(SpeciesDef d, BaitInfo bait)
    {
        string name = bait.name.Replace(" ", "").ToLowerInvariant();
        // An empty filter matches every non-quest bait.
        if (string.IsNullOrEmpty(d.BaitFilter)) return true;
        foreach (var f in d.BaitFilter.Split(','))
        {
            string n = f.Trim().Replace(" ", "").ToLowerInvariant();
            // Each piece is trimmed, stripped of spaces and substring-matched. "Standard Lure"
            // becomes "standardlure", and empty pieces from ",," match nothing.
            if (n.Length > 0 && name.Contains(n)) return true;
        }
        return false;
    }

    // Reference identity: tables compare by instance, not by contents.
    private sealed class RefEq : IEqualityComparer<System.Collections.IList>
    {
        public bool Equals(System.Collections.IList a, System.Collections.IList b) => ReferenceEquals(a, b);
        /// <summary>
        /// This is an identity hash, consistent with ReferenceEquals, so two different lists with
        /// equal contents stay distinct.
        /// </summary>
        public int GetHashCode(System.Collections.IList o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
