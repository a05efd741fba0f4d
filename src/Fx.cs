using UnityEngine;

namespace HowToFishMon
{
    // Short-lived effects: each is a small object at the point that removes itself when done.
    public static class Fx
    {
        public static TrailRenderer AddTrail(GameObject go, Color c, float width)
        {
            var t = go.AddComponent<TrailRenderer>();
            t.startColor = c;
            t.endColor = new Color(c.r, c.g, c.b, 0f);
            t.startWidth = width;
            t.endWidth = 0f;
            t.time = 0.35f;
            t.emitting = false;
            return t;
        }

        // A point light at pos that is destroyed after `life` seconds, with everything under it.
        static GameObject Flash(string name, Vector3 pos, Color c, float range, float intensity, float life)
        {
            var go = new GameObject("FishMon " + name);
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            Object.Destroy(go, life);
            return go;
        }

        // A glowing shape under an effect object, at a local offset and scale.
        static void Piece(GameObject parent, PrimitiveType shape, Color c, Vector3 at, Vector3 scale)
        {
            var bit = GameObject.CreatePrimitive(shape);
            bit.GetComponent<Collider>().enabled = false;
            bit.GetComponent<Renderer>().material.color = c;
            bit.transform.SetParent(parent.transform, false);
            bit.transform.localPosition = at;
            bit.transform.localScale = scale;
        }

        public static void Burst(Vector3 pos, Color c, int count, float size, float life)
        {
            var go = Flash("Burst", pos, c, size * 3f, 2f, life);
            for (int i = 0; i < count; i++)
                Piece(go, PrimitiveType.Sphere, c, Random.insideUnitSphere * size, Vector3.one * size * 0.2f);
        }

        public static void Evolve(Vector3 pos, Color c)
        {
            Burst(pos, Color.white, 24, 2f, 1.2f);
            Flash("Evolve", pos, c, 8f, 4f, 1.5f);
        }

        // The move type's theme (the AttackEffects setting): a light in its colour, a splash for
        // Water, a lightning bolt onto the point for Electric, a lava pool for Fire.
        static GameObject Themed(string what, Move m, Vector3 pos, Vector3 dir, float size, float life)
        {
            var c = TypeChart.ColorOf(m.Type);
            var go = Flash(what + " " + m.Type, pos, c, 4f * size, 3f, life);
            if (m.Type == MonType.Water) Vfx("WaterSplash", pos, dir);
            else if (m.Type == MonType.Electric) Piece(go, PrimitiveType.Cube, c, Vector3.up * 2f * size, new Vector3(0.08f, 4f * size, 0.08f));
            else if (m.Type == MonType.Fire) Piece(go, PrimitiveType.Sphere, new Color(1f, 0.35f, 0.05f), Vector3.down * 0.2f, new Vector3(size, 0.1f, size));
            return go;
        }

        // Callers only call this with AttackEffects on; bigger for strong hits and crits.
        public static void Impact(Move m, Vector3 pos, Vector3 dir, float eff, bool crit)
        {
            float size = Mathf.Clamp(eff, 0.5f, 2f) * (crit ? 1.5f : 1f);
            Themed("Impact", m, pos - dir * 0.2f, dir, size, 0.4f);
            Burst(pos, TypeChart.ColorOf(m.Type), crit ? 12 : 8, 0.8f * size, 0.4f);
            Sound("FishPunchHit", pos, 0.6f, AudioDistance.Far);
        }

        public static void Launch(Move m, Vector3 pos, Vector3 dir, bool inWater)
        {
            if (inWater) Vfx("WaterSplash", pos, dir);
            if (!Plugin.AttackEffects.Value) return;
            Themed("Launch", m, pos, dir, 0.7f, 0.5f).transform.forward = dir;
        }

        public static void Ping(Vector3 pos, Color c) => Flash("Ping", pos + Vector3.up, c, 3f, 3f, 0.6f);

        public static void Sound(string clip, Vector3 pos, float volume, AudioDistance dist = AudioDistance.Medium) =>
            AudioManager.PlayClipAt(clip, pos, false, dist, volume, 0.1f);

        public static void Vfx(string name, Vector3 pos, Vector3 dir = default) => VFXManager.Play(name, pos, dir);
    }
}
