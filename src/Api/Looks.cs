using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace HowToFishMon.Api;

/// <summary>Puts a species' looks on its fish: colours, textures, or the game's own shader, and fits the model to the fish.</summary>
internal static class Looks
{
    // Material colour properties to try, in order. The first one the shader actually has is tinted.
    private static readonly string[] ColorSlots = { "_BaseColor", "_Color", "_MainColor", "_Tint", "_TintColor" };

    // Texture slots a tint can also be painted onto.
    private static readonly string[] TextureSlots = { "_BaseMap", "_MainTex", "_BaseColorMap" };

    // Palette textures recoloured for tinting, one per source texture.
    private static readonly Dictionary<string, Texture2D> Recoloured = new Dictionary<string, Texture2D>();

    private static bool _loggedShader;

    /// <summary>
    /// A prefab wins over a mesh when both are set.
    /// </summary>
    public static void Apply(GameObject clone, SpeciesDef d, Creature basis,
        FieldInfo itemMesh, FieldInfo dripMesh)
    {
        if (d.Prefab != null)
        {
            GraftPrefab(clone, d, basis, itemMesh, dripMesh);
        }
        else if (d.Mesh != null)
        {
            SwapMesh(clone, d, basis, itemMesh, dripMesh);
        }

        // A prefab brings its own materials, so repainting is only for the template's own or
        // swapped meshes.
        if (d.Prefab == null && (d.Material != null || d.Texture != null || d.Tint.HasValue))
        {
            Repaint(clone, d);
        }

        // Quiet runs last so a grafted prefab's lights and particles are switched off too.
        if (!d.AllowShiny)
        {
            Quiet(clone);
        }
    }

    // Gives every renderer of the clone the species' material, or copies of its own with the species' texture and tint.
    private static void Repaint(GameObject clone, SpeciesDef d)
    {
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r.sharedMaterials.Length == 0)
            {
                continue;
            }

            var mats = new Material[r.sharedMaterials.Length];
            for (var i = 0; i < mats.Length; i++)
            {
                if (d.Material != null)
                {
                    // The species' material is shared as is, not copied, so every slot of every
                    // renderer points at one instance.
                    mats[i] = d.Material;
                    continue;
                }

                var src = r.sharedMaterials[i];
                if (src == null)
                {
                    continue;
                }

                // A copy per slot, so the template's own material is never touched.
                var m = new Material(src);
                m.name = $"{src.name}_{d.Key}";

                if (d.Texture != null)
                {
                    foreach (var slot in TextureSlots)
                    {
                        if (m.HasProperty(slot))
                        {
                            m.SetTexture(slot, d.Texture);
                        }
                    }

                    // Pal/Holo swaps which map a shader shows, and would hide it.
                    if (m.HasProperty("_Use_Skin"))
                    {
                        m.SetInt("_Use_Skin", 0);
                    }

                    if (m.HasProperty("_Rainbow_Skin"))
                    {
                        m.SetInt("_Rainbow_Skin", 0);
                    }
                }

                if (d.Tint.HasValue)
                {
                    TintMaterial(m, d.Tint.Value);
                    // Dim scales whatever emission is there, so it must run once per fresh copy. A
                    // second call on one material would apply the brightness twice.
                    Dim(m);
                }

                Object.DontDestroyOnLoad(m);
                mats[i] = m;
            }

            r.sharedMaterials = mats;

            // Only the first renderer's first slot is kept, and only when nothing set one before.
            if (d.RuntimeMaterial == null && mats.Length > 0)
            {
                d.RuntimeMaterial = mats[0];
            }
        }
    }

    private static Texture2D RecolourPalette(Texture src, Color tint)
    {
        // The key is the source's identity hash plus the tint's RGB hex, so the tint's alpha
        // doesn't split the cache. A cached texture that has since been destroyed counts as
        // missing and is rebuilt.
        var key = $"{RuntimeHelpers.GetHashCode(src)}_{ColorUtility.ToHtmlStringRGB(tint)}";
        if (Recoloured.TryGetValue(key, out var cached) && cached)
        {
            return cached;
        }

        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        // The source is drawn into a render texture and read back from there, so its pixels can be
        // read whether or not the texture itself is readable. The active render target is put back
        // before the temporary one is released.
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;

        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, mipChain: false);
        tex.name = $"{src.name}_{key}";
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        // Rescale the tint's brightness to the one it started from. Without this,
        // a dim tint comes out as almost black rather than a dark version of itself.
        var tintBrightness = Mathf.Max(0.05f, 0.299f * tint.r + 0.587f * tint.g + 0.114f * tint.b);

        var pixels = tex.GetPixels();
        for (var i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            var lum = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b;
            // With tint (1,0,0), whose brightness is 0.299, a grey pixel at 0.5 gives 0.5 / 0.299
            // = 1.67, clamped to 1.6, so mapped is (1.6,0,0). The lerp then gives (1.435, 0.075,
            // 0.075) before brightness, and red is clamped to 1. The 0.05 floor keeps a black tint
            // from dividing by zero.
            var mapped = tint * Mathf.Clamp(lum / tintBrightness, 0.15f, 1.6f);

            // Keep the pattern rather than painting each bit one flat colour.
            var c = Color.Lerp(p, mapped, 0.85f) * Brightness;

            // Alpha stays as it was, so an alpha-cut shader behaves exactly as before.
            pixels[i] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), p.a);
        }

        tex.SetPixels(pixels);
        tex.filterMode = src.filterMode;
        tex.wrapMode = src.wrapMode;
        tex.Apply(false, false);

        Object.DontDestroyOnLoad(tex);
        Recoloured[key] = tex;
        return tex;
    }

    // Texture slots a drip copy recolours.
    private static readonly string[] DripTextureSlots = { "_Colors", "_BaseMap", "_MainTex", "_BaseColorMap" };

    // Drip-coloured copies of source textures, one per source.
    private static readonly Dictionary<Texture, Texture2D> DripTextures = new Dictionary<Texture, Texture2D>();

    // Hue shift for the drip colours, as a fraction of the colour wheel.
    private const float DripHue = 0.45f;

    /// <summary>The same colour with its hue rotated, so the drip differs from the normal one.</summary>
    private static Color DripColor(Color c)
    {
        // A shift of 0.45 turns the hue by 162 degrees, so pure red (h 0) ends at h 0.45. Greys
        // have no saturation and come out unchanged. Saturation 0.8 becomes 0.92, and 0.9 is
        // capped at 1.
        Color.RGBToHSV(c, out var h, out var s, out var v);

        // A touch more saturation, for a clearer purple where the colour has any to spare.
        var shifted = Color.HSVToRGB((h + DripHue) % 1f, Mathf.Min(1f, s * 1.15f), v);
        // HSVToRGB gives alpha 1, so the source alpha is put back.
        shifted.a = c.a;
        return shifted;
    }

    private static Texture2D DripTexture(Texture src)
    {
        if (DripTextures.TryGetValue(src, out var cached) && cached)
        {
            return cached;
        }

        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;

        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, mipChain: false);
        tex.name = $"{src.name}_Drip";
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var pixels = tex.GetPixels();
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = DripColor(pixels[i]);
        }

        tex.SetPixels(pixels);
        tex.filterMode = src.filterMode;
        tex.wrapMode = src.wrapMode;
        tex.Apply(false, false);

        Object.DontDestroyOnLoad(tex);
        // Keyed on the texture object, so every material sharing a texture shares one drip copy,
        // across species too.
        DripTextures[src] = tex;
        return tex;
    }

    /// <summary>
    ///     Gives every material of a cloned drip model its own copy in the drip colours.
    /// </summary>
    private static void DripLook(GameObject visual, SpeciesDef d)
    {
        // Per model, so a model's slots sharing one material share its copy too.
        var copy = new Dictionary<Material, Material>();

        foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                var src = mats[i];
                if (src == null)
                {
                    continue;
                }

                if (!copy.TryGetValue(src, out var m))
                {
                    m = new Material(src);
                    m.name = $"{src.name}_Drip";

                    // Recoloured or it shows the normal colours rather than the purple.
                    var recoloured = false;
                    foreach (var slot in DripTextureSlots)
                    {
                        if (!m.HasProperty(slot) || m.GetTexture(slot) is not Texture tex)
                        {
                            continue;
                        }

                        // A failure on one slot is logged and the next slot is still tried.
                        // recoloured stays false only if no slot worked, and then the colour slots are
                        // shifted instead.
                        try
                        {
                            m.SetTexture(slot, DripTexture(tex));
                            recoloured = true;
                        }
                        catch (System.Exception e)
                        {
                            Plugin.Log.LogWarning(
                                $"Species '{d.Key}': couldn't make the drip colours from '{tex.name}': {e.Message}");
                        }
                    }

                    // No texture to carry the hue, so shift the colour slots instead.
                    if (!recoloured)
                    {
                        foreach (var slot in ColorSlots)
                        {
                            if (m.HasProperty(slot))
                            {
                                m.SetColor(slot, DripColor(m.GetColor(slot)));
                            }
                        }
                    }

                    Object.DontDestroyOnLoad(m);
                    copy[src] = m;
                }

                mats[i] = m;
            }

            r.sharedMaterials = mats;
        }
    }

    private static void TintMaterial(Material m, Color tint)
    {
        // A palette shader shows _Colors' own pixels rather than the colour, so
        // painting _BaseColor does nothing on its own. Recolour a copy instead.
        if (m.HasProperty("_Colors")
            && m.GetTexture("_Colors") is Texture palette)
        {
            try
            {
                m.SetTexture("_Colors", RecolourPalette(palette, tint));
                // Returning here leaves the colour slots untouched, so a palette tint isn't
                // applied twice.
                return;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't recolour palette '{palette.name}': {e.Message}");
            }

            // The palette couldn't be recoloured, so tint the colour slots instead.
        }

        var tinted = false;
        foreach (var slot in ColorSlots)
        {
            if (!m.HasProperty(slot))
            {
                continue;
            }

            var c = m.GetColor(slot);
            // Every colour slot the shader has is tinted, not just the first. This multiplies
            // rather than replaces: a white slot becomes the tint itself, a 0.5 grey slot half the
            // tint. Alpha is kept.
            m.SetColor(slot,
                new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
            tinted = true;
        }

        // Say so once instead of failing in silence.
        if (!tinted && !_loggedShader)
        {
            // The flag is shared by every material and species, so only the first shader with no
            // known colour slot is reported.
            _loggedShader = true;
            var shader = m.shader;
            var seen = new List<string>();
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                seen.Add($"{shader.GetPropertyName(i)}:{shader.GetPropertyType(i)}");
            }

            Plugin.Log.LogWarning(
                $"Couldn't tint shader '{shader.name}', it has no colour slot we know. "
                + $"Its properties: {string.Join(", ", seen)}");
        }
    }

    // ----- prefab / mesh -------------------------------------------------------------------

    /// <summary>
    ///     Instantiates one evolution stage under the given parent, stripped down, on the template's renderer layer,
    ///     and turned and scaled as the species asks.
    /// </summary>
    public static GameObject PrepareStage(EvoStage stage, SpeciesDef d, Creature basis, Transform parent)
    {
        var visual = Object.Instantiate(stage.Prefab, parent);
        visual.name = $"FishMon_Stage_{stage.Name}";
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.Euler(d.MeshRotation);
        visual.transform.localScale = Vector3.one * d.MeshScale;

        // The template's first renderer decides the layer, falling back to its root's layer.
        var layer = basis.GetComponentInChildren<Renderer>(true)?.gameObject.layer ?? basis.gameObject.layer;
        Prepare(visual, d, basis, layer);
        return visual;
    }

    // Behaviours other than Animator and Animation are switched off, colliders removed,
    // and everything put on the given layer.
    private static void Prepare(GameObject visual, SpeciesDef d, Creature basis, int layer)
    {
        foreach (var beh in visual.GetComponentsInChildren<Behaviour>(true))
        {
            // Animator and Animation stay on so the model keeps animating.
            if (beh == null || beh is Animator || beh is Animation)
            {
                continue;
            }

            beh.enabled = false;
        }

        foreach (var col in visual.GetComponentsInChildren<Collider>(true))
        {
            Object.Destroy(col);
        }

        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }

        if (d.UseGameShader)
        {
            ToGameShader(visual, d, GameMaterial(basis));
        }
    }

    /// <summary>The template's own fish material, to copy for a model that keeps its own textures.</summary>
    private static Material GameMaterial(Creature basis)
    {
        Material fallback = null;
        foreach (var r in basis.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var m in r.sharedMaterials)
            {
                if (m == null)
                {
                    continue;
                }

                // A material with a palette slot wins outright. Otherwise the first non-null one
                // is the fallback, and null means the template has no material.
                if (m.HasProperty("_Colors"))
                {
                    return m;
                }

                fallback ??= m;
            }
        }

        return fallback;
    }

    // The game material's colour offsets are logged only once.
    private static bool _loggedOffsets;

    /// <summary>Puts every material of a model on a copy of the game's fish material, with the model's own texture as its palette.</summary>
    private static void ToGameShader(GameObject visual, SpeciesDef d, Material game)
    {
        if (game == null || !game.HasProperty("_Colors"))
        {
            Plugin.Log.LogWarning(
                $"Species '{d.Key}': the template has no game fish material to copy, keeping the bundle's own materials.");
            return;
        }

        if (!_loggedOffsets && game.HasProperty("_Color_Offset"))
        {
            _loggedOffsets = true;
            Plugin.Log.LogInfo(
                $"Game fish material '{game.name}': " +
                $"_Color_Offset {game.GetVector("_Color_Offset")}, " +
                $"_Color_Offset_2 {(game.HasProperty("_Color_Offset_2") ? game.GetVector("_Color_Offset_2").ToString() : "-")}");
        }

        // One per material copied, so slots sharing one material share its copy too.
        var copy = new Dictionary<Material, Material>();

        foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                var src = mats[i];

                // A slot with no material takes the game's, texture and all.
                var source = src != null ? src : game;

                // Copies are keyed on the source, so every empty slot shares the one copy made
                // from the game material.
                if (copy.TryGetValue(source, out var made))
                {
                    mats[i] = made;
                    continue;
                }

                // The first texture the model's material has.
                Texture tex = null;
                if (src != null)
                {
                    // Palette first, then the usual base-colour slots; the first slot that holds a
                    // texture wins.
                    foreach (var slot in new[] { "_Colors", "_BaseMap", "_MainTex", "_BaseColorMap" })
                    {
                        if (tex == null && src.HasProperty(slot))
                        {
                            tex = src.GetTexture(slot);
                        }
                    }
                }

                if (tex == null)
                {
                    tex = d.Texture;
                }

                if (tex == null)
                {
                    Plugin.Log.LogWarning(
                        $"Species '{d.Key}': a material has no texture, so it " +
                        "can't be put on the game's shader. Give it a palette texture.");
                    // The slot keeps its own material and nothing is cached for it, so each
                    // further slot with that material warns again.
                    continue;
                }

                var m = new Material(game);
                m.name = $"FishMon_{d.Key}_{(src != null ? src.name : "palette")}";

                // Just the one texture slot, and none of the game slots that drive other behaviour.
                m.SetTexture("_Colors", tex);
                Dim(m);

                // 0 rather than left alone, as the template's own skin is often 1 and swaps the palette for another one.
                if (m.HasProperty("_Use_Skin"))
                {
                    m.SetFloat("_Use_Skin", 0f);
                }

                if (m.HasProperty("_Rainbow_Skin"))
                {
                    m.SetFloat("_Rainbow_Skin", 0f);
                }

                Object.DontDestroyOnLoad(m);
                copy[source] = mats[i] = m;
            }

            r.sharedMaterials = mats;
        }
    }

    /// <summary>Fits the clone's own solid colliders, outside the model, to the model's bounds.</summary>
    private static void FitColliders(GameObject clone, GameObject visual, SpeciesDef d)
    {
        var root = clone.transform;
        if (!TryBounds(visual, root.worldToLocalMatrix, out var bounds))
        {
            return;
        }

        var fitted = 0;
        foreach (var col in clone.GetComponentsInChildren<Collider>(true))
        {
            // Colliders inside the model are skipped because Prepare's Object.Destroy hasn't taken
            // effect yet this frame, so they are still found here. Triggers keep their own shape.
            if (col.isTrigger || col.transform.IsChildOf(visual.transform))
            {
                continue;
            }

            // The model's bounds in the collider's own space.
            var local = Transform(bounds, col.transform.worldToLocalMatrix * root.localToWorldMatrix);
            switch (col)
            {
                case BoxCollider box:
                {
                    box.center = local.center;
                    box.size = local.size;
                    break;
                }
                case SphereCollider sphere:
                {
                    sphere.center = local.center;
                    // The largest half-extent, so the sphere covers the box's longest side but not
                    // its corners.
                    sphere.radius = Mathf.Max(local.extents.x, Mathf.Max(local.extents.y, local.extents.z));
                    break;
                }
                case CapsuleCollider capsule:
                {
                    var axis = LongestAxis(local.size);
                    capsule.center = local.center;
                    capsule.direction = axis;
                    capsule.height = local.size[axis];
                    // Local size (4, 1, 2) gives axis x, height 4 and radius 1, half the larger of
                    // the other two sides.
                    capsule.radius = Mathf.Max(local.size[(axis + 1) % 3], local.size[(axis + 2) % 3]) / 2f;
                    break;
                }
                case MeshCollider meshCollider:
                {
                    // Only the model's first mesh filter is used; skinned meshes aren't picked up
                    // here.
                    var mf = visual.GetComponentInChildren<MeshFilter>(true);
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }

                    if (mf.transform != col.transform)
                    {
                        // The mesh sits elsewhere, so a new collider goes on it and the old one is switched off.
                        col.enabled = false;
                        var added = mf.gameObject.AddComponent<MeshCollider>();
                        added.sharedMesh = mf.sharedMesh;
                        added.convex = true;
                        added.sharedMaterial = meshCollider.sharedMaterial;
                    }
                    else
                    {
                        meshCollider.sharedMesh = mf.sharedMesh;
                        meshCollider.convex = true;
                    }

                    break;
                }
                default:
                    // Other collider types are left as they were and aren't counted.
                    continue;
            }

            fitted++;
        }

        Plugin.Log.LogInfo(
            $"Species '{d.Key}': fitted {fitted} collider(s) to its model " +
            $"({bounds.size.x:0.00} x {bounds.size.y:0.00} x {bounds.size.z:0.00} m).");
    }

    /// <summary>The combined bounds of every mesh of <paramref name="visual" />, in the space <paramref name="toRoot" /> leads to.</summary>
    private static bool TryBounds(GameObject visual, Matrix4x4 toRoot, out Bounds bounds)
    {
        bounds = default;
        var found = false;
        foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
        {
            // A skinned mesh is measured by its shared mesh's stored bounds, not its current pose.
            var mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            var b = Transform(mesh.bounds, toRoot * r.transform.localToWorldMatrix);
            if (!found)
            {
                bounds = b;
                found = true;
            }
            else
            {
                bounds.Encapsulate(b);
            }
        }

        // False when the model has no mesh at all, and then no collider is changed.
        return found;
    }

    /// <summary>The axis-aligned bounds of all eight corners of <paramref name="b" /> moved by <paramref name="m" />.</summary>
    private static Bounds Transform(Bounds b, Matrix4x4 m)
    {
        var result = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
        // Bit 0 picks max x, bit 1 max y, bit 2 max z. Corner 0 is the min, already used to start.
        for (var i = 1; i < 8; i++)
        {
            result.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                (i & 1) != 0 ? b.max.x : b.min.x,
                (i & 2) != 0 ? b.max.y : b.min.y,
                (i & 4) != 0 ? b.max.z : b.min.z)));
        }

        return result;
    }

    /// <summary>The configured brightness for custom fish, kept within 0.1 to 2.</summary>
    private static float Brightness => Mathf.Clamp(Plugin.CustomFishBrightness.Value, 0.1f, 2f);

    /// <summary>Scales the emission a shader bakes in by the same brightness as the colours.</summary>
    private static void Dim(Material m)
    {
        if (m.HasProperty("_Emission"))
        {
            // Only a float _Emission is scaled; a shader without it keeps its emission.
            m.SetFloat("_Emission", m.GetFloat("_Emission") * Brightness);
        }
    }

    /// <summary>A scale divisor that can't be zero.</summary>
    private static float NonZero(float f) => Mathf.Abs(f) < 1e-5f ? 1f : f;

    // The template's shiny and non-shiny roots; true only when it has both.
    private static bool ShinyToggles(GameObject clone,
        out Transform on, out Transform off)
    {
        var c = clone.GetComponent<Creature>();
        // Both roots come from the creature's private fields by name. A missing field or a
        // non-GameObject value counts as no root.
        on = AccessTools.Field(typeof(Creature), "_enableOnShiny")?.GetValue(c) is GameObject a
            ? a.transform
            : null;
        off = AccessTools.Field(typeof(Creature), "_disableOnShiny")?.GetValue(c) is GameObject b
            ? b.transform
            : null;
        return on != null && off != null;
    }

    private static bool Under(Transform t, Transform parent) =>
        parent != null && (t == parent || t.IsChildOf(parent));

    /// <summary>
    ///     One copy of <paramref name="src" /> under the anchor: at the given position, pointed along the root's
    ///     orientation, sized so it comes out at the root's own world scale.
    /// </summary>
    private static GameObject Place(GameObject src, Transform anchor, Vector3 position, Transform root,
        SpeciesDef d, string name)
    {
        var go = Object.Instantiate(src, anchor);
        go.name = name;
        // World position and rotation are set after parenting, so the anchor's own transform
        // doesn't add to them.
        go.transform.position = position;
        go.transform.rotation = root.rotation * Quaternion.Euler(d.MeshRotation);

        var rootScale = root.lossyScale;
        var anchorScale = anchor.lossyScale;
        // Dividing the root's world scale by the anchor's gives the copy the root's world scale. A
        // root of 2 under an anchor of 4 gets local 0.5, which is world 2, and then MeshScale
        // multiplies in. NonZero keeps a flat anchor axis from dividing by zero.
        go.transform.localScale = new Vector3(
            rootScale.x / NonZero(anchorScale.x), rootScale.y / NonZero(anchorScale.y), rootScale.z / NonZero(anchorScale.z)) * d.MeshScale;

        return go;
    }

    /// <summary>Puts a bundle's prefab in instead of the template's own meshes, with a drip copy where the template has a shiny form.</summary>
    private static void GraftPrefab(GameObject clone, SpeciesDef d, Creature basis,
        FieldInfo itemMesh, FieldInfo dripMesh)
    {
        var meshes = clone.GetComponentsInChildren<MeshFilter>(true);
        var skinned = clone.GetComponentsInChildren<SkinnedMeshRenderer>(true);

        // Where the template's own meshes sit, collected before they're hidden.
        var templateMeshTransforms = new List<Transform>();
        foreach (var mf in meshes)
        {
            templateMeshTransforms.Add(mf.transform);
        }

        foreach (var sm in skinned)
        {
            templateMeshTransforms.Add(sm.transform);
        }

        foreach (var mf in meshes)
        {
            var r = mf.GetComponent<Renderer>();
            if (r)
            {
                r.enabled = false;
            }
        }

        foreach (var sr in skinned)
        {
            sr.enabled = false;
        }

        var gotShiny = ShinyToggles(clone, out var onShiny, out var offShiny);
        var inHand = AccessTools.Field(typeof(Item), "_inHandHolder")?.GetValue(clone.GetComponent<Item>()) is GameObject h
            ? h.transform
            : null;

        // The first mesh under the non-shiny root, under the shiny root, and outside both;
        // meshes in the in-hand holder are skipped.
        Transform normalAnchor = null;
        Transform plainAnchor = null;
        Transform dripAnchor = null;
        foreach (var t in templateMeshTransforms)
        {
            // Meshes in the in-hand holder are never taken as an anchor.
            if (Under(t, inHand))
            {
                continue;
            }

            // Shiny is tested first, so a mesh under both roots counts as drip.
            if (gotShiny && Under(t, onShiny))
            {
                dripAnchor ??= t;
            }
            else if (gotShiny && Under(t, offShiny))
            {
                normalAnchor ??= t;
            }
            else
            {
                plainAnchor ??= t;
            }
        }

        // Without a normal mesh, fall back to a plain one, the non-shiny root, or the clone itself.
        normalAnchor ??= plainAnchor != null ? plainAnchor : gotShiny ? offShiny : clone.transform;

        // A drip copy is only needed when the model hangs under the non-shiny root.
        var needsDripCopy = gotShiny && Under(normalAnchor, offShiny);

        // Without a shiny mesh, the drip copy goes straight under the shiny root.
        if (dripAnchor == null)
        {
            dripAnchor = onShiny;
        }

        var body = Place(d.Prefab, normalAnchor, normalAnchor.position, clone.transform, d, "FishMon_Visual");
        Prepare(body, d, basis, normalAnchor.gameObject.layer);

        GameObject drip = null;
        // Only when the body hangs under the non-shiny root. Otherwise it stays on in both forms,
        // as the log below says. The copy is placed at the body's own position so the two forms
        // line up.
        if (needsDripCopy)
        {
            // A copy of the model for the shiny form, without colliders, on the model's layer and in the drip colours.
            drip = Place(body, dripAnchor, normalAnchor.position, clone.transform, d, "FishMon_Visual_Drip");
            foreach (var col in drip.GetComponentsInChildren<Collider>(true))
            {
                // Prepare removed the body's colliders with Object.Destroy, which only takes
                // effect at the end of the frame. The copy made from the body therefore still
                // carries them, and DestroyImmediate removes them before anything else sees the
                // copy.
                Object.DestroyImmediate(col);
            }

            foreach (var t in drip.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = normalAnchor.gameObject.layer;
            }

            DripLook(drip, d);
        }

        Plugin.Log.LogInfo(
            $"Species '{d.Key}': drip model {(needsDripCopy ? $"added under '{dripAnchor.name}'" : gotShiny ? "not needed, the normal one stays on" : "not needed, the template has no drip switch")}.");

        if (d.FitColliders)
        {
            FitColliders(clone, body, d);
        }

        // The item's renderer lists get the new model's renderers, drip copy included.
        var renders = new List<Renderer>(body.GetComponentsInChildren<Renderer>(true));
        if (drip != null)
        {
            renders.AddRange(drip.GetComponentsInChildren<Renderer>(true));
        }

        var item = clone.GetComponent<Item>();
        // The lists are refilled in place, so the Item keeps holding the same list object. With no
        // new renderers, the template's lists stay as they were.
        if (renders.Count > 0)
        {
            if (AccessTools.Field(typeof(Item), "_renderers")?.GetValue(item) is List<Renderer> rs)
            {
                rs.Clear();
                rs.AddRange(renders);
            }
        }

        if (renders.Count > 0 && d.KeepTemplateSkin)
        {
            // The skin renderer list too, when the species keeps the template's skin.
            if (AccessTools.Field(typeof(Item), "_skinRenderers")?.GetValue(item) is List<Renderer> skin)
            {
                skin.Clear();
                skin.AddRange(renders);
            }
        }

        // The item's and creature's mesh fields get the model's first mesh.
        var first = body.GetComponentInChildren<MeshFilter>(true);
        if (first != null && first.sharedMesh != null)
        {
            itemMesh?.SetValue(item, first.sharedMesh);
            // A prefab with no MeshFilter, such as a skinned-only one, leaves both mesh fields
            // alone.
            dripMesh?.SetValue(clone.GetComponent<Creature>(), first.sharedMesh);

            var r = first.GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null)
            {
                d.RuntimeMaterial = r.sharedMaterial;
            }
        }
    }

    /// <summary>Swaps the body mesh in place, for a template made of plain mesh filters.</summary>
    private static void SwapMesh(GameObject clone, SpeciesDef d, Creature basis,
        FieldInfo itemMesh, FieldInfo dripMesh)
    {
        var meshes = clone.GetComponentsInChildren<MeshFilter>(true);
        // With no mesh filter there's nothing to swap the mesh into.
        if (meshes.Length == 0)
        {
            Plugin.Log.LogError(
                $"Species '{d.Key}': template '{basis.name}' is a skinned mesh and can't " +
                "take a Mesh. Give a Prefab or pick another template.");
            return;
        }

        // With AutoFit, the mesh is sized to the template and turned to lie along its longest axis.
        var templateBounds = CombinedBounds(clone);
        var scale = 1f;
        var align = Vector3.zero;
        // A template with no measurable size keeps scale 1 and no alignment.
        if (d.AutoFit && templateBounds.size.magnitude > 0.0001f)
        {
            // Sizes compare bounding-box diagonals. A template diagonal of 2 and a mesh diagonal
            // of 0.5 give a scale of 4, before MeshScale multiplies in.
            var meshSize = d.Mesh.bounds.size.magnitude;
            if (meshSize > 0.0001f)
            {
                scale = templateBounds.size.magnitude / meshSize;
            }

            align = AlignAxes(d.Mesh.bounds, templateBounds);
        }

        // If Bake couldn't read the mesh, fitted is the bundle's own mesh, and the fields below
        // get that.
        var fitted = Bake(d.Mesh, scale * d.MeshScale, Quaternion.Euler(align) * Quaternion.Euler(d.MeshRotation));

        // One mesh for the shiny form and one for the rest take the new mesh; any others are hidden.
        var gotShiny = ShinyToggles(clone, out var onShiny, out var offShiny);
        var wroteNormal = false;
        var wroteShiny = false;
        for (var i = 0; i < meshes.Length; i++)
        {
            // The first mesh under the shiny root and the first outside it take the new mesh. For
            // a template with body, fin and shiny body, the body and shiny body get it and the fin
            // is hidden.
            var isShiny = gotShiny && Under(meshes[i].transform, onShiny);
            if (isShiny ? !wroteShiny : !wroteNormal)
            {
                meshes[i].sharedMesh = fitted;
                if (isShiny)
                {
                    wroteShiny = true;
                }
                else
                {
                    wroteNormal = true;
                }
            }
            else
            {
                // Extra meshes would just sit on top and spoil the shape.
                var r = meshes[i].GetComponent<Renderer>();
                if (r)
                {
                    r.enabled = false;
                }
            }
        }

        itemMesh?.SetValue(clone.GetComponent<Item>(), fitted);
        dripMesh?.SetValue(clone.GetComponent<Creature>(), fitted);
    }

    /// <summary>The combined local bounds of every mesh under <paramref name="root" />, each mesh's own bounds offset by its object's local position and stretched by its local scale.</summary>
    public static Bounds CombinedBounds(GameObject root)
    {
        var started = false;
        // Stays a zero box at the origin when nothing has a mesh, and SwapMesh then skips
        // auto-fitting.
        var total = new Bounds(Vector3.zero, Vector3.zero);

        void Add(Mesh mesh, Transform t)
        {
            if (mesh == null)
            {
                return;
            }

            // Only the object's local position and scale count, not its rotation or the parents
            // above it, so nested or turned meshes are measured roughly.
            var b = new Bounds(mesh.bounds.center + t.localPosition,
                Vector3.Scale(mesh.bounds.size, t.localScale));
            if (!started)
            {
                started = true;
                total = b;
            }
            else
            {
                total.Encapsulate(b);
            }
        }

        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            Add(mf.sharedMesh, mf.transform);
        }

        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Add(smr.sharedMesh, smr.transform);
        }

        return total;
    }

    /// <summary>The index of the largest component: 0 for x, 1 for y, 2 for z.</summary>
    private static int LongestAxis(Vector3 s) =>
        s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;

    /// <summary>
    ///     The rotation that lines the bundle's own long axis up with the template's, so the size comparison
    ///     isn't measuring a long-axis bound against a fish's front-to-back one.
    /// </summary>
    private static Vector3 AlignAxes(Bounds source, Bounds target)
    {
        var from = LongestAxis(source.size);
        var to = LongestAxis(target.size);
        // Only the longest axis of each is compared; the other two axes aren't matched.
        if (from == to)
        {
            return Vector3.zero;
        }

        if (from == 1 && to == 0)
        {
            return new Vector3(0, 0, -90);
        }

        if (from == 0 && to == 1)
        {
            return new Vector3(0, 0, 90);
        }

        if (from == 1 && to == 2)
        {
            return new Vector3(90, 0, 0);
        }

        if (from == 2 && to == 1)
        {
            return new Vector3(-90, 0, 0);
        }

        if (from == 2 && to == 0)
        {
            return new Vector3(0, 90, 0);
        }

        return new Vector3(0, -90, 0); // x <-> z
    }

    /// <summary>
    ///     Returns <paramref name="source" /> with its vertices scaled and turned, as a new mesh. The source itself isn't
    ///     changed, since it's the one Item and Creature both hold, and those have to keep agreeing with each other.
    /// </summary>
    private static Mesh Bake(Mesh source, float scale, Quaternion turn)
    {
        // An unreadable mesh can't give up its vertices, so the source comes back unchanged and
        // the caller's scale and turn are lost.
        if (!source.isReadable)
        {
            Plugin.Log.LogWarning(
                $"Mesh '{source.name}' isn't Read/Write enabled in its bundle, so it can't be " +
                "fitted. Tick Read/Write when building.");
            return source;
        }

        var m = new Mesh();
        m.name = $"{source.name}_fitted";

        var vertices = source.vertices;
        for (var i = 0; i < vertices.Length; i++)
        {
            // Normals are turned but not scaled. With one uniform scale their direction stays
            // right.
            vertices[i] = turn * vertices[i] * scale;
        }

        // Vertices go in before the triangles, as Unity rejects triangle indices beyond the
        // current vertex count. The source's index format comes first, so a mesh past 65535
        // vertices keeps its 32-bit indices.
        m.indexFormat = source.indexFormat;
        m.vertices = vertices;

        var normals = source.normals;
        var hadNormals = normals != null && normals.Length == vertices.Length;
        if (hadNormals)
        {
            for (var i = 0; i < normals.Length; i++)
            {
                normals[i] = turn * normals[i];
            }

            m.normals = normals;
        }

        m.uv = source.uv;
        if (source.uv2 != null && source.uv2.Length == vertices.Length)
        {
            m.uv2 = source.uv2;
        }

        if (source.colors32 != null && source.colors32.Length == vertices.Length)
        {
            m.colors32 = source.colors32;
        }

        // The submesh count is set first so each SetTriangles call has its slot.
        m.subMeshCount = source.subMeshCount;
        for (var i = 0; i < source.subMeshCount; i++)
        {
            m.SetTriangles(source.GetTriangles(i), i);
        }

        m.RecalculateBounds();
        if (!hadNormals)
        {
            // Only rebuilt when the source had no full set, one per vertex, so authored normals
            // survive. This has to come before RecalculateTangents, which works from the normals.
            m.RecalculateNormals();
        }

        m.RecalculateTangents();
        Object.DontDestroyOnLoad(m);
        return m;
    }

    /// <summary>Hides the shiny root and turns off the clone's lights and particle emission.</summary>
    private static void Quiet(GameObject clone)
    {
        var c = clone.GetComponent<Creature>();
        if (AccessTools.Field(typeof(Creature), "_enableOnShiny")?.GetValue(c) is GameObject on)
        {
            // If the shiny field is missing, the shiny root stays as it is.
            on.SetActive(false);
        }

        foreach (var light in clone.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }

        foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The emission module is a handle: setting enabled on it writes straight to the
            // particle system, with nothing assigned back. Particles already alive play out.
            var em = ps.emission;
            em.enabled = false;
        }
    }
}
