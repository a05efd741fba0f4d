/*
 * Shows another player's FishMon on this client, driven only by the messages their client sends.
 * Spawn creates the object and Init builds the model, a type-colored trail and, from stage 2 on, a
 * glow light. OnPos, OnAttack, SetStatus and Refresh each stamp LastHeard and store what the owner
 * reported. Every frame, Update eases the object toward the last reported position and heading,
 * stops the trail once a lunge is over, shows sleep markers and lets AnimateBody sway or spin the
 * model. Despawn removes it, with the same poof used at spawn if asked.
 */
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>
    /// Another player's FishMon as seen on this client: its model following
    /// their reported position, with their attacks and status conditions
    /// played out on it.
    /// </summary>
    public class RemoteCompanion : MonoBehaviour
    {
        /// <summary>
        /// These kind codes must match what the owning client sends.
        /// </summary>
        private const int ALaunch = 0;
        private const int ADamage = 1;
        private const int ASpread = 3;

        public MonInfoMsg Info { get; private set; }
        public int OwnerId => Info.Owner;
        public float LastHeard { get; private set; }

        /// <summary>This fish's own status, as its owner reports it.</summary>
        public StatusState Status { get; } = new StatusState();
        /// <summary>
        /// Time.time at which the next "Zzz" may appear; it starts at 0, so the first sleeping
        /// frame shows one straight away.
        /// </summary>
        private float _zzzAt;

        /// <summary>
        /// Init runs right after AddComponent, so Info, the model and the target are in place
        /// before the first Update.
        /// </summary>
        public static RemoteCompanion Spawn(MonInfoMsg info, Vector3 pos, bool poof)
        {
            var go = new GameObject("FishMon_Remote_" + info.Name);
            var companion = go.AddComponent<RemoteCompanion>();
            companion.Init(info, pos, poof);
            return companion;
        }

        /// <summary>True while this object is still showing the same FishMon as the message.</summary>
        public bool Matches(MonInfoMsg m) =>
            m.SpeciesId == Info.SpeciesId && m.Shiny == Info.Shiny && m.Stage == Info.Stage;

        /// <summary>Another player's info arrived while this one is already in the world.</summary>
        public void Refresh(MonInfoMsg m) { Info = m; LastHeard = Time.unscaledTime; }

        private Transform _body;
        private TrailRenderer _trail;
        /// <summary>
        /// Last reported position that Update eases toward; _vel is the SmoothDamp velocity carried
        /// between frames.
        /// </summary>
        private Vector3 _target;
        private Vector3 _vel;
        private float _targetYaw;
        private float _yaw;
        /// <summary>
        /// Movement state the owner reports, compared with Companion.LungeState and RecoverState
        /// for smoothing, trail and body animation.
        /// </summary>
        private byte _state;
        public float HpFrac { get; private set; } = 1f;
        private bool _inWater;
        /// <summary>
        /// Stays false until the first OnPos, so that position snaps into place instead of gliding
        /// from the spawn point.
        /// </summary>
        private bool _gotPos;
        public float HalfHeight { get; private set; } = 0.3f;

        /// <summary>
        /// Starts far in the past so the 1.2 second trail check in Update already counts as
        /// expired.
        /// </summary>
        private float _lungeStart = -10f;

        private void Init(MonInfoMsg info, Vector3 pos, bool poof)
        {
            Info = info;
            LastHeard = Time.unscaledTime;

            // A local FishMon made only from the message fields, used just to build the model and
            // pick the glow color.
            var mon = new FishMon
            {
                SpeciesId = info.SpeciesId, Shiny = info.Shiny, Stage = info.Stage, Level = info.Level,
                Type1 = (MonType)info.Type1, Type2 = (MonType)info.Type2, SpeciesName = info.Name,
            };

            _body = new GameObject("Body").transform;
            _body.SetParent(transform, false);
            Companion.BuildModel(mon, _body, out float halfHeight, out _, out int bodyLayer);
            HalfHeight = halfHeight;

            // The whole model goes on a layer the camera shows.
            int visibleLayer = Companion.PickVisibleLayer(bodyLayer);
            // Inactive children are included, so parts enabled later are on the visible layer too.
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = visibleLayer;

            transform.position = _target = pos;
            _yaw = _targetYaw = transform.eulerAngles.y;

            Color glow = TypeChart.ColorOf(mon.Type1);
            // Trail width follows the model size: a half height of 0.3 gives max(0.15, 0.36) =
            // 0.36.
            _trail = Fx.AddTrail(gameObject, glow, Mathf.Max(0.15f, HalfHeight * 1.2f));
            if (_trail)
            {
                _trail.gameObject.layer = visibleLayer;
                // The trail stays off until a launch turns it on.
                _trail.emitting = false;
            }

            // Stage 2 and up get a point light at body center; with a half height of 0.3 its range
            // is 2.5 + 0.9 = 3.4.
            if (info.Stage >= 2)
            {
                var aura = new GameObject("Aura");
                aura.transform.SetParent(transform, false);
                aura.transform.localPosition = Vector3.up * HalfHeight;
                var light = aura.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = glow;
                light.range = 2.5f + HalfHeight * 3f;
                light.intensity = 1.5f;
                light.shadows = LightShadows.None;
            }

            if (poof) Poof();

            Plugin.Log.LogInfo($"Showing another player's FishMon: {info.Name} (id {info.SpeciesId}, Lv {info.Level}, owner {info.Owner})");
        }

        public void OnPos(MonPosMsg m)
        {
            LastHeard = Time.unscaledTime;
            // Snaps on the first position or on a jump over 30 units; clearing _vel stops
            // SmoothDamp from carrying the old speed past the new spot.
            if (!_gotPos || Vector3.Distance(transform.position, m.Pos) > 30f)
            {
                transform.position = m.Pos; // first position, or they teleported (island change)
                _vel = Vector3.zero;
            }
            _gotPos = true;

            _target = m.Pos;
            _targetYaw = m.Yaw;
            // The lunge clock restarts only on entering the lunge state, so repeated position
            // messages during one lunge don't restart its spin.
            if (m.State == Companion.LungeState && _state != Companion.LungeState) _lungeStart = Time.time;
            _state = m.State;
            _inWater = m.InWater;
            HpFrac = m.HpFrac;
        }

        /// <summary>
        /// Another player's fish got a status condition (or lost it), as their
        /// client reports it.
        /// </summary>
        public void SetStatus(StatusCond cond, float seconds)
        {
            LastHeard = Time.unscaledTime;
            // Worked out before Status changes, so the burst plays only when the condition wasn't
            // already active; a repeat just moves Until.
            bool fresh = cond != StatusCond.None && !Statuses.Is(Status, cond);
            if (cond == StatusCond.None || seconds <= 0f)
            {
                Status.Clear();
                return;
            }

            Status.Cond = cond;
            Status.Until = Time.time + seconds;

            if (fresh && Plugin.AttackEffects.Value)
                Fx.Burst(transform.position, Statuses.ColorOf(cond), 8, 1f, 0.35f);
        }

        public void OnAttack(MonAttackMsg m)
        {
            LastHeard = Time.unscaledTime;

            var move = Moves.Find(m.Move);
            // Unknown move ids are ignored, though LastHeard has already been refreshed.
            if (move == null) return;

            Vector3 above = transform.position + Vector3.up * (HalfHeight + 0.6f);
            switch (m.Kind)
            {
                case ALaunch:
                    FishMonController.AddFloat(above, move.Name + "!", TypeChart.ColorOf(move.Type));

                    // Only the visual: the damage arrives later in its own message.
                    Fx.Launch(move, m.Pos, m.Dir, m.InWater);

                    if (_trail && Plugin.AttackEffects.Value)
                    {
                        Color c = TypeChart.ColorOf(move.Type);
                        _trail.startColor = new Color(c.r, c.g, c.b, 0.9f);
                        _trail.endColor = new Color(c.r, c.g, c.b, 0f);
                        _trail.Clear();
                        _trail.emitting = true;
                    }

                    // Restarting the lunge clock here lets Update switch the trail off 1.2 seconds
                    // later even if no lunge state arrives.
                    _lungeStart = Time.time;
                    break;

                case ADamage:
                    if (_trail) _trail.emitting = false;

                    if (Plugin.AttackEffects.Value)
                        Fx.Impact(move, m.Pos, m.Dir, m.Eff, m.Crit);
                    else
                        Fx.Sound("FishPunchHit", m.Pos, 0.6f, AudioDistance.Near);

                    // Eff of 2 or more reads as super effective and below 1 as not very effective;
                    // exactly 1 leaves the note empty, so only a crit shows text.
                    string note = m.Eff >= 2 ? "Super effective!" : m.Eff < 1 ? "Not very effective..." : "";
                    if (m.Crit) note = "Critical hit! " + note;
                    if (note.Length > 0)
                        FishMonController.AddFloat(m.Pos + Vector3.up * 0.5f, note,
                            m.Eff >= 2 ? new Color(0.7f, 1f, 0.5f) : new Color(1f, 0.85f, 0.5f), 1.6f);
                    break;

                case ASpread:
                    if (Plugin.AttackEffects.Value) Fx.Burst(m.Pos, TypeChart.ColorOf(move.Type), 6, 0.8f, 0.35f);
                    break;

                // Any other kind code is a miss; an Eff of 0 or less is shown as no effect
                // instead.
                default:
                    if (_trail) _trail.emitting = false;
                    FishMonController.AddFloat(m.Pos, m.Eff <= 0 ? "No effect..." : "Missed!", Color.gray);
                    break;
            }
        }

        public void Despawn(bool effects)
        {
            if (effects) Poof();
            Destroy(gameObject);
        }

        private void Poof()
        {
            Fx.Sound("Poof", transform.position, 0.5f, AudioDistance.Medium);
            Fx.Vfx("WaterSplash", transform.position, Vector3.zero);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta, as while paused, skips the frame so nothing moves or animates.
            if (dt <= 0f) return;

            // Tighter smoothing during a lunge or recovery keeps the model up with fast moves.
            float smooth = (_state == Companion.LungeState || _state == Companion.RecoverState) ? 0.05f : 0.09f;
            transform.position = Vector3.SmoothDamp(transform.position, _target, ref _vel, smooth);
            // Frame-rate independent easing: at 60 fps, 1 - exp(-12/60) moves about 18% of the
            // remaining angle each frame.
            _yaw = Mathf.LerpAngle(_yaw, _targetYaw, 1f - Mathf.Exp(-dt * 12f));
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

            if (_trail && _trail.emitting && _state != Companion.LungeState && Time.time - _lungeStart > 1.2f)
                _trail.emitting = false;

            // Sleep is checked against Status.Until, so the markers stop by themselves when the
            // reported time runs out, every 1.5 seconds until then.
            if (Statuses.Is(Status, StatusCond.Sleep) && Time.time >= _zzzAt)
            {
                _zzzAt = Time.time + 1.5f;
                FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.8f), "Zzz", Statuses.ColorOf(StatusCond.Sleep), 1.2f);
            }

            AnimateBody(dt);
        }

        private void AnimateBody(float dt)
        {
            // The body can be gone while this component is still alive, so animation is skipped
            // then.
            if (!_body) return;
            float t = Time.time;
            Quaternion want;

            if (_state == Companion.LungeState)
            {
                // Over 0.6 seconds the body pitches from -30 to 35 degrees and rolls a full turn;
                // 0.3 seconds in, k = 0.5 gives pitch 2.5 and roll 180.
                float k = Mathf.Clamp01((t - _lungeStart) / 0.6f);
                want = Quaternion.Euler(Mathf.Lerp(-30f, 35f, k), 0f, k * 360f);
            }
            else if (_inWater)
            {
                // In water the body only swings side to side; on land it also rocks on a second
                // wave at another rate.
                want = Quaternion.Euler(0f, Mathf.Sin(t * 7f) * 12f, 0f);
            }
            else
            {
                want = Quaternion.Euler(0f, Mathf.Sin(t * 11f) * 10f, Mathf.Sin(t * 9f) * 18f);
            }

            _body.localRotation = Quaternion.Slerp(_body.localRotation, want, 1f - Mathf.Exp(-dt * 12f));
        }
    }
}
