using UnityEngine;

namespace HowToFishMon
{
    // The turning model in a Fishdex entry: a rig far below the world with its own camera and
    // light, rendering a copy of the species' model into a render texture that the entry draws.
    public static class ModelPreview
    {
        // A layer only the preview camera draws, and a spot no player camera looks at.
        const int Layer = 31;
        const int Size = 512;
        const float TurnSpeed = 40f; // degrees a second
        static readonly Vector3 RigPos = new Vector3(0f, -500f, 0f);

        static GameObject _rig;
        static Transform _pivot;
        static RenderTexture _tex;
        static int _species = -1;
        static bool _drip;
        static int _drawnFrame;

        public static void Draw(Rect r, byte speciesId, bool drip)
        {
            if (!_rig || _species != speciesId || _drip != drip) Build(speciesId, drip);
            _drawnFrame = Time.frameCount;
            GUI.DrawTexture(r, _tex, ScaleMode.ScaleToFit);
        }

        public static void Tick()
        {
            if (!_rig) return;
            // Not drawn last frame: the Fishdex entry is gone, so the rig goes too.
            if (Time.frameCount - _drawnFrame > 1) { TearDown(); return; }
            _pivot.Rotate(0f, TurnSpeed * Time.unscaledDeltaTime, 0f);
        }

        static void Build(byte speciesId, bool drip)
        {
            TearDown();
            _species = speciesId;
            _drip = drip;
            _rig = new GameObject("FishMon model preview");
            Object.DontDestroyOnLoad(_rig);
            _rig.transform.position = RigPos;
            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(_rig.transform, false);

            // The same copy a sent-out FishMon gets, as a fresh catch of the species.
            var mon = new FishMon { SpeciesId = speciesId, Shiny = drip, Level = 1 };
            Companion.BuildModel(mon, _pivot, out _, out _, out _);
            Transform model = _pivot.GetChild(0);
            float modelSize = Companion.LocalBounds(model).size.magnitude * model.localScale.x;
            foreach (var t in _rig.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;

            _tex = new RenderTexture(Size, Size, 16) { name = "FishMon model preview" };
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.transform.SetParent(_rig.transform, false);
            cam.fieldOfView = 30f;
            // Far enough back that the whole model fits the view, a little from above.
            float dist = modelSize * 0.6f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            cam.transform.localPosition = new Vector3(0f, dist * 0.25f, -dist);
            cam.transform.LookAt(RigPos);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = 1 << Layer;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = dist * 3f;
            cam.targetTexture = _tex;

            var light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(_rig.transform, false);
            light.transform.localRotation = Quaternion.Euler(40f, -30f, 0f);
            light.type = LightType.Directional;
            light.cullingMask = 1 << Layer;
        }

        static void TearDown()
        {
            if (_rig) Object.Destroy(_rig);
            if (_tex) { _tex.Release(); Object.Destroy(_tex); }
            _rig = null;
            _tex = null;
            _species = -1;
        }
    }
}
