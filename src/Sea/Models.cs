/*
 * Loads fish meshes and one shared palette texture from resources embedded in the assembly. Get
 * turns a model name into a resource file name, parses the OBJ text into a Unity mesh and wraps it
 * in a new GameObject under one hidden holder that survives scene loads. Palette decodes a PNG
 * once, scales every pixel by the configured brightness and caches the result. A failed decode
 * leaves the cache empty, so the next access tries again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace HowToFishMon.Sea
{
    /// <summary>
    /// The wild ocean's fish models, read from meshes bundled with the mod.
    /// </summary>
    internal static class Models
    {
        private const string Prefix = "HowToFishMon.models.";
        /// <summary>
        /// Created on the first successful Get and kept inactive, so every model parented under it
        /// stays inactive in the hierarchy.
        /// </summary>
        private static UnityEngine.GameObject _holder;
        private static Texture2D _palette;

        /// <summary>
        /// All the ocean fish share one palette texture.
        /// </summary>
        public static Texture2D Palette
        {
            get
            {
                if (_palette != null) return _palette;
                var bytes = Read("palette.png");
                if (bytes == null) return null;
                _palette = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "FishMon_OceanPalette" };
                // LoadImage is looked up by reflection with the (Texture2D, byte[], bool)
                // signature. If it isn't found or the decode returns false, the half-made texture
                // is dropped and null is returned.
                var load = typeof(UnityEngine.ImageConversion)
                    .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (load == null || !(bool)load.Invoke(null, new object[] { _palette, bytes, false }))
                {
                    Plugin.Log.LogWarning("Couldn't read the ocean palette.");
                    _palette = null;
                    return null;
                }
                _palette.filterMode = FilterMode.Point;
                _palette.wrapMode = TextureWrapMode.Clamp;
                // Scale the whole palette by the configured brightness.
                float k = Mathf.Clamp(Plugin.CustomFishBrightness.Value, 0.1f, 2f);
                var px = _palette.GetPixels();
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color(Mathf.Clamp01(px[i].r * k), Mathf.Clamp01(px[i].g * k), Mathf.Clamp01(px[i].b * k), px[i].a);
                _palette.SetPixels(px);
                // Kept readable.
                _palette.Apply(false, false);
                UnityEngine.Object.DontDestroyOnLoad(_palette);
                return _palette;
            }
        }

        /// <summary>A fresh copy of a bundled model, or null if it isn't there.</summary>
        public static GameObject Get(string name)
        {
            // Spaces are removed and the name is lower-cased, so "Blue Tang" looks for
            // HowToFishMon.models.bluetang.obj. Each call parses again and builds its own Mesh. A
            // missing resource or a faceless model gives null before any holder is made.
            var text = ReadText(name.Replace(" ", "").ToLowerInvariant() + ".obj");
            if (text == null) return null;
            var mesh = ParseObj(text, name);
            if (mesh == null) return null;

            if (_holder == null)
            {
                _holder = new GameObject("FishMon_OceanModels");
                _holder.SetActive(false);
                _holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The renderer gets one material slot with nothing in it; no material is assigned
            // here.
            go.AddComponent<MeshRenderer>().sharedMaterials = new Material[1];
            return go;
        }

        /// <summary>
        /// v, vt and vn lines fill lookup lists, and f lines build the output vertices. Only faces
        /// with exactly three corners are read; other face lines are skipped. OBJ indices start at
        /// 1, hence the -1 on each lookup.
        /// </summary>
        private static Mesh ParseObj(string text, string name)
        {
            var pos = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var nrm = new System.Collections.Generic.List<Vector3>();
            var verts = new System.Collections.Generic.List<Vector3>();
            var outUv = new System.Collections.Generic.List<Vector2>();
            var outN = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            // Faces read "v/t/n" per corner; every unique combination becomes one vertex.
            var seen = new System.Collections.Generic.Dictionary<string, int>();
            var inv = CultureInfo.InvariantCulture;

            foreach (var line in text.Split('\n'))
            {
                var s = line.Trim().Split(' ');
                if (s.Length < 3) continue;
                if (s[0] == "v") pos.Add(new Vector3(float.Parse(s[1], inv), float.Parse(s[2], inv), float.Parse(s[3], inv)));
                else if (s[0] == "vt") uv.Add(new Vector2(float.Parse(s[1], inv), float.Parse(s[2], inv)));
                else if (s[0] == "vn") nrm.Add(new Vector3(float.Parse(s[1], inv), float.Parse(s[2], inv), float.Parse(s[3], inv)));
                else if (s[0] == "f" && s.Length == 4)
                {
                    for (int k = 1; k <= 3; k++)
                    {
                        // Example: corners "1/1/1" and "2/2/1" used by two triangles make two
                        // vertices, not four, because the second sighting reuses the stored index.
                        if (!seen.TryGetValue(s[k], out int idx))
                        {
                            var p = s[k].Split('/');
                            idx = seen[s[k]] = verts.Count;
                            verts.Add(pos[int.Parse(p[0], inv) - 1]);
                            // A corner with no texture or normal index, such as "3" or "3//2",
                            // gets a zero UV or zero normal in its place.
                            outUv.Add(p.Length > 1 && p[1].Length > 0 ? uv[int.Parse(p[1], inv) - 1] : Vector2.zero);
                            outN.Add(p.Length > 2 && p[2].Length > 0 ? nrm[int.Parse(p[2], inv) - 1] : Vector3.zero);
                        }
                        tris.Add(idx);
                    }
                }
            }
            if (tris.Count == 0)
            {
                Plugin.Log.LogWarning("Model '" + name + "' has no faces.");
                return null;
            }
            var mesh = new Mesh { name = "FishMon_" + name };
            // 16-bit indices stop at 65535, so larger meshes switch to 32-bit indices before the
            // triangles are set.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Vertices go in first so every index in tris points at an existing vertex when
            // SetTriangles checks them.
            mesh.SetVertices(verts);
            mesh.SetUVs(0, outUv);
            mesh.SetTriangles(tris, 0);
            // File normals are used only when there were vn lines; otherwise they are computed
            // from the triangles. Tangents come last because they need the normals and UVs.
            if (nrm.Count > 0) mesh.SetNormals(outN);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            return mesh;
        }

        private static byte[] Read(string file)
        {
            // The resource name is Prefix plus the file name; a missing resource gives a null
            // stream and a null result.
            using (var stream = typeof(Models).Assembly.GetManifestResourceStream(Prefix + file))
            {
                if (stream == null) return null;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static string ReadText(string file)
        {
            var bytes = Read(file);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
    }
}
