/*
 * Runs one summoned FishMon as a scene object with a per-frame state machine. Spawn creates the
 * object, and Init builds a scaled mesh copy of the species' prefab under a Body pivot, picks a
 * layer the camera draws and sets it on the ground or water surface. Each Update runs the ability
 * ticks and picks a target through UpdateTarget: an order first, then the boss, then the nearest
 * hostile wild creature. It then advances one state: Follow walks or roams near the player, Engage
 * holds a spot by the target and starts leaps, Lunge flies an arc that ends in Impact, and Recover
 * arcs back out. Impact turns battle-formula damage into real HP loss and applies spread hits,
 * status, drain and trickled exp. The arc fields are shared by lunges, hop-backs and knockbacks,
 * so each of them sets all five before switching to Lunge or Recover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HowToFishMon.Api;
using UnityEngine;

namespace HowToFishMon
{
    // A living companion: a visual copy of the species' model that follows the player
    // (swimming when the player is in water) and, when a boss or hostile creature is nearby, LEAPS
    // at it, impacts, and hops back. Damage comes from the battle formula, then scales into the
    // target's real HP. Kills are rewarded with exp.
    //
    // Four states: Follow, Engage, Lunge (arc toward the foe) and Recover (arc back — also used
    // after being hit).
    public partial class Companion : MonoBehaviour
    {
        /// <summary>
        /// Spot pinned by OrderStay; DoFollow walks back to it while Staying instead of tracking
        /// the player.
        /// </summary>
        private Vector3 _stayPos;
        /// <summary>
        /// Current behaviour state. StateByte exposes it as a raw byte, and the LungeState and
        /// RecoverState constants in the other part use the same numbers.
        /// </summary>
        private State _state;
        /// <summary>
        /// Child pivot that AnimateBody tilts and wobbles; the root object carries position and
        /// yaw, so body sway never changes the heading.
        /// </summary>
        private Transform _body;
        private TrailRenderer _trail;
        /// <summary>
        /// Heading in degrees. FaceYaw eases it and writes it to the root rotation, so it is the
        /// single source of the companion's facing.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Advances only while MoveFlat is actually moving and drives the hopping bob on land, so a
        /// companion at rest stops bouncing.
        /// </summary>
        private float _hopPhase;
        /// <summary>
        /// Set by SurfaceY on every MoveFlat and teleport. It chooses between the swim and hop
        /// animation and decides whether splash sounds play.
        /// </summary>
        private bool _inWater;
        /// <summary>
        /// Wrapper for the current foe, either a boss or a wild creature. It is null while only
        /// following, and most combat code returns early on null.
        /// </summary>
        private BossMon _boss;
        /// <summary>
        /// Chosen when a leap starts and used when that lunge lands in Impact or PvpImpact.
        /// </summary>
        private Move _pendingMove;
        private List<Move> _moves;
        /// <summary>
        /// Fractional exp not yet paid. Impact and HitSpread add fractions, and Impact pays out
        /// only the whole part, keeping the remainder.
        /// </summary>
        private float _expCarry;
        /// <summary>
        /// Arc start point, set by LeapAt, by the hop-back and by knockbacks.
        /// </summary>
        private Vector3 _p0;
        /// <summary>
        /// Arc end point. For a lunge it is the impact point inside the target.
        /// </summary>
        private Vector3 _p1;
        /// <summary>
        /// Arc progress from 0 to 1. It can run past 1 for one frame, and DoArc clamps it.
        /// </summary>
        private float _arcT;
        /// <summary>
        /// Arc duration in seconds; progress advances by dt divided by this each frame.
        /// </summary>
        private float _arcDur;
        /// <summary>
        /// Peak height of the arc above the straight line between the two points.
        /// </summary>
        private float _arcHeight;
        /// <summary>
        /// Counts down so FindTarget rescans all items for wild foes at most every half second.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Last wild foe found. FindTarget keeps it while it stays hostile and within 1.5x the
        /// aggro range, so the companion does not flip between creatures every scan.
        /// </summary>
        private Creature _wildTarget;
        /// <summary>
        /// Stops UpdateTarget from paying the kill reward for one wild target more than once; reset
        /// whenever a new target is picked.
        /// </summary>
        private bool _wildKillRewarded;
        /// <summary>
        /// Current wander destination around the player, used only while roaming.
        /// </summary>
        private Vector3 _roamGoal;
        private bool _hasRoamGoal;
        /// <summary>
        /// Seconds left to idle at a reached roam goal. It only counts down while within 0.5 of the
        /// goal.
        /// </summary>
        private float _roamIdle;
        /// <summary>
        /// Static, so it is shared by every companion: only the first Impact or PvpImpact exception
        /// is logged.
        /// </summary>
        private static bool _impactErrorLogged;
        /// <summary>
        /// Radius around the main target in which other hostile creatures are caught by spread
        /// moves.
        /// </summary>
        private const float SpreadRadius = 5f;
        private const int MaxSpreadTargets = 8;
        /// <summary>
        /// Last status condition sent over the network; TickStatus sends again only when it
        /// changes.
        /// </summary>
        private StatusCond _lastStatus;
        /// <summary>
        /// Time when the next sleep "Zzz" float may appear, which spaces them 1.5 s apart.
        /// </summary>
        private float _zzzAt;
        /// <summary>
        /// Horizontal radius of the current foe. Engage spacing, the lunge aim point, the hop-back
        /// distance and both attack range checks are measured from the foe's edge using it.
        /// </summary>
        private float _bossRadius = 2f;
        /// <summary>
        /// Seconds until the next leap may start. It is set when a target is picked, after each
        /// Recover and on a paralysis skip.
        /// </summary>
        private float _attackCooldown = 1f;
        /// <summary>
        /// Seconds until the foe's next counterattack, counted down only while the companion is in
        /// a fighting state.
        /// </summary>
        private float _bossAttackTimer = 3f;
        private float _leftoversTimer = Items.LeftoversEvery;

        /// <summary>
        /// Order matters: StateByte casts this enum to a byte, and the other part's constants match
        /// Lunge at 2 and Recover at 3.
        /// </summary>
        private enum State
        {
            Follow,
            Engage,
            Lunge,
            Recover,
        }

        public FishMon Mon { get; private set; }
        // Half the body height; the lunge AI and the float texts use it as the body's size
        public float HalfHeight { get; private set; } = 0.3f;
        /// <summary>
        /// True in every state but Follow, and for the whole of a PvP battle; TickTreasure does not
        /// dig while it is set.
        /// </summary>
        public bool Engaged => _state != State.Follow || _pvp;
        public BossMon Target => _boss;
        public bool InWater => _inWater;
        public byte StateByte => (byte)_state;

        /// <summary>
        /// Falls back from the player's Transform property to its Rigidbody and then to the
        /// component's own transform. Returns the origin for a missing player.
        /// </summary>
        public static Vector3 PlayerPos(Player p)
        {
            if (!p) return Vector3.zero;
            if (p.Transform) return p.Transform.position;
            if (p.Rigidbody) return p.Rigidbody.position;
            return p.transform.position;
        }

        // Yaw along the look direction (camera), else the player's own rotation
        public static float PlayerYaw(Player p)
        {
            if (!p) return 0f;
            // The camera object's yaw comes first; CurPlayerRot is used only when there is no
            // camera object.
            if (p.CamObject) return p.CamObject.eulerAngles.y;
            return p.CurPlayerRot.eulerAngles.y;
        }

        // Ground-plane heading from a pure yaw
        public static Vector3 PlayerForward(Player p)
        {
            // Because only yaw is used, camera pitch never tilts the heading, so the result stays
            // level and unit length.
            return Quaternion.Euler(0f, PlayerYaw(p), 0f) * Vector3.forward;
        }

        public Creature OrderedTarget { get; private set; }
        public bool Staying { get; private set; }

        /// <summary>
        /// Clearing _wildTarget keeps FindTarget from holding on to the old wild foe. Dropping
        /// Engage back to Follow lets UpdateTarget re-enter Engage with the new target next frame,
        /// while a lunge or recover already in the air still finishes.
        /// </summary>
        public void OrderAttack(Creature c)
        {
            OrderedTarget = c;
            _wildTarget = null;
            if (_state == State.Engage) _state = State.Follow;
        }
        /// <summary>
        /// Pins the current position and clears any order. While Staying, FindTarget returns null
        /// unless a later order is given, so the companion picks no boss or wild foe on its own.
        /// </summary>
        public void OrderStay()
        {
            Staying = true;
            _stayPos = transform.position;
            OrderedTarget = null;
        }
        /// <summary>
        /// Leaves the stay position as it is; it is only read while Staying.
        /// </summary>
        public void OrderFollow()
        {
            Staying = false;
            OrderedTarget = null;
        }

        // Let a pet carry another's orders, so it comes back doing what it was doing
        public void CopyOrdersFrom(Companion other)
        {
            if (!other) return;
            OrderedTarget = other.OrderedTarget;
            Staying = other.Staying;
            _stayPos = other._stayPos;
        }

        /// <summary>
        /// Init runs right away, so the returned companion already has its model, position and
        /// moves.
        /// </summary>
        public static Companion Spawn(FishMon mon, Vector3 nearPos)
        {
            var go = new GameObject("FishMon_" + mon.DisplayName);
            var c = go.AddComponent<Companion>();
            c.Init(mon, nearPos);
            return c;
        }

        private void Init(FishMon mon, Vector3 pos)
        {
            // Moves are cached here; RefreshMoves or BeginPvp must be called when the mon's
            // moveset changes.
            Mon = mon;
            _moves = mon.GetMoves();

            // Visual pivot: body leans/bobs here, hop arc on the root
            _body = new GameObject("Body").transform;
            _body.SetParent(transform, false);

            // The model is built before the layer pass below, so that pass moves every copied mesh
            // onto the chosen layer.
            BuildModel(mon, _body, out float half, out int parts, out int prefabLayer);
            HalfHeight = half;
            // Every child goes on a layer the camera actually renders
            int layer = PickVisibleLayer(prefabLayer);
            // This runs before the trail and aura are added, which is why the trail's layer is set
            // on its own further down.
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            // The model is centred on the pivot, so lifting the root by HalfHeight rests its
            // bottom on the ground or just under the water surface.
            transform.position = new Vector3(pos.x, SurfaceY(pos, out _inWater) + HalfHeight, pos.z);
            // Starts facing the same way as the local player, or north when there is none.
            _yaw = Player.LocalPlayer ? PlayerYaw(Player.LocalPlayer) : 0f;
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            Companion.Effects(transform.position, "Poof", true);

            // Trail width follows body size with a floor of 0.15: a HalfHeight of 0.5 gives 0.6.
            _trail = Fx.AddTrail(gameObject, TypeChart.ColorOf(mon.Type1), Mathf.Max(0.15f, HalfHeight * 1.2f));
            if (_trail) _trail.gameObject.layer = layer;

            // Stage 2 and above get the point light; base forms and first evolutions do not.
            if (mon.Stage >= 2)
            {
                // Evolved forms get a visible aura
                var auraGo = new GameObject("Aura");
                auraGo.transform.SetParent(transform, false);
                auraGo.transform.localPosition = Vector3.up * HalfHeight;
                var auraLight = auraGo.AddComponent<Light>();
                auraLight.type = LightType.Point;
                auraLight.color = TypeChart.ColorOf(mon.Type1);
                // Light reach grows with size: a HalfHeight of 0.5 gives a range of 4.
                auraLight.range = 2.5f + HalfHeight * 3f;
                auraLight.intensity = 1.5f;
                auraLight.shadows = LightShadows.None;
            }
            // Logs whether real meshes or the capsule were used, plus the layer and the requested
            // and final positions.
            Plugin.Log.LogInfo(
                $"Sent out {mon.DisplayName} ({mon.SpeciesName}, id {mon.SpeciesId}): " +
                (parts > 0 ? parts + " model parts" : "stand-in capsule") +
                $", layer {layer} ({LayerMask.LayerToName(layer)}), halfHeight {HalfHeight:0.00}, at {transform.position}, " +
                $"inWater {_inWater}, requested {pos}");
        }

        public void RefreshMoves()
            => _moves = Mon.GetMoves();

        /// <summary>
        /// Plays the poof and splash only when asked. Destroy takes effect at the end of the frame,
        /// so this Update may still finish.
        /// </summary>
        public void Despawn(bool effects = true)
        {
            if (effects) Companion.Effects(transform.position, "Poof", true);
            Destroy(gameObject);
        }

        // Visual copy of the species' model: the current stage's own visual if it has one,
        // otherwise the base item's prefab. A capsule in the type's colour stands in when
        // nothing could be copied.
        internal static void BuildModel(FishMon mon, Transform parent,
            out float halfHeight, out int parts, out int prefabLayer)
        {
            // A separate Model child takes the scale and re-centring, so the Body pivot keeps unit
            // scale for AnimateBody.
            var model = new GameObject("Model").transform;
            model.SetParent(parent, false);

            bool copied = false;
            parts = 0;
            prefabLayer = -1;
            try
            {
                // The current stage's own visual is preferred; only when there is none are the
                // base item prefab's meshes copied.
                GameObject prefab = StageVisual(mon);
                parts = prefab
                    ? CopyVisualTree(prefab, mon.Shiny, model, out prefabLayer)
                    : CopyPrefabVisuals(mon.SpeciesId, mon.Shiny, model, out prefabLayer);
                // Zero copied meshes counts as failure, the same as an exception, and brings in
                // the capsule.
                copied = parts > 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't copy fish model, using a stand-in: " + e.Message);
            }

            if (!copied)
            {
                // The collider is removed so the capsule has no physics presence. It is rotated
                // 90° on x so its long axis lies along forward.
                var capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                UnityEngine.Object.Destroy(capsule.GetComponent<Collider>());
                capsule.transform.SetParent(model, false);
                capsule.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                capsule.transform.localScale = new Vector3(0.35f, 0.4f, 0.3f);
                capsule.GetComponent<Renderer>().material.color = TypeChart.ColorOf(mon.Type1);
            }

            // Measure the extent of every visible mesh, so one odd prefab can't come out far too
            // small or too large
            var bounds = LocalBounds(model);
            // Uses the largest dimension as the length. The 0.05 floor keeps the division below
            // from blowing up on an empty or flat mesh.
            float length = Mathf.Max(0.05f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            // Overall length grows a little per level and per evolution stage
            float target = Mathf.Clamp(length * 1.6f, 0.8f, 3.2f) *
                Mathf.Max(0.1f, Plugin.CompanionScale.Value)
                * (1f + mon.Level / 250f)
                * (1f + 0.3f * mon.Stage);
            float scale = target / length;
            model.localScale = Vector3.one * scale;
            // Sit the model's center on the body pivot
            model.localPosition = -bounds.center * scale;
            // Floored at 0.15 so a very flat model still sits slightly above the ground.
            halfHeight = Mathf.Max(0.15f, bounds.extents.y * scale);
        }

        // The prefab for the current stage (what the mon actually looks like), null at base.
        internal static GameObject StageVisual(FishMon mon)
        {
            var evos = FishMonAPI.FromId(mon.SpeciesId)?.Evolutions;
            if (evos == null) return null;
            // Clamping to the array length keeps a stage past the last listed evolution from
            // indexing out of range.
            for (int i = Mathf.Min(mon.Stage, evos.Length) - 1; i >= 0; i--)
            {
                var prefab = evos[i]?.Visual;
                if (prefab) return prefab;
            }
            return null;
        }

        // Copy every visible mesh under a prefab (skinned and not) into `model`'s local space and
        // report the layer of the first one. Returns the count.
        internal static int CopyVisualTree(GameObject root, bool shiny, Transform model, out int layer)
        {
            layer = -1;
            int copied = 0;
            // Includes renderers on inactive objects; only disabled renderer components are
            // skipped here.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                // Skinned meshes are copied as static MeshRenderers from their shared mesh, so
                // they show their rest pose without bones.
                Mesh mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) continue;

                var go = new GameObject(r.name);
                go.transform.SetParent(model, false);

                // Maps the renderer into the root's local space, so the prefab root's own
                // placement and scale are dropped. Position, rotation and scale are then read back
                // out of this matrix.
                var m = root.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                go.transform.localPosition = m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;

                if (shiny)
                {
                    // Reading materials makes per-renderer material instances, so setting the
                    // property changes only this copy and not the prefab's shared materials.
                    var mats = mr.materials;
                    foreach (var mat in mats)
                        if (mat.HasProperty("_Rainbow_Skin"))
                            mat.SetFloat("_Rainbow_Skin", 1f);
                    // The edited array is assigned back so the instances are the ones used for
                    // rendering.
                    mr.materials = mats;
                }

                // Records the layer of the first copied renderer, to be preferred later by
                // PickVisibleLayer.
                if (layer < 0) layer = r.gameObject.layer;
                copied++;
            }
            return copied;
        }

        // Copy the base species' meshes under the item prefab into `model`, leaving out the
        // in-hand holder and hand models, honouring the shiny toggles and using the drip mesh
        // for shinies. Returns how many meshes were copied.
        internal static int CopyPrefabVisuals(byte speciesId, bool shiny, Transform model, out int layer)
        {
            layer = -1;
            // The species id doubles as an item id here; without an item the caller falls back to
            // the capsule.
            var item = GameInfo.IDToItem(speciesId);
            if (!item)
            {
                Plugin.Log.LogWarning($"No prefab found for item id {speciesId}");
                return 0;
            }

            var root = item.transform;
            // Harmony's Traverse reads the item's private fields by name. Each Value is
            // null-propagated, so a field that reads as null leaves that part without exclusion.
            var traverse = Traverse.Create(item);
            Transform enableShiny = traverse.Field<GameObject>("_enableOnShiny").Value?.transform;
            Transform disableShiny = traverse.Field<GameObject>("_disableOnShiny").Value?.transform;
            Transform holder = traverse.Field<GameObject>("_inHandHolder").Value?.transform;
            Transform handRight = traverse.Field<Transform>("_handModelRight").Value;
            Transform handLeft = traverse.Field<Transform>("_handModelLeft").Value;
            Mesh mainMesh = traverse.Field<Mesh>("_mesh").Value;
            Mesh dripMesh = traverse.Field<Mesh>("_dripMesh").Value;

            // Max-detail (LOD0) renderers only: the lower-detail meshes nest under the same prefab
            var toSkip = new HashSet<Renderer>();
            // Collects every renderer listed in LOD levels 1 and up; LOD0 and renderers outside
            // any LODGroup are kept.
            foreach (var g in item.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = g.GetLODs();
                for (int li = 1; li < lods.Length; li++)
                    foreach (var lr in lods[li].renderers)
                        if (lr) toSkip.Add(lr);
            }

            // A null root excludes nothing; otherwise the transform itself and all of its
            // descendants are excluded.
            bool Excluded(Transform t, Transform excludedRoot)
                => excludedRoot && (t == excludedRoot || t.IsChildOf(excludedRoot));
            // Active only when every ancestor (up to the root) is active-in-prefab, except the
            // shiny holders (they're left inactive in the prefab and activated at runtime)
            bool ActiveInPrefab(Transform t)
            {
                // Climbs from the renderer up to and including the item root, and stops once it
                // passes the root.
                for (var cur = t; cur && cur != root.parent; cur = cur.parent)
                {
                    if (!cur.gameObject.activeSelf && cur != enableShiny && cur != disableShiny)
                        return false;
                }
                return true;
            }

            int copied = 0;
            foreach (var r in item.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled || toSkip.Contains(r)) continue;
                Mesh mesh = null;
                if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
                else if (r is MeshRenderer) mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh) continue;

                var t = r.transform;
                // Holder and hand models are always left out, whether or not the mon is shiny.
                if (Excluded(t, holder) || Excluded(t, handRight) || Excluded(t, handLeft)) continue;
                // A shiny mon drops the parts meant to vanish on shiny; a normal one drops the
                // parts that only appear on shiny.
                if (shiny ? Excluded(t, disableShiny) : Excluded(t, enableShiny)) continue;
                if (!ActiveInPrefab(t)) continue;

                // Dripping version of the main mesh for shinies
                if (shiny && dripMesh && mesh == mainMesh)
                    mesh = dripMesh;

                var go = new GameObject(r.name);
                go.transform.SetParent(model, false);

                // Same root-relative mapping as in CopyVisualTree, so both copy paths place meshes
                // the same way under the model.
                var m = root.worldToLocalMatrix * t.localToWorldMatrix;
                go.transform.localPosition = m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;

                if (layer < 0) layer = r.gameObject.layer;
                copied++;
            }
            return copied;
        }

        // Bounds of every mesh under `model` in its local space, measured from each mesh's bounds
        // corners. Falls back to a small box if there are no meshes.
        internal static Bounds LocalBounds(Transform model)
        {
            // Starts empty and grows point by point, so the first corner seen seeds the box and an
            // unset Bounds at the origin never skews it.
            bool any = false;
            var b = new Bounds();
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
            {
                if (!mf.sharedMesh) continue;
                var lb = mf.sharedMesh.bounds;
                // For direct children, local position, rotation and scale give the mesh-to-model
                // matrix.
                var local = Matrix4x4.TRS(mf.transform.localPosition, mf.transform.localRotation, mf.transform.localScale);
                // Deeper descendants go through world space instead, so any nested parent
                // transforms are included.
                if (mf.transform.parent != model) local = model.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // The three low bits of i pick the sign per axis; i = 5 (binary 101) gives the
                // corner (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = local.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // The fallback box is 0.5 on each side, so its extents are 0.25.
            return any ? b : new Bounds(Vector3.zero, Vector3.one * 0.5f);
        }

        // The companion has to render on a layer the player's camera actually draws: the prefab's
        // own layer if the camera draws it, else Default, else the first layer the camera renders.
        internal static int PickVisibleLayer(int preferred)
        {
            var p = Player.LocalPlayer;
            var cam = p && p.CurCam ? p.CurCam : Camera.main;
            // With no camera at all, the preferred layer is used, or Default when none was found
            // (-1).
            if (!cam) return Mathf.Max(preferred, 0);
            int mask = cam.cullingMask;
            // Tests the layer's bit in the culling mask; layer 8, for example, is drawn when the
            // mask contains 1 << 8 = 256.
            if (preferred >= 0 && (mask & (1 << preferred)) != 0) return preferred;
            if ((mask & 1) != 0) return 0;
            // Returns the lowest layer the camera draws; a mask of zero falls through to Default.
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        // Topmost ground below/around us, else the water surface, else the player's height.
        // `water` tells whether the water surface is above the ground there.
        private static float SurfaceY(Vector3 pos, out bool water)
        {
            // -10000 marks "no water" and -9999 is the threshold tested below. If reading the
            // water height throws, the marker stays.
            float waterY = -10000f;
            try { waterY = WaterManager.WaterHeight; } catch { }

            float best = -10000f;
            bool hit = false;
            // Casts from 25 above the point, 120 units down, so ground up to 25 above and 95 below
            // is found.
            var origin = new Vector3(pos.x, pos.y + 25f, pos.z);
            if (Physics.Raycast(origin, Vector3.down, out var rh, 120f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            {
                best = rh.point.y;
                hit = true;
            }
            else
            {
                // Runs only when the level layer missed. It takes the highest hit on other layers.
                float top = -10000f;
                // Everything except the Ignore Raycast layer
                foreach (var h in Physics.RaycastAll(origin, Vector3.down, 120f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    // Skips the player's own colliders and loose physics objects, so the companion
                    // does not stand on the player or on things that move.
                    if (h.collider.GetComponentInParent<Player>()) continue;
                    if (h.rigidbody && !h.rigidbody.isKinematic) continue;
                    if (h.point.y > top) top = h.point.y;
                }
                if (top > -9999f) { best = top; hit = true; }
            }

            if (!hit)
            {
                // With no ground hit but known water, the body sits 0.1 below the surface and
                // counts as swimming.
                if (waterY > -9999f) { water = true; return waterY - 0.1f; }
                water = false;
                var p = Player.LocalPlayer;
                // With neither ground nor water, it keeps the player's height, or the queried
                // height when there is no player.
                return p ? PlayerPos(p).y : pos.y;
            }

            // Water counts only when its surface is above the ground at that spot; shallow ground
            // above the water line stays dry.
            water = waterY > best;
            return water ? waterY - 0.1f : best;
        }

        /// <summary>
        /// Audio and VFX failures are caught and ignored, so a missing clip or effect never stops
        /// movement.
        /// </summary>
        private static void Effects(Vector3 pos, string sound, bool splash)
        {
            try { AudioManager.PlayClipAt(sound, pos, true, AudioDistance.Medium, 0.5f, 0.1f); } catch { }
            if (splash)
            {
                try { VFXManager.Play("WaterSplash", pos, Vector3.zero); } catch { }
            }
        }

        /// <summary>
        /// Order matters. The Guard tick may issue an order that UpdateTarget picks up in the same
        /// frame. When TickStatus reports a faint, nothing else runs. Counterattacks run even while
        /// the mon is stuck, so a sleeping companion can still be hit.
        /// </summary>
        private void Update()
        {
            var player = Player.LocalPlayer;
            if (!player || Mon == null) return;
            float dt = Time.deltaTime;
            // A zero or negative delta, as when the game is paused, skips the whole frame.
            if (dt <= 0f) return;

            // During PvP none of the normal targeting, abilities or followers run; UpdatePvp
            // drives everything.
            if (_pvp)
            {
                UpdatePvp(dt);
                return;
            }

            TickGuard(player);
            UpdateTarget(player);
            TickMedic(player, dt);
            TickTreasure(player, dt);
            if (TickStatus()) return;
            TickItem(dt);

            // Asleep or frozen: no walking and no new attacks, but a jump already in the air lands
            bool stuck = Statuses.CantAct(Mon.Status) && (_state == State.Follow || _state == State.Engage);
            if (!stuck)
            {
                switch (_state)
                {
                    case State.Follow: DoFollow(player, dt); break;
                    case State.Engage: DoEngage(dt); break;
                    case State.Lunge: DoArc(dt, true); break;
                    case State.Recover: DoArc(dt, false); break;
                }
            }

            // The foe only fights back while the companion is in a fighting state; following is
            // never interrupted by counterattacks.
            if (_state == State.Engage || _state == State.Lunge || _state == State.Recover)
                BossCounterAttack(dt);
            AnimateBody(dt);
        }

        /// <summary>
        /// Only live crabs and attacking fish count. Birds and any boss type are excluded, and
        /// bosses are found separately.
        /// </summary>
        private static bool IsHostile(Creature c)
        {
            return c && !c.IsDead && !c.IsDestroying && !c.Bird && c.BossType == BossType.None
                && (c is Crab || c is AttackingFish);
        }

        /// <summary>
        /// Broader than IsHostile: any live creature that nobody holds can be ordered as a target,
        /// bosses and harmless ones included.
        /// </summary>
        private static bool IsValidOrder(Creature c)
        {
            return c && !c.IsDead && !c.IsDestroying && !c.Holder;
        }

        // Ordered target first, then the boss in range, then the nearest hostile wild creature
        private Creature FindTarget(Player player)
        {
            var pos = PlayerPos(player);
            if (OrderedTarget)
            {
                // Distance is measured from the player, not the companion. An order more than 120
                // units away, or one that is no longer valid, is dropped for good.
                if (IsValidOrder(OrderedTarget) && Vector3.Distance(pos, OrderedTarget.transform.position) <= 120f)
                    return OrderedTarget;
                OrderedTarget = null;
            }
            // While staying, only explicit orders lead to a fight.
            if (Staying) return null;

            var boss = BossManager.Boss;
            // The boss wins over wild creatures but is skipped while it is immortal or farther
            // than the aggro range from the player.
            if (boss && !boss.IsDead && !boss.IsDestroying && !BossManager.IsImmortal
                && Vector3.Distance(pos, boss.transform.position) <= Plugin.AggroRange.Value)
                return boss;

            if (!Plugin.FightWildCreatures.Value) return null;
            float range = Plugin.WildAggroRange.Value;
            // Keeps the current wild foe up to 1.5x the range, so one that drifts a little out of
            // range is still chased.
            if (IsHostile(_wildTarget) && Vector3.Distance(pos, _wildTarget.transform.position) <= range * 1.5f)
                return _wildTarget;

            // The scan timer only counts down when the code gets this far, so it is not consumed
            // while a boss or order is in play.
            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f) return null;
            _scanTimer = 0.5f;

            Creature best = null;
            // Starting from the range means only creatures strictly inside it are picked;
            // creatures hooked on a rod or held are skipped.
            float bestDist = range;
            foreach (var item in ItemManager.Items.Values)
            {
                var c = item ? item.Creature : null;
                if (!IsHostile(c) || c.AttachedRod || c.Holder) continue;
                float d = Vector3.Distance(pos, c.transform.position);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            // An empty scan also clears the remembered wild foe.
            _wildTarget = best;
            return best;
        }

        /// <summary>
        /// Runs every frame after FindTarget. It pays wild kill rewards, drops a lost target, sets
        /// up a new one, and moves Follow into Engage.
        /// </summary>
        private void UpdateTarget(Player player)
        {
            // A wild creature we were fighting died: pay out its exp once
            if (_boss != null && !_boss.IsBoss && _boss.Creature && _boss.Creature.IsDead && !_wildKillRewarded)
            {
                _wildKillRewarded = true;
                // Half the foe's full exp, rounded, at least 1: a FullExp of 30 pays 15.
                int exp = Mathf.Max(1, Mathf.RoundToInt(_boss.FullExp * 0.5f));
                FishMonController.AddFloat(transform.position + Vector3.up,
                    $"{_boss.Name} defeated! +{exp} exp", new Color(1f, 0.85f, 0.4f), 1.6f);
                FishMonController.GiveExp(Mon, exp, new[] { 0, 1, 0, 0, 0, 0 });
                FishMonStorage.Save();
            }

            var target = FindTarget(player);
            if (!target)
            {
                // A lunge in the air keeps its target so the landing can still apply; every other
                // state drops the target and goes back to Follow.
                if (_boss != null && _state != State.Lunge)
                {
                    _boss = null;
                    _state = State.Follow;
                }
                return;
            }

            // The wrapper is rebuilt only when the creature changes, so per-target setup below
            // runs once per new foe.
            if (_boss == null || _boss.Creature != target)
            {
                _boss = BossMon.From(target);
                _wildKillRewarded = false;
                Fishdex.MarkSeen(target);
                Plugin.Log.LogInfo(string.Format("{0} targets {1} ({2}, Lv {3}, HP {4}/{5})",
                    Mon.DisplayName, _boss.Name, _boss.IsBoss ? "boss" : "wild", _boss.Level, _boss.RealHp, _boss.RealMaxHp));

                var renderers = target.GetComponentsInChildren<Renderer>();
                if (renderers.Length != 0)
                {
                    var b = renderers[0].bounds;
                    foreach (var r in renderers) b.Encapsulate(r.bounds);
                    // Uses the wider of the x and z extents over all the foe's renderers, clamped
                    // to 0.5 to 25. A foe without renderers keeps the previous radius.
                    _bossRadius = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z), 0.5f, 25f);
                }
                // The first leap comes 0.6 s after locking on, and the first counterattack between
                // 2.5 and 4.5 s.
                _attackCooldown = 0.6f;
                _bossAttackTimer = 2.5f + Combat.Random01() * 2f;
                // Only bosses add the mon to the participants and badge tracking; wild fights do
                // not.
                if (_boss.IsBoss)
                {
                    FishMonController.Participants.Add(Mon);
                    Badges.OnJoined(target, Mon);
                }
                FishMonController.AddFloat(transform.position + Vector3.up,
                    Mon.DisplayName + " charges in!", new Color(0.6f, 0.85f, 1f), 1.6f);
            }
            // Lunge and Recover are left alone so an arc in progress finishes before Engage takes
            // over.
            if (_state == State.Follow) _state = State.Engage;
        }

        /// <summary>
        /// Multiplier combining Speedster and paralysis; it scales walking speed and divides the
        /// attack cooldown.
        /// </summary>
        private float SpeedMult =>
            (Mon.Has(Ability.Speedster) ? Abilities.SpeedsterSpeed : 1f) * (Statuses.Is(Mon.Status, StatusCond.Paralysis) ? Statuses.ParaSpeed : 1f);

        /// <summary>
        /// Base 4 plus a twenty-fifth of the speed stat: speed 100 gives 8 units per second before
        /// the multiplier.
        /// </summary>
        private float MoveSpeed => (4f + Mon.CalcStat(Stat.Spe) / 25f) * SpeedMult;

        private void DoFollow(Player player, float dt)
        {
            var fwd = PlayerForward(player);
            // Guards against a zero heading before normalising.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Up crossed with forward gives the player's right-hand side on the ground plane.
            var right = Vector3.Cross(Vector3.up, fwd);

            // A Merchant that is heading to a fish takes over movement for this frame; it does not
            // run while staying.
            if (!Staying && TickMerchant(player, dt)) return;
            if (!Staying && Plugin.RoamAroundYou.Value)
            {
                DoRoam(player, fwd, dt);
                return;
            }

            // Following sits 2.2 behind and 1.5 to the right of the player, as seen along the
            // camera heading.
            var anchor = Staying ? _stayPos : PlayerPos(player) - fwd * 2.2f + right * 1.5f;
            var to = anchor - transform.position;
            to.y = 0f;
            float dist = to.magnitude;
            // A staying companion only walks back to its spot, stopping within 0.4, and never
            // teleports.
            if (Staying)
            {
                MoveFlat(to, dist, MoveSpeed, 0.4f, dt);
                return;
            }
            // More than 35 units behind, it teleports to the anchor with a poof at both ends and
            // sets itself on the surface there.
            if (dist > 35f)
            {
                // Too far behind: pop over to the player
                Effects(transform.position, "Poof", true);
                transform.position = new Vector3(anchor.x, SurfaceY(anchor, out _inWater) + HalfHeight, anchor.z);
                Effects(transform.position, "Poof", true);
                return;
            }
            // Runs at double speed beyond 8 units. Once within 0.6 it turns slowly to match the
            // player's heading.
            MoveFlat(to, dist, dist > 8f ? MoveSpeed * 2f : MoveSpeed, 0.6f, dt);
            if (dist < 0.6f) FaceYaw(PlayerYaw(player), dt * 2f);
        }

        // Wander between random spots around the player, mostly ahead of them
        private void DoRoam(Player player, Vector3 fwd, float dt)
        {
            var playerPos = PlayerPos(player);
            float radius = Mathf.Max(2.5f, Plugin.RoamRadius.Value);
            // A Guard never roams farther out than its own cap, so it stays near the player.
            if (Mon.Has(Ability.Guard)) radius = Mathf.Min(radius, Abilities.GuardRoamRadius);

            var fromPlayer = transform.position - playerPos;
            fromPlayer.y = 0f;
            float dist = fromPlayer.magnitude;
            // The teleport distance grows with the roam radius, so wide roaming does not trigger
            // it.
            if (dist > 35f + radius)
            {
                var spot = PickRoamSpot(playerPos, fwd, radius);
                Effects(transform.position, "Poof", true);
                transform.position = new Vector3(spot.x, SurfaceY(spot, out _inWater) + HalfHeight, spot.z);
                Effects(transform.position, "Poof", true);
                _hasRoamGoal = false;
                return;
            }

            var goalFromPlayer = _roamGoal - playerPos;
            goalFromPlayer.y = 0f;
            // A goal left too far away when the player moves is replaced at once.
            bool goalTooFar = goalFromPlayer.magnitude > radius + 1.5f;
            bool farBehind = dist > radius + 3f;
            // A new goal is picked when there is none, when the old one is too far from the
            // player, or when the idle time at a reached goal has run out.
            if (!_hasRoamGoal || goalTooFar || (_roamIdle <= 0f && ReachedRoamGoal()))
            {
                _roamGoal = PickRoamSpot(playerPos, fwd, radius);
                _hasRoamGoal = true;
                _roamIdle = UnityEngine.Random.Range(1.5f, 4.5f);
            }

            var toGoal = _roamGoal - transform.position;
            toGoal.y = 0f;
            float goalDist = toGoal.magnitude;
            // Double speed when lagging behind the player, full speed for far goals, and a slower
            // stroll (0.55x) for nearby ones.
            float speed = farBehind ? MoveSpeed * 2f : goalDist > 6f ? MoveSpeed : MoveSpeed * 0.55f;
            MoveFlat(toGoal, goalDist, speed, 0.5f, dt);
            // Idling counts down only within 0.5 of the goal, while the companion turns to face
            // the player.
            if (goalDist <= 0.5f)
            {
                _roamIdle -= dt;
                var toPlayer = playerPos - transform.position;
                toPlayer.y = 0f;
                if (toPlayer.sqrMagnitude > 0.01f)
                    FaceYaw(Quaternion.LookRotation(toPlayer).eulerAngles.y, dt * 2f);
            }
        }

        private bool ReachedRoamGoal()
        {
            var to = _roamGoal - transform.position;
            to.y = 0f;
            // Uses 0.6, a little looser than the 0.5 idle zone in DoRoam, so a goal counts as
            // reached once the idle time is spent.
            return to.magnitude <= 0.6f;
        }

        /// <summary>
        /// 80% of spots fall within ±55° of the player's heading and the rest in any direction.
        /// Distance runs from min(2, radius/2) to radius: a radius of 2.5 gives 1.25 to 2.5, and a
        /// radius of 6 gives 2 to 6.
        /// </summary>
        private Vector3 PickRoamSpot(Vector3 playerPos, Vector3 fwd, float radius)
        {
            float ahead = Quaternion.LookRotation(fwd).eulerAngles.y;
            float yaw = UnityEngine.Random.value < 0.8f
                ? ahead + UnityEngine.Random.Range(-55f, 55f)
                : UnityEngine.Random.Range(0f, 360f);
            float dist = UnityEngine.Random.Range(Mathf.Min(2f, radius * 0.5f), radius);
            return playerPos + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * dist;
        }

        /// <summary>
        /// Holds a spot on the line from the foe's centre to the companion, 3 units outside its
        /// radius, so the companion stays on its current side while waiting to leap.
        /// </summary>
        private void DoEngage(float dt)
        {
            if (_boss == null || _boss.Dead)
            {
                _state = State.Follow;
                return;
            }

            var center = _boss.Center;
            var away = transform.position - center;
            away.y = 0f;
            // When standing on the centre, any direction will do, so forward is used.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            var toSpot = center + away.normalized * (_bossRadius + 3f) - transform.position;
            toSpot.y = 0f;
            MoveFlat(toSpot, toSpot.magnitude, MoveSpeed * 1.3f, 0.8f, dt);

            var toBoss = center - transform.position;
            toBoss.y = 0f;
            // Faces the foe when right on top of it or when settled at the spot, so leaps and idle
            // stances point at it.
            if (toBoss.magnitude < 1.5f && toBoss.sqrMagnitude > 0.01f)
                FaceYaw(Quaternion.LookRotation(toBoss).eulerAngles.y, dt * 6f);
            if (toSpot.magnitude < 1.5f && toBoss.sqrMagnitude > 0.01f)
                FaceYaw(Quaternion.LookRotation(toBoss).eulerAngles.y, dt * 6f);

            _attackCooldown -= dt;
            // Gap to the foe's edge, not its centre; leaps start only within 9 of the edge once
            // the cooldown is over.
            float gap = Vector3.Distance(transform.position, center) - _bossRadius;
            if (_attackCooldown <= 0f && gap < 9f)
            {
                // A paralysis skip costs a 1.5 s wait and shows a float instead of leaping.
                if (Statuses.Is(Mon.Status, StatusCond.Paralysis) && Combat.Random01() < Statuses.ParaSkip)
                {
                    _attackCooldown = 1.5f;
                    FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.6f),
                        Mon.DisplayName + " is paralyzed! It can't move!", Statuses.ColorOf(StatusCond.Paralysis), 1.6f);
                    return;
                }
                StartLunge();
            }
        }

        /// <summary>
        /// Steps at most speed times dt and never overshoots the target. Height is eased toward the
        /// surface plus a bob by 1 - exp(-14 dt), which is about 0.21 of the gap per frame at 60
        /// fps.
        /// </summary>
        private void MoveFlat(Vector3 flat, float dist, float speed, float stopDist, float dt)
        {
            var pos = transform.position;
            bool moving = dist > stopDist;
            if (moving)
            {
                pos += flat.normalized * Mathf.Min(dist, speed * dt);
                FaceYaw(Quaternion.LookRotation(flat).eulerAngles.y, dt * 8f);
                _hopPhase += dt * (_inWater ? 6f : 9f);
            }
            // Surface and water status are sampled at the new position, so stepping into water
            // switches to swimming on the same frame.
            float ground = SurfaceY(pos, out _inWater) + HalfHeight;
            float bob = 0f;
            // On land the hop is the absolute value of a sine, up to 0.45 high and only while
            // moving. In water there is a gentle ±0.06 sway even at rest.
            if (!_inWater && moving) bob = Mathf.Abs(Mathf.Sin(_hopPhase)) * 0.45f;
            if (_inWater) bob = Mathf.Sin(Time.time * 2.2f) * 0.06f;
            pos.y = Mathf.Lerp(pos.y, ground + bob, 1f - Mathf.Exp(-dt * 14f));
            transform.position = pos;
        }

        private void FaceYaw(float target, float t)
        {
            // The blend is clamped to 1, so a large dt times rate snaps straight to the target
            // yaw.
            _yaw = Mathf.LerpAngle(_yaw, target, Mathf.Clamp01(t));
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        private void AnimateBody(float dt)
        {
            if (!_body) return;
            float time = Time.time;
            Quaternion want;
            // During a lunge the body pitches from -30° to 35° and rolls one full turn over the
            // arc.
            if (_state == State.Lunge)
                want = Quaternion.Euler(Mathf.Lerp(-30f, 35f, _arcT), 0f, _arcT * 360f);
            else if (_inWater)
                want = Quaternion.Euler(0f, Mathf.Sin(time * 7f) * 12f, 0f);
            else
                want = Quaternion.Euler(0f, Mathf.Sin(time * 11f) * 10f, Mathf.Sin(time * 9f) * 18f);
            // Frame-rate independent easing toward the wanted pose, the same form as the height
            // easing in MoveFlat.
            _body.localRotation = Quaternion.Slerp(_body.localRotation, want, 1f - Mathf.Exp(-dt * 12f));
        }

        private void StartLunge()
        {
            // The move is chosen knowing how many other foes a spread move would catch around the
            // target.
            _pendingMove = Combat.PickMove(_moves, Mon.Type1, Mon.Type2, _boss.Type1, _boss.Type2,
                SpreadTargets(_boss.Center).Count);
            var center = _boss.Center;
            var fromCenter = transform.position - center;
            // Aims inside the foe, at most half its radius from the centre on the companion's
            // side: with a radius of 2 and a distance of 10, the hit point is 1 unit from the
            // centre.
            LeapAt(center + Vector3.ClampMagnitude(fromCenter, _bossRadius * 0.5f));
        }

        private void LeapAt(Vector3 hitPoint)
        {
            _p0 = transform.position;
            _p1 = hitPoint;
            float dist = Vector3.Distance(_p0, _p1);
            // Duration is distance / 16 clamped to 0.3–1 s, and height is 0.35 × distance clamped
            // to 0.8–5: a distance of 8 gives 0.5 s and 2.8 high.
            _arcDur = Mathf.Clamp(dist / 16f, 0.3f, 1f);
            _arcHeight = Mathf.Clamp(dist * 0.35f, 0.8f, 5f);
            _arcT = 0f;
            _state = State.Lunge;

            FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.6f),
                _pendingMove.Name + "!", TypeChart.ColorOf(_pendingMove.Type), 1.6f);
            if (_inWater) Effects(transform.position, "FishCaught_Splash", true);
            Fx.Launch(_pendingMove, transform.position, (_p1 - _p0).normalized, _inWater);
            // Kind 0 is sent at launch; the landing sends kinds 1 or 2 from Impact or PvpImpact.
            Net.SendAttack(0, _pendingMove, transform.position, (_p1 - _p0).normalized, 1f, false, _inWater);

            // The trail takes the move type's colour, fading to transparent, and is cleared so no
            // old streak connects to the new leap.
            if (_trail && Plugin.AttackEffects.Value)
            {
                var c = TypeChart.ColorOf(_pendingMove.Type);
                _trail.startColor = new Color(c.r, c.g, c.b, 0.9f);
                _trail.endColor = new Color(c.r, c.g, c.b, 0f);
                _trail.Clear();
                _trail.emitting = true;
            }
        }

        private void DoArc(float dt, bool lunge)
        {
            _arcT += dt / _arcDur;
            float t = Mathf.Clamp01(_arcT);
            // The term 4t(1 - t) is 0 at both ends and 1 at t = 0.5, so the arc peaks at
            // _arcHeight halfway.
            var pos = Vector3.Lerp(_p0, _p1, t) + Vector3.up * (_arcHeight * 4f * t * (1f - t));
            var step = pos - transform.position;
            transform.position = pos;
            step.y = 0f;
            if (step.sqrMagnitude > 0.0001f)
                FaceYaw(Quaternion.LookRotation(lunge ? step : -step).eulerAngles.y, dt * 12f);
            if (t < 1f) return;

            if (lunge)
            {
                // An exception in the hit is logged once and swallowed, so the companion still
                // hops back instead of freezing mid-fight.
                try
                {
                    if (_pvp) PvpImpact();
                    else Impact();
                }
                catch (Exception e)
                {
                    if (!_impactErrorLogged)
                        Plugin.Log.LogError("FishMon attack failed, the game probably updated: " + e.GetBaseException());
                    _impactErrorLogged = true;
                }
                if (_trail) _trail.emitting = false;

                // Hop back out
                var back = _p0 - _p1;
                back.y = 0f;
                if (back.sqrMagnitude < 0.01f) back = -transform.forward;
                // Lands back along the approach direction, at least 3 units past the hit point or
                // 0.6 × radius + 2: a radius of 5 gives 5.
                var land = _p1 + back.normalized * Mathf.Max(3f, _bossRadius * 0.6f + 2f);
                land.y = SurfaceY(land, out _) + HalfHeight;
                _p0 = transform.position;
                _p1 = land;
                _arcDur = 0.55f;
                _arcHeight = 1.5f;
                _arcT = 0f;
                _state = State.Recover;
                return;
            }

            // After recovering it returns to Engage, or to Follow when the target is gone; in PvP
            // it always goes back to Engage.
            _state = !_pvp && (_boss == null || _boss.Dead) ? State.Follow : State.Engage;
            float speed = Mon.CalcStat(Stat.Spe);
            // Example: speed 100 gives 3.2 − 1.5 = 1.7 s, times 0.85–1.15 random, so about
            // 1.45–1.96 s. That is then divided by the attack-speed setting, SpeedMult and the
            // Quick Claw rate.
            _attackCooldown = Mathf.Clamp(3.2f - speed * 0.015f, 0.8f, 3.2f)
                / Mathf.Max(0.1f, Plugin.AttackSpeedMultiplier.Value)
                * (0.85f + Combat.Random01() * 0.3f)
                / SpeedMult
                / (Mon.Holds(HeldItem.QuickClaw) ? Items.QuickClawRate : 1f);
            if (_inWater) Effects(transform.position, "FishCaught_Splash", true);
        }

        /// <summary>
        /// Runs when a lunge lands. It hits spread targets first, then the main foe, and only
        /// reports to the network after the main hit resolves.
        /// </summary>
        private void Impact()
        {
            if (_boss == null || _boss.Dead || _pendingMove == null) return;

            var pos = transform.position;
            var dir = (_p1 - _p0).normalized;
            var spread = _pendingMove.Spread ? SpreadTargets(_boss.Center) : new List<Creature>();
            // When others are caught, every hit, the main one included, is scaled to 0.75.
            float mult = spread.Count > 0 ? 0.75f : 1f;
            if (spread.Count > 0) HitSpread(spread, mult, dir);

            // Spread hits above have already landed, so nearby creatures still take damage while
            // an immortal boss is immune.
            if (_boss.Creature.BossType != BossType.None && BossManager.IsImmortal)
            {
                FishMonController.AddFloat(pos, "Immune!", Color.gray, 1.6f);
                return;
            }

            var hit = Combat.FishHitsBoss(Mon, _boss, _pendingMove, mult);
            if (hit.Missed)
            {
                FishMonController.AddFloat(pos, "Missed!", Color.gray, 1.6f);
                Net.SendAttack(2, _pendingMove, pos, dir, 1f, false, _inWater);
                return;
            }
            if (hit.Eff <= 0f)
            {
                FishMonController.AddFloat(pos, "No effect...", Color.gray, 1.6f);
                Net.SendAttack(2, _pendingMove, pos, dir, 0f, false, _inWater);
                return;
            }

            // Real damage is capped at the foe's remaining HP, with at least 1 as the cap.
            int real = Mathf.Min(Combat.ToRealDamage(hit.Damage, _boss), Mathf.Max(1, _boss.RealHp));
            Plugin.Log.LogInfo(string.Format(
                "{0} used {1} on {2}: {3} battle dmg -> {4} real dmg (x{5}), target HP before {6}/{7}",
                Mon.DisplayName, _pendingMove.Name, _boss.Name, hit.Damage, real, hit.Eff, _boss.RealHp, _boss.RealMaxHp));
            Combat.DealRealDamage(_boss, real, pos, dir);

            if (Plugin.AttackEffects.Value)
            {
                Fx.Impact(_pendingMove, pos, dir, hit.Eff, hit.Crit);
            }
            else
            {
                try { AudioManager.PlayClipAt("FishPunchHit", pos, true, AudioDistance.Far, 0.6f, 0.1f); } catch { }
            }
            Net.SendAttack(1, _pendingMove, pos, dir, hit.Eff, hit.Crit, _inWater);
            InflictOnFoe(_boss, _pendingMove);

            // Effectiveness of 2 or more is super effective and below 1 is not very effective. A
            // crit adds its note in front.
            string note = hit.Eff >= 2f ? "Super effective!" : hit.Eff < 1f ? "Not very effective..." : "";
            if (hit.Crit) note = "Critical hit! " + note;
            if (note.Length > 0)
                FishMonController.AddFloat(pos + Vector3.up * 0.5f, note,
                    hit.Eff >= 2f ? new Color(0.7f, 1f, 0.5f) : new Color(1f, 0.85f, 0.5f), 1.6f);

            // Move drain and the Leech ability add up and heal a share of the battle damage, not
            // the real damage, capped at max HP.
            float drain = _pendingMove.DrainPercent + (Mon.Has(Ability.Leech) ? Abilities.LeechHeal : 0f);
            if (drain > 0f)
            {
                int heal = Mathf.Max(1, Mathf.RoundToInt(hit.Damage * drain));
                Mon.CurrentHp = Mathf.Min(Mon.MaxHp, Mon.CurrentHp + heal);
                FishMonController.AddFloat(transform.position + Vector3.up, "+" + heal, new Color(0.5f, 1f, 0.5f), 1.6f);
            }

            // Exp trickles in with the share of the target's HP taken off
            _expCarry += _boss.FullExp * 0.5f * real / _boss.RealMaxHp;
            int exp = Mathf.FloorToInt(_expCarry);
            if (exp > 0)
            {
                _expCarry -= exp;
                FishMonController.GiveExp(Mon, exp, null);
            }
        }

        // Other hostile creatures close to the target, for spread moves
        private List<Creature> SpreadTargets(Vector3 center)
        {
            var list = new List<Creature>();
            var main = _boss != null ? _boss.Creature : null;
            foreach (var item in ItemManager.Items.Values)
            {
                var c = item ? item.Creature : null;
                if (c == main || !IsHostile(c) || c.AttachedRod || c.Holder) continue;
                if (Vector3.Distance(center, c.transform.position) <= SpreadRadius) list.Add(c);
                if (list.Count >= MaxSpreadTargets) break;
            }
            return list;
        }

        /// <summary>
        /// Each foe gets its own wrapper and hit roll. Misses and immune foes are skipped silently.
        /// </summary>
        private void HitSpread(List<Creature> targets, float mult, Vector3 dir)
        {
            var move = _pendingMove;
            int hits = 0;
            foreach (var c in targets)
            {
                if (!c || c.IsDead) continue;
                var foe = BossMon.From(c);
                var hit = Combat.FishHitsBoss(Mon, foe, move, mult);
                if (hit.Missed || hit.Eff <= 0f) continue;

                var at = foe.Center;
                int real = Mathf.Min(Combat.ToRealDamage(hit.Damage, foe), Mathf.Max(1, foe.RealHp));
                // Whether the hit kills is judged from HP before damage, so a killed foe gets no
                // status but does get the kill reward.
                bool kills = foe.RealHp - real <= 0;
                Combat.DealRealDamage(foe, real, at, dir);
                if (Plugin.AttackEffects.Value)
                    Fx.Burst(at, TypeChart.ColorOf(move.Type), 6, 0.8f, 0.35f);
                Net.SendAttack(3, move, at, dir, hit.Eff, hit.Crit, false);
                Fishdex.MarkSeen(c);
                hits++;

                if (!kills) InflictOnFoe(foe, move);
                if (Mon.Has(Ability.Leech))
                    Mon.CurrentHp = Mathf.Min(Mon.MaxHp, Mon.CurrentHp + Mathf.Max(1, Mathf.RoundToInt(hit.Damage * Abilities.LeechHeal)));
                // Partial exp goes into the same carry that Impact pays out from, so it arrives
                // with the next main hit.
                _expCarry += foe.FullExp * 0.5f * real / foe.RealMaxHp;
                if (kills)
                {
                    int exp = Mathf.Max(1, Mathf.RoundToInt(foe.FullExp * 0.5f));
                    FishMonController.AddFloat(at + Vector3.up, $"{foe.Name} defeated! +{exp} exp",
                        new Color(1f, 0.85f, 0.4f), 1.6f);
                    FishMonController.GiveExp(Mon, exp, new[] { 0, 1, 0, 0, 0, 0 });
                }
            }
            // Shows only when some extra foe was hit; the shown count adds one for the main
            // target.
            if (hits > 0)
            {
                FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 1f),
                    $"Hit {hits + 1} foes!", TypeChart.ColorOf(move.Type), 1.6f);
                Plugin.Log.LogInfo($"{Mon.DisplayName}'s {move.Name} also hit {hits} other foe(s)");
            }
        }

        // The target fights back now and then while we're close
        private void BossCounterAttack(float dt)
        {
            if (_boss == null || _boss.Dead) return;
            var creature = _boss.Creature;
            // Only bosses and hostile crabs or attacking fish fight back; any other ordered
            // creature never does.
            if (!_boss.IsBoss && !(creature is Crab) && !(creature is AttackingFish)) return;
            // Counters happen only within 12 of the foe's edge, so a companion that hopped far
            // away is safe.
            if (Vector3.Distance(transform.position, _boss.Center) - _bossRadius > 12f) return;

            _bossAttackTimer -= dt;
            if (_bossAttackTimer > 0f) return;
            // The next counter comes 2.5–5 s later, rolled before the foe's status checks, so a
            // sleeping foe also waits a full interval.
            _bossAttackTimer = 2.5f + Combat.Random01() * 2.5f;

            var foeStatus = Statuses.FoePeek(creature);
            var above = _boss.Center + Vector3.up * 1.5f;
            if (Statuses.CantAct(foeStatus))
            {
                FishMonController.AddFloat(above,
                    Statuses.Is(foeStatus, StatusCond.Sleep) ? _boss.Name + " is fast asleep. Zzz" : _boss.Name + " is frozen solid!",
                    Statuses.ColorOf(foeStatus.Cond), 1.6f);
                return;
            }
            if (Statuses.Is(foeStatus, StatusCond.Paralysis) && Combat.Random01() < Statuses.ParaSkip)
            {
                FishMonController.AddFloat(above, _boss.Name + " is paralyzed! It can't move!",
                    Statuses.ColorOf(StatusCond.Paralysis), 1.6f);
                return;
            }

            var move = Combat.PickMove(_boss.Moves, _boss.Type1, _boss.Type2, Mon.Type1, Mon.Type2, 0);
            var hit = Combat.BossHitsFish(_boss, Mon, move);
            var pos = transform.position + Vector3.up * (HalfHeight + 0.4f);
            if (hit.Missed)
            {
                FishMonController.AddFloat(pos, "Dodged " + move.Name + "!", new Color(0.7f, 0.9f, 1f), 1.6f);
                return;
            }
            if (hit.Eff <= 0f)
            {
                FishMonController.AddFloat(pos, move.Name + ": no effect", Color.gray, 1.6f);
                return;
            }

            // Focus Sash: at full HP a hit that would faint leaves exactly 1 HP and uses up the
            // item. A mon with 1 max HP gets no benefit.
            if (Mon.Holds(HeldItem.FocusSash) && Mon.CurrentHp >= Mon.MaxHp && hit.Damage >= Mon.CurrentHp && Mon.MaxHp > 1)
            {
                hit.Damage = Mon.CurrentHp - 1;
                UseUpItem("hung on using its Focus Sash!");
            }
            Mon.CurrentHp = Mathf.Max(0, Mon.CurrentHp - hit.Damage);
            FishMonController.AddFloat(pos, $"{_boss.Name} used {move.Name}!  -{hit.Damage}",
                new Color(1f, 0.45f, 0.4f), 1.6f);
            if (!Mon.Fainted)
            {
                // Thawing is checked first; status from the foe's move is tried only when no thaw
                // happened.
                if (Statuses.TryThaw(Mon.Status, move))
                    FishMonController.AddFloat(pos + Vector3.up * 0.5f, Mon.DisplayName + Statuses.Cured(StatusCond.Freeze),
                        Statuses.ColorOf(StatusCond.Freeze), 1.6f);
                else if (Statuses.TryInflict(Mon.Status, move, Mon.Type1, Mon.Type2, false))
                    FishMonController.ShowToast(Mon.DisplayName + " " + Statuses.Inflicted(Mon.Status.Cond),
                        Statuses.ColorOf(Mon.Status.Cond), 3f);
            }
            try { AudioManager.PlayClipAt("FishPunchHit", transform.position, true, AudioDistance.Medium, 0.5f, 0.1f); } catch { }

            // Fainting hands the companion over to the controller and skips the knockback.
            if (Mon.Fainted)
            {
                FishMonController.OnCompanionFainted(this);
                return;
            }

            // Knocked back a little
            if (_state == State.Engage)
            {
                var away = transform.position - _boss.Center;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                _p0 = transform.position;
                _p1 = transform.position + away.normalized * 3f;
                _p1.y = SurfaceY(_p1, out _) + HalfHeight;
                _arcDur = 0.45f;
                _arcHeight = 1.2f;
                _arcT = 0f;
                _state = State.Recover;
            }
        }

        /// <summary>
        /// Each held item is checked every frame while the mon is conscious. The berries are used
        /// once and removed by UseUpItem, while Leftovers stays.
        /// </summary>
        private void TickItem(float dt)
        {
            var held = Mon.Item;
            if (held == HeldItem.None || Mon.Fainted) return;
            switch (held)
            {
                case HeldItem.Leftovers:
                    _leftoversTimer -= dt;
                    // The Leftovers timer resets even at full HP, so healing comes at most once
                    // per interval.
                    if (_leftoversTimer > 0f) return;
                    _leftoversTimer = Items.LeftoversEvery;
                    if (Mon.CurrentHp < Mon.MaxHp)
                    {
                        int heal = Mathf.Max(1, Mathf.RoundToInt(Mon.MaxHp * Items.LeftoversHeal));
                        Mon.CurrentHp = Mathf.Min(Mon.MaxHp, Mon.CurrentHp + heal);
                        FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.8f),
                            $"Leftovers +{heal}", new Color(0.5f, 1f, 0.6f), 1.2f);
                    }
                    break;
                case HeldItem.SitrusBerry:
                    // Sitrus triggers as soon as HP drops below its share of max HP.
                    if (Mon.CurrentHp < Mon.MaxHp * Items.SitrusBelow)
                    {
                        int heal = Mathf.Max(1, Mathf.RoundToInt(Mon.MaxHp * Items.SitrusHeal));
                        Mon.CurrentHp = Mathf.Min(Mon.MaxHp, Mon.CurrentHp + heal);
                        UseUpItem($"ate its Sitrus Berry! +{heal} HP");
                    }
                    break;
                case HeldItem.LumBerry:
                    if (Statuses.Has(Mon.Status))
                    {
                        Mon.Status.Clear();
                        UseUpItem("ate its Lum Berry and was cured!");
                    }
                    break;
            }
        }

        private void UseUpItem(string what)
        {
            // Item info is read before the item is cleared, so the log still names it.
            var info = Mon.ItemInfo;
            Battle.NoteItemUsed(Mon, Mon.Item);
            Mon.Item = HeldItem.None;
            FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 1f),
                Mon.DisplayName + " " + what, new Color(1f, 0.85f, 0.4f), 2f);
            if (Plugin.AttackEffects.Value)
                Fx.Burst(transform.position, new Color(1f, 0.85f, 0.4f), 8, 0.9f, 0.35f);
            // The storage save is requested rather than forced right away.
            FishMonStorage.SaveSoon();
            Plugin.Log.LogInfo(Mon.DisplayName + " used up its " + info?.Name);
        }

        // Ticks our status condition; true when it made the mon faint
        private bool TickStatus()
        {
            var status = Mon.Status;
            var pos = transform.position + Vector3.up * (HalfHeight + 0.8f);

            // A condition still set but no longer active, such as sleep running out, is cleared
            // here with a cure float.
            if (status.Cond != StatusCond.None && !Statuses.Has(status))
            {
                var was = status.Cond;
                status.Clear();
                FishMonController.AddFloat(pos, Mon.DisplayName + Statuses.Cured(was), new Color(0.7f, 1f, 0.75f), 1.6f);
            }
            // The condition is sent only when it changes, and the burst plays only when a new
            // condition starts.
            if (status.Cond != _lastStatus)
            {
                _lastStatus = status.Cond;
                Net.SendStatus(status);
                if (status.Cond != StatusCond.None && Plugin.AttackEffects.Value)
                    Fx.Burst(transform.position, Statuses.ColorOf(status.Cond), 8, 1f, 0.35f);
            }
            if (status.Cond == StatusCond.None) return false;

            if (Statuses.Is(status, StatusCond.Sleep) && Time.time >= _zzzAt)
            {
                _zzzAt = Time.time + 1.5f;
                FishMonController.AddFloat(pos, "Zzz", Statuses.ColorOf(StatusCond.Sleep), 1.2f);
            }

            // Due damage is a share of max HP: a share of 0.125 on 80 max HP costs 10.
            float share = Statuses.DueDamage(status, false);
            if (share <= 0f) return false;
            int dmg = Mathf.Max(1, Mathf.RoundToInt(Mon.MaxHp * share));
            Mon.CurrentHp = Mathf.Max(0, Mon.CurrentHp - dmg);
            // Any damaging condition other than burn is reported as poison.
            string what = status.Cond == StatusCond.Burn ? "burn" : "poison";
            FishMonController.AddFloat(pos, $"{Mon.DisplayName} is hurt by its {what}!  -{dmg}",
                Statuses.ColorOf(status.Cond), 1.6f);
            if (Plugin.AttackEffects.Value)
                Fx.Burst(transform.position, Statuses.ColorOf(status.Cond), 5, 0.6f, 0.35f);
            if (!Mon.Fainted) return false;

            // A fainted mon's status is cleared before the controller handles the faint.
            status.Clear();
            FishMonController.OnCompanionFainted(this);
            return true;
        }

        /// <summary>
        /// Thawing comes first and ends the call; otherwise the move may inflict a condition.
        /// Either way the foe's status is sent over the network.
        /// </summary>
        private void InflictOnFoe(BossMon foe, Move move)
        {
            if (foe == null || foe.Dead) return;
            var status = Statuses.Foe(foe.Creature);
            var above = foe.Center + Vector3.up * 1.5f;
            if (Statuses.TryThaw(status, move))
            {
                FishMonController.AddFloat(above, foe.Name + Statuses.Cured(StatusCond.Freeze),
                    Statuses.ColorOf(StatusCond.Freeze), 1.6f);
                Net.SendFoeStatus(foe.Creature, status);
                return;
            }
            if (Statuses.TryInflict(status, move, foe.Type1, foe.Type2, foe.IsBoss))
            {
                Net.SendFoeStatus(foe.Creature, status);
                FishMonController.AddFloat(above, foe.Name + " " + Statuses.Inflicted(status.Cond),
                    Statuses.ColorOf(status.Cond), 2f);
                if (Plugin.AttackEffects.Value)
                    Fx.Burst(foe.Center, Statuses.ColorOf(status.Cond), 10, 1.4f, 0.35f);
            }
        }
    }
}
