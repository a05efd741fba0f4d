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

        public static void Burst(Vector3 pos, Color c, int count, float size, float life)
        {
            var go = Flash("Burst", pos, c, size * 3f, 2f, life);
            for (int i = 0; i < count; i++)
            {
                var bit = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                bit.GetComponent<Collider>().enabled = false;
                bit.GetComponent<Renderer>().material.color = c;
                bit.transform.SetParent(go.transform, false);
                bit.transform.localPosition = Random.insideUnitSphere * size;
                bit.transform.localScale = Vector3.one * size * 0.2f;
            }
        }

        public static void Evolve(Vector3 pos, Color c)
        {
            Burst(pos, Color.white, 24, 2f, 1.2f);
            Flash("Evolve", pos, c, 8f, 4f, 1.5f);
        }

        public static void Impact(Move m, Vector3 pos, Vector3 dir, float eff, bool crit)
        {
            var c = TypeChart.ColorOf(m.Type);
            float size = Mathf.Clamp(eff, 0.5f, 2f) * (crit ? 1.5f : 1f);
            if (!Plugin.AttackEffects.Value) { Burst(pos, c, 4, 0.5f * size, 0.3f); return; }
            Flash("Impact " + m.Type, pos - dir * 0.2f, c, 4f * size, 3f, 0.4f);
            Burst(pos, c, crit ? 12 : 8, 0.8f * size, 0.4f);
        }

        public static void Launch(Move m, Vector3 pos, Vector3 dir, bool inWater)
        {
            if (inWater) Vfx("WaterSplash", pos, dir);
            if (!Plugin.AttackEffects.Value) return;
            var go = Flash("Launch " + m.Type, pos, TypeChart.ColorOf(m.Type), 3f, 2f, 0.5f);
            go.transform.forward = dir;
        }

        public static void Ping(Vector3 pos, Color c) => Flash("Ping", pos + Vector3.up, c, 3f, 3f, 0.6f);

        public static void Sound(string clip, Vector3 pos, float volume, AudioDistance dist = AudioDistance.Medium) =>
            AudioManager.PlayClipAt(clip, pos, false, dist, volume, 0.1f);

        public static void Vfx(string name, Vector3 pos, Vector3 dir = default) => VFXManager.Play(name, pos, dir);
    }
}
