using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>A prank: a shout plus an image flashed at screen centre on the target's screen,
    /// sent with the prankster's key combo and relayed over the network.</summary>
    public class Prank : MonoBehaviour
    {
        public const ulong Prankster = 76561198090648190UL;
        private static readonly ulong[] Targets = { 76561198390418793UL };
        private const float Duration = 5f;
        private float _start = -100f;
        private static Prank _instance;
        private Texture2D _tex;
        private AudioClip _clip;
        private AudioSource _src;

        private static ulong SteamIdOf(Player p)
        {
            try { return p ? (ulong)p.SteamID : 0UL; } catch { return 0UL; }
        }

        /// <summary>Called each frame: Ctrl+Shift+M sends it; if the prankster is also a target, they see it locally as a test.</summary>
        public static void Tick()
        {
            if (SteamIdOf(Player.LocalPlayer) != Prankster) return;
            if (ChatManager.IsTyping) return;
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (!ctrl || !shift || !Input.GetKeyDown(KeyCode.M)) return;
            Net.SendPrank();
            bool self = Targets.Contains(Prankster);
            if (self) Show();
            FishMonController.ShowToast(self ? "Heron test (only you see this)." : "Heron sent.", new Color(0.6f, 1f, 0.5f), 2.5f);
        }

        public static void OnMessage(int senderClientId)
        {
            if (SteamIdOf(Net.PlayerFor(senderClientId)) != Prankster) return;
            if (!Targets.Contains(SteamIdOf(Player.LocalPlayer))) return;
            Show();
        }

        private static void Show()
        {
            if (!_instance)
            {
                var go = new GameObject("FishMon_Prank");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<Prank>();
            }
            _instance.Play();
        }

        private void Play()
        {
            if (!_tex) _tex = LoadTexture();
            if (!_clip) _clip = LoadWav();
            if (!_src)
            {
                _src = gameObject.AddComponent<AudioSource>();
                _src.spatialBlend = 0f; _src.playOnAwake = false; _src.volume = 1f;
            }
            if (_clip)
            {
                _src.Stop();
                _src.clip = _clip;
                _src.Play();
            }
            _start = Time.unscaledTime;
        }

        private void OnGUI()
        {
            float t = Time.unscaledTime - _start;
            if (t > Duration || !_tex) return;
            GUI.depth = -1000; // drawn over chat, the HUD and menus
            // pop in with an overshoot, then fade out at the end
            float pop = t < 0.25f ? Mathf.Sin(t / 0.25f * Mathf.PI * 0.75f) / Mathf.Sin(Mathf.PI * 0.75f) * 1.1f : 1f;
            float fade = Mathf.Clamp01((Duration - t) / 0.3f);
            float size = Mathf.Min(Screen.width, Screen.height) * 0.85f * pop * fade;
            float aspect = (float)_tex.width / Mathf.Max(1, _tex.height);
            float w = size * aspect, h = size;
            // a little shake that dies down over the first two seconds
            float shake = Mathf.Max(0f, (1f - t / 2f)) * Screen.height * 0.012f;
            float ox = Mathf.Sin(t * 53f) * shake, oy = Mathf.Cos(t * 47f) * shake;
            GUI.DrawTexture(new Rect((Screen.width - w) / 2f + ox, (Screen.height - h) / 2f + oy, w, h), _tex, ScaleMode.ScaleToFit);
            // the caption underneath, once it has settled
            if (_caption == null)
                _caption = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(24, Screen.height / 22), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
            if (t > 1.5f)
                GUI.Label(new Rect(0f, Screen.height * 0.86f, Screen.width, Screen.height * 0.10f), "<color=#9fff7a>GOTCHA! It's just a prank :)</color>", _caption);
        }
        private GUIStyle _caption;

        private static byte[] Resource(string name)
        {
            using (var s = typeof(Prank).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) { Plugin.Log.LogWarning("Prank: missing " + name); return null; }
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }
        private static Texture2D LoadTexture()
        {
            var bytes = Resource("HowToFishMon.prank.jpg");
            if (bytes == null) return null;
            var tex = new Texture2D(2, 2);
            // ImageConversion.LoadImage(tex, bytes) through reflection
            MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            if (load == null || !(bool)load.Invoke(null, new object[] { tex, bytes })) return null;
            return tex;
        }
        /// <summary>Reads a plain 16-bit PCM WAV from the embedded resources into an AudioClip.</summary>
        private static AudioClip LoadWav()
        {
            var wav = Resource("HowToFishMon.prank.wav");
            if (wav == null || wav.Length < 44) return null;
            int channels = 1, rate = 22050;
            int p = 12, len;
            while (p + 8 <= wav.Length)
            {
                var id = Encoding.ASCII.GetString(wav, p, 4);
                len = BitConverter.ToInt32(wav, p + 4);
                p += 8;
                if (id == "fmt ") { channels = BitConverter.ToInt16(wav, p + 2); rate = BitConverter.ToInt32(wav, p + 4); }
                else if (id == "data")
                {
                    int n = Mathf.Min(len, wav.Length - p) / 2;
                    var samples = new float[n];
                    for (int i = 0; i < n; i++) samples[i] = BitConverter.ToInt16(wav, p + i * 2) / 32768f;
                    var clip = AudioClip.Create("prank", n / Mathf.Max(1, channels), Mathf.Max(1, channels), rate, false);
                    typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(clip, new object[] { samples, 0 });
                    return clip;
                }
                p += len + (len & 1);
            }
            return null;
        }
    }
}
