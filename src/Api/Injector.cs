/*
 * Turns registered species into real game fish in one pass, run once. TryBuild is polled until the
 * game's item table and the FishNet network manager exist, another fish plugin has finished, and
 * an ordinary fish can serve as a template. Build then clones a template for each species under an
 * inactive holder, writes its id, worth and journal flag through reflected private fields, and
 * applies looks and behaviour. Every custom id gets a slot in FishNet collection 42, and Publish
 * puts the clones into the game's tables and bait weights. ById, filled only by Publish, maps item
 * ids back to species.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using FishNet;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace HowToFishMon.Api
{
    /// <summary>
    /// Puts custom species into the game's own fish tables: each species becomes a clone of an
    /// ordinary fish with its own item id, a FishNet prefab slot, a journal entry and bait weights.
    /// </summary>
    internal static class Injector
    {
        /// <summary>The FishNet spawnable collection used for custom species.</summary>
        private const ushort CollectionId = 42;
        /// <summary>
        /// Plugin id looked up in the BepInEx chainloader; when that plugin is loaded, building
        /// waits for its own injector to finish (see MoreFishApiDone).
        /// </summary>
        private const string MoreFishGuid = "dazed.howtofish.morefishapi";

        /// <summary>
        /// This reports that a build was attempted, not that it worked. It turns true after the
        /// template timeout, or when Build returns false or throws. Register refuses species once
        /// it is true, and Succeeded holds the real outcome.
        /// </summary>
        public static bool AlreadyBuilt => _attempted;
        public static bool Succeeded { get; private set; }

        public static SpeciesDef FromItem(Item item)
        {
            // Ids resolve only after Publish fills ById, so before the build, or for an id that
            // isn't custom, this returns null.
            return item == null ? null : FromId(item.ID);
        }

        public static SpeciesDef FromId(byte id)
        {
            return ById.TryGetValue(id, out var d) ? d : null;
        }

        // --------------------------------------------------------- reflection

        private static FieldInfo _allItems, _idToSpawnable, _nameToSpawnable, _allCreatures, _allBaits;
        private static FieldInfo _itemId, _itemWorth, _itemMesh, _dripMesh, _excludeFromJournal;

        private static bool _resolved, _resolvedOk;

        /// <summary>
        /// The result is cached on the first call, so a failed lookup stays failed. TryBuild then
        /// never gets past its first check.
        /// </summary>
        public static bool Resolve()
        {
            if (_resolved) return _resolvedOk;
            _resolved = true;

            _allItems = AccessTools.Field(typeof(GameInfo), "_allItems");
            _idToSpawnable = AccessTools.Field(typeof(GameInfo), "_idToSpawnable");
            _nameToSpawnable = AccessTools.Field(typeof(GameInfo), "_nameToSpawnable");
            _allCreatures = AccessTools.Field(typeof(GameInfo), "_allCreatures");
            _allBaits = AccessTools.Field(typeof(GameInfo), "_allBaits");
            _itemId = AccessTools.Field(typeof(Item), "_id");
            _itemWorth = AccessTools.Field(typeof(Item), "_worth");
            _itemMesh = AccessTools.Field(typeof(Item), "_mesh");
            _dripMesh = AccessTools.Field(typeof(Creature), "_dripMesh");
            _excludeFromJournal = AccessTools.Field(typeof(Creature), "_excludeFromJournal");

            // Only these fields are required. The id and name indexes, worth, journal flag and
            // mesh fields are looked up above but not checked here. The BaitInfo, ItemInfoWeight
            // and Fishable fields are only verified here, not stored.
            var checks = new Dictionary<string, FieldInfo>
            {
                { "GameInfo._allItems", _allItems },
                { "GameInfo._allCreatures", _allCreatures },
                { "GameInfo._allBaits", _allBaits },
                { "Item._id", _itemId },
                { "BaitInfo._itemWeights", AccessTools.Field(typeof(BaitInfo), "_itemWeights") },
                { "ItemInfoWeight.fishable", AccessTools.Field(typeof(ItemInfoWeight), "fishable") },
                { "ItemInfoWeight._weight", AccessTools.Field(typeof(ItemInfoWeight), "_weight") },
                { "Fishable._itemToSpawn", AccessTools.Field(typeof(Fishable), "_itemToSpawn") },
            };
            foreach (var kv in checks)
            {
                // Stops at the first missing field and logs its name.
                if (kv.Value == null)
                {
                    Plugin.Log.LogError($"Couldn't find {kv.Key}. Custom species can't be added to this version of the game.");
                    return false;
                }
            }

            // _allItems must still be keyed by the raw id byte, or writing our ids would be misdirected.
            if (_allItems.FieldType.IsGenericType
                && _allItems.FieldType.GetGenericArguments()[0] != typeof(byte))
            {
                // A non-generic field type skips this check. For a generic dictionary the first
                // type argument is the key.
                Plugin.Log.LogError("The game no longer keys items by byte, so custom species won't be added.");
                return false;
            }

            return _resolvedOk = true;
        }

        // --------------------------------------------------------- building

        private static readonly Dictionary<byte, SpeciesDef> ById = new Dictionary<byte, SpeciesDef>();
        private static readonly Dictionary<string, Creature> Candidates = new Dictionary<string, Creature>(StringComparer.OrdinalIgnoreCase);

        private static bool _dirty, _attempted;
        private static float _firstTry;

        /// <summary>
        /// Once an attempt has been made, later registrations can't trigger another build.
        /// </summary>
        public static void MarkDirty()
        {
            if (!_attempted) _dirty = true;
        }

        /// <summary>
        /// Called every frame until the game's fish tables are ready. Does nothing until a
        /// species has been registered.
        /// </summary>
        public static void TryBuild()
        {
            // The cheap flags are checked before the cached Resolve.
            if (!_dirty || _attempted || !Resolve()) return;

            var items = _allItems.GetValue(null) as IDictionary;
            // An empty item table means the game hasn't loaded its fish yet. Returning here
            // retries next frame without starting the timeout clock.
            if (items == null || items.Count == 0) return;
            if (InstanceFinder.NetworkManager == null) return;

            // Both timeouts, 10 s for templates and 15 s for the other plugin, count from the
            // first frame on which the tables and network manager exist.
            if (_firstTry <= 0f) _firstTry = Time.realtimeSinceStartup;

            // Wait for MoreFishAPI to finish its own wiring first.
            if (!MoreFishApiDone()) return;

            var template = FindTemplates(items);
            if (template == null)
            {
                // With no usable template, polling continues for 10 real seconds, then gives up
                // for good. OnBuilt is still raised, so listeners aren't left waiting.
                if (Time.realtimeSinceStartup - _firstTry > 10f)
                {
                    _attempted = true;
                    Plugin.Log.LogError("No ordinary fish found to use as a template, so no custom species were added.");
                    FishMonAPI.RaiseBuilt();
                }
                return;
            }

            // The flags are set before Build, so a throwing Build isn't retried every frame. The
            // finally raises OnBuilt after success, failure or an exception; after an exception
            // Succeeded stays false.
            _dirty = false;
            _attempted = true;

            try { Succeeded = Build(items, template); }
            catch (Exception e) { Plugin.Log.LogError($"Failed to add custom species: {e}"); }
            finally { FishMonAPI.RaiseBuilt(); }
        }

        private static bool MoreFishApiDone()
        {
            // No wait when that plugin isn't installed or has no instance. A missing injector type
            // or property, or any reflection error, also lets the build go ahead.
            if (!Chainloader.PluginInfos.TryGetValue(MoreFishGuid, out var info) || info.Instance == null)
                return true;
            try
            {
                var t = info.Instance.GetType().Assembly.GetType("MoreFishAPI.Injector");
                var p = t?.GetProperty("AlreadyBuilt", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (p == null) return true;
                // While the other injector reports not built, this waits until 15 s after
                // _firstTry. With _firstTry at 3.0, it returns false at 17.9 and true at 18.1.
                if (!(bool)p.GetValue(null)) return Time.realtimeSinceStartup - _firstTry > 15f;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Every ordinary fish in the game, and the default one we clone from: Cod by preference.
        /// </summary>
        private static Creature FindTemplates(IDictionary items)
        {
            // Refilled on each call and read afterwards by TemplateFor, so it reflects the last
            // template search.
            Candidates.Clear();
            foreach (DictionaryEntry e in items)
            {
                if (!(e.Value is Item item)) continue;
                // Skips items already mapped to a custom species.
                if (FromId(item.ID) != null) continue;
                var creature = item.GetComponent<Creature>();
                if (creature == null || creature.BossType != BossType.None) continue;
                if (creature.ExcludeFromJournal) continue;
                if (item.GetComponent<NetworkObject>() == null) continue;
                // A usable template needs some mesh, either a MeshFilter or a SkinnedMeshRenderer,
                // anywhere below it.
                if (item.GetComponentsInChildren<MeshFilter>(true).Length == 0
                    && item.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0) continue;
                // A copy made by MoreFishAPI, never the real fish.
                if (item.name.StartsWith("MoreFish_")) continue;
                // Keyed by the item's object name, case-insensitively. A later item with the same
                // name replaces an earlier one.
                Candidates[item.name] = creature;
            }
            if (Candidates.Count == 0) return null;

            var names = new List<string>(Candidates.Keys);
            names.Sort(string.CompareOrdinal);
            Plugin.Log.LogInfo("Templates for custom species: " + string.Join(", ", names));
            // Cod is preferred. Otherwise the first entry the dictionary yields is used, which is
            // not necessarily the first name in the sorted log line.
            if (Candidates.TryGetValue("Cod", out var cod)) return cod;
            foreach (var c in Candidates.Values) return c;
            return null;
        }

        private static Creature TemplateFor(SpeciesDef d, Creature fallback)
        {
            // Template is matched case-insensitively against candidate item names. An empty or
            // unknown Template falls back to the default with a warning.
            if (!string.IsNullOrEmpty(d.Template) && Candidates.TryGetValue(d.Template, out var c))
                return c;
            Plugin.Log.LogWarning($"Species '{d.Key}' asked for template '{d.Template}', which this game doesn't have. Using '{fallback.name}'.");
            return fallback;
        }

        /// <summary>
        /// An inactive root that survives scene loads, holding the species clones so they are
        /// never active themselves.
        /// </summary>
        private static GameObject _nursery;
        /// <summary>
        /// Created on first use and kept across scene loads. Since it is inactive, every clone and
        /// placeholder under it stays inactive in the hierarchy.
        /// </summary>
        private static GameObject Nursery()
        {
            if (_nursery == null)
            {
                _nursery = new GameObject("FishMon_SpeciesTemplates");
                UnityEngine.Object.DontDestroyOnLoad(_nursery);
                _nursery.SetActive(false);
            }
            return _nursery;
        }

        private static bool Build(IDictionary items, Creature fallback)
        {
            // Ordered sorts by key, so IdMap.Assign probes for free ids in the same sequence
            // everywhere. The same species set then yields the same ids.
            var defs = FishMonAPI.Ordered();
            if (defs.Count == 0) return false;

            var assigned = IdMap.Assign(defs, items);
            // Species that got no free id are absent from assigned and are skipped in the loop
            // below.
            if (assigned.Count == 0) return false;

            // The boolean asks FishNet to create the collection if it doesn't exist yet.
            var collection = InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, true);
            if (collection == null)
            {
                Plugin.Log.LogError("FishNet has no prefab collection for us, so custom species can't be spawned.");
                return false;
            }
            // We claim the whole collection, so an occupied one belongs to someone else.
            if (collection.GetObjectCount() > 0)
            {
                Plugin.Log.LogError($"FishNet collection {CollectionId} is already used by something else, so custom species were not added.");
                return false;
            }

            var built = new Dictionary<byte, GameObject>();
            var names = new List<string>();
            foreach (var d in defs)
            {
                if (!assigned.TryGetValue(d.Key, out var id)) continue;
                var basis = TemplateFor(d, fallback);
                // Instantiated straight under the inactive holder, so the copy never becomes
                // active.
                var clone = UnityEngine.Object.Instantiate(basis.gameObject, Nursery().transform);
                clone.name = "FishMon_" + d.Key;

                var item = clone.GetComponent<Item>();
                var creature = clone.GetComponent<Creature>();
                _itemId.SetValue(item, id);
                if (_itemWorth != null) _itemWorth.SetValue(item, d.Worth);
                // The clone is hidden from the journal when the species opts out or the config
                // setting is off.
                if (_excludeFromJournal != null) _excludeFromJournal.SetValue(creature, !d.InJournal || !Plugin.CustomFishInJournal.Value);

                Looks.Apply(clone, d, basis, _itemMesh, _dripMesh);
                ApplyBehaviour(clone, d, creature, basis);

                // A stage that fails to prepare only loses its own visual. The species is still
                // built.
                if (d.Evolutions != null)
                    foreach (var evo in d.Evolutions)
                        if (evo?.Prefab != null)
                            try { evo.Visual = Looks.PrepareStage(evo, d, basis, Nursery().transform); }
                            catch (Exception e) { Plugin.Log.LogWarning($"Species '{d.Key}': couldn't prepare the {evo.Name} model: {e.Message}"); }

                // Only a clone with a NetworkObject can go into the collection.
                if (clone.GetComponent<NetworkObject>() == null)
                {
                    // The clone is dropped because it could not be given a FishNet slot. Its id
                    // stays unused, and that slot later gets a placeholder.
                    UnityEngine.Object.Destroy(clone);
                    continue;
                }

                built[id] = clone;
                d.RuntimeItemId = id;
                names.Add($"{d.Key}={id} on {basis.name}");
            }
            if (built.Count == 0) return false;

            // On failure the collection is emptied and the whole holder destroyed, taking clones,
            // stage visuals and placeholders with it. Nothing is published.
            if (!SeedCollection(collection, built))
            {
                collection.Clear();
                UnityEngine.Object.Destroy(_nursery);
                Plugin.Log.LogError("Custom species weren't added: they couldn't be registered safely for multiplayer.");
                return false;
            }
            // Publish runs only after every slot is verified, so the game can't reference a fish
            // FishNet couldn't spawn.
            Publish(items, built, defs, assigned);

            Plugin.Log.LogInfo($"Added {built.Count} custom species: {string.Join(", ", names)}");
            // The checksum covers every assigned id, including species dropped above for lacking a
            // NetworkObject.
            Plugin.Log.LogInfo($"Species checksum {IdMap.Checksum(assigned)}. Everyone in a lobby must show the same one, or fish won't match.");
            return true;
        }

        /// <summary>
        /// Fills one prefab slot for every id in the custom range, so each slot's position
        /// matches its item id.
        /// </summary>
        private static bool SeedCollection(PrefabObjects collection, Dictionary<byte, GameObject> built)
        {
            // Slot i holds item id Lowest + i; for example id 130 goes in slot 2. So a slot's
            // PrefabId plus Lowest gives back its item id.
            var list = new List<NetworkObject>(IdMap.Slots);
            for (var i = 0; i < IdMap.Slots; i++)
            {
                var id = (byte)(IdMap.Lowest + i);
                if (built.TryGetValue(id, out var clone))
                    list.Add(clone.GetComponent<NetworkObject>());
                else
                {
                    // Under the inactive nursery, so it is never enabled.
                    var hole = new GameObject("FishMon_Unused_" + id);
                    hole.transform.SetParent(Nursery().transform, false);
                    list.Add(hole.AddComponent<NetworkObject>());
                }
            }

            collection.AddObjects(list, false, true);

            for (var i = 0; i < list.Count; i++)
            {
                // Each object must report this collection and a PrefabId equal to its list index.
                // A single mismatch fails the whole build.
                if (list[i] == null || list[i].SpawnableCollectionId != CollectionId || list[i].PrefabId != i)
                {
                    Plugin.Log.LogError($"FishNet didn't take slot {i}, so custom species aren't safe to spawn.");
                    return false;
                }
            }
            return true;
        }

        private static void Publish(IDictionary items, Dictionary<byte, GameObject> built, List<SpeciesDef> ordered, Dictionary<string, byte> assigned)
        {
            // The id and name indexes are optional. When their fields weren't found, these stay
            // null and are skipped.
            var idIndex = _idToSpawnable?.GetValue(null) as IDictionary;
            var nameIndex = _nameToSpawnable?.GetValue(null) as IDictionary;
            var creatures = _allCreatures.GetValue(null) as IList;

            foreach (var d in ordered)
            {
                if (!assigned.TryGetValue(d.Key, out var id)) continue;
                // Species skipped here never get Live set or a ById entry.
                if (!built.TryGetValue(id, out var clone)) continue; // no FishNet slot, so the game must never try to spawn it

                var item = clone.GetComponent<Item>();
                var creature = clone.GetComponent<Creature>();

                // This can't replace a game item, because IdMap.Assign only picks ids missing from
                // this same table.
                items[id] = item;
                // Existing index entries are kept. Only absent keys are added.
                if (idIndex != null && !idIndex.Contains(id)) idIndex[id] = item;

                // For example "Sun Gill" becomes "fishmon_sungill". Keys that differ only by
                // spaces or case share a name, and only the first keeps the entry.
                var key = "fishmon_" + d.Key.Replace(" ", "").ToLowerInvariant();
                if (nameIndex != null && !nameIndex.Contains(key)) nameIndex[key] = item;

                // Same two conditions as the journal flag set in Build, plus a guard against
                // adding a creature twice.
                if (d.InJournal && Plugin.CustomFishInJournal.Value && creatures != null && !creatures.Contains(creature))
                    creatures.Add(creature);

                // Live lets ForceNextCatch accept the species, and ById lets FromItem and FromId
                // find it.
                d.Live = true;
                ById[id] = d;
            }

            // Bait weights are injected after every species is live.
            BaitTables.Inject(ordered, _allBaits);
        }

        // ---------------------------------------------------- behaviour

        private static void SetFloat(object target, string field, float v)
        {
            // A negative value means keep the template's value. The field is looked up on the
            // target's runtime type, and a missing field is ignored.
            if (v < 0f || target == null) return;
            AccessTools.Field(target.GetType(), field)?.SetValue(target, v);
        }

        private static void SetInt(object target, string field, int v)
        {
            if (v < 0 || target == null) return;
            AccessTools.Field(target.GetType(), field)?.SetValue(target, v);
        }

        private static void ApplyBehaviour(GameObject clone, SpeciesDef d, Creature creature, Creature basis)
        {
            // Clear the item's skin preset, so the mesh keeps what was made for it.
            if (!d.KeepTemplateSkin)
            {
                // Without this, the item's skin preset would keep the template's look instead of
                // the species mesh.
                var skin = AccessTools.Field(typeof(Item), "_skinPreset");
                skin?.SetValue(clone.GetComponent<Item>(), null);
            }

            SetInt(creature, "_maxHp", d.Health);
            SetInt(creature, "_fullnessToRestore", d.FoodValue);
            SetInt(creature, "_hpToRestore", d.HealValue);
            // A null Endangered keeps the template's flag.
            if (d.Endangered.HasValue)
                AccessTools.Field(typeof(Creature), "_isEndangered")?.SetValue(creature, d.Endangered.Value);

            var fish = clone.GetComponent<Fish>();
            if (fish != null)
            {
                var pull = AccessTools.Field(typeof(Fish), "_towardsWaterForce");
                // A WaterPull of 1 leaves the pull unchanged, and a negative value is applied as
                // 0. For example, 20 with WaterPull 0.5 becomes 10.
                if (pull != null && !Mathf.Approximately(d.WaterPull, 1f))
                {
                    var was = (float)pull.GetValue(fish);
                    pull.SetValue(fish, was * Mathf.Max(0f, d.WaterPull));
                    Plugin.Log.LogInfo($"Species '{d.Key}': pull towards the water {was:0.##} -> {was * d.WaterPull:0.##}.");
                }
            }

            var hostile = clone.GetComponent<AttackingFish>();
            // Hostile true can't add attacking behaviour, only warn. A null Hostile leaves the
            // template as it is.
            if (d.Hostile == true && hostile == null)
                Plugin.Log.LogWarning($"Species '{d.Key}' wants to be hostile, but '{basis.name}' doesn't attack. Pick a hostile template instead.");
            if (d.Hostile == false && hostile != null)
            {
                // Hostile false zeroes the attack forces and sets the damage interval to 999999
                // seconds. The component stays, but it no longer pushes or hurts.
                SetFloat(hostile, "_towardsPlayerForce", 0f);
                SetFloat(hostile, "_airTowardsPlayerForce", 0f);
                SetFloat(hostile, "_underwaterAttackForceMulti", 0f);
                AccessTools.Field(typeof(AttackingFish), "_timeBetweenDamage")?.SetValue(hostile, 999999f);
            }
        }
    }
}
