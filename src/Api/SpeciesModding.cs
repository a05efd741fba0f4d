using System;
using UnityEngine;

namespace HowToFishMon.Api;

/// <summary>Description of a species registered with a shared API.</summary>
public class SpeciesDef
{
    public string Key;
    public string Name;
    public string Description = "";
    public Color? Tint;
    public GameObject Prefab;
    public Mesh Mesh;
    public Texture Texture;
    public string Template = "Cod";
    public Vector3 MeshRotation = Vector3.zero;
    public float MeshScale = 1f;
    public bool AutoFit = true;
    public bool UseGameShader = true;
    public Material Material;
    public bool FitColliders = true;
    public int Worth = 10;
    public float Rarity = 1f;
    public string BaitFilter = "";
    public int Health = -1;
    public float WaterPull = 1f;
    public bool AllowShiny = true;
    public bool InJournal = true;
    public bool? Hostile = null;
    public bool KeepTemplateSkin;
    public int[] Islands = null;
    public bool? Endangered = null;

    public int FoodValue = -1;
    public int HealValue = -1;

    /// <summary>True when the species should appear at this island (1-5). Empty means any.</summary>
    public bool BitesOn(int island) => Islands == null || Islands.Length == 0 || Array.IndexOf(Islands, island) >= 0;

    /// <summary>The journal's "Where": islands plus bait, in words.</summary>
    public string WhereText
    {
        get
        {
            // Only the first and last entries are used, so {2, 3, 4} reads "Islands 2–4".
            string at = Islands == null || Islands.Length == 0 ? "Any island"
                : Islands.Length == 1 ? "Island " + Islands[0] + " only"
                : "Islands " + Islands[0] + "–" + Islands[Islands.Length - 1];
            // "HotDog,Standard Lure" becomes "HotDog, Standard Lure". A filter already written
            // with ", " is collapsed back to a single space.
            string bait = string.IsNullOrEmpty(BaitFilter) ? "any bait" : BaitFilter.Replace(",", ", ").Replace("  ", " ");
            return at + "  ·  " + bait;
        }
    }

    public string SourcePlugin { get; internal set; }

    public MonType Type1 = MonType.Water;
    public MonType Type2;
    public int[] BaseStats = null;
    public EvoStage[] Evolutions = null;

    /// <summary>Fresh runtime Material per custom species.</summary>
    public Material RuntimeMaterial { get; internal set; }
    /// <summary>
    /// A byte holds item ids from 0 to 255 only.
    /// </summary>
    public byte RuntimeItemId { get; internal set; }
    public bool Live { get; internal set; }
}

/// <summary>Retries the species build each frame until it is done or nothing is registered.</summary>
internal class SpeciesBuilder : MonoBehaviour
{
    void Update()
    {
        Injector.TryBuild();
        // This is checked after TryBuild, so the frame that finishes the build also stops the
        // retries.
        if (Injector.AlreadyBuilt || FishMonAPI.All.Count == 0) enabled = false;
    }
}
