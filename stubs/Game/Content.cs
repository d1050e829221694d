// Stand-in of the host game's content registries (assembly_valheim): ObjectDB (items, recipes,
// status effects), ZNetScene (network prefabs), recipes, build pieces and piece tables,
// crafting stations, the localization table, and the small helpers the plugin calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// <summary>A prefab's name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static Camera? GetMainCamera() => Camera.main;

    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject go) { }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;

    public List<StatusEffect> m_StatusEffects = new();
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Copies the other database's content into this one (the game does this for the menu's copy).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        m_recipes = other.m_recipes.ToList();
        m_StatusEffects = other.m_StatusEffects.ToList();
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject? GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject? GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject? item) ? item : null;

    public StatusEffect? GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;

    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject? GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject? GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject? prefab) ? prefab : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item = null!;
    public int m_amount = 1;
    public CraftingStation? m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem = null!;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public PieceCategory m_category;
    public CraftingStation? m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<Piece.PieceCategory> m_categories = new();
    public List<string> m_categoryLabels = new();
}

public class StationExtension : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public List<StationExtension> m_attachedExtensions = new();

    /// <summary>One level for the station itself, one more for each extension attached to it.</summary>
    public int GetLevel(bool checkExtensions = true) => 1 + GetExtentionCount(checkExtensions);

    /// <summary>The attached extensions (checkExtensions makes the game look for them anew first; here they are kept in the list).</summary>
    public int GetExtentionCount(bool checkExtensions = true) => m_attachedExtensions.Count;
}

public class Localization
{
    public static Localization? m_instance;
    private readonly Dictionary<string, string> m_translations = new();
    private static readonly Regex Word = new(@"\$([A-Za-z0-9_]+)");

    /// <summary>Made on first use, when the game sets up the selected language.</summary>
    public static Localization instance
    {
        get
        {
            if (m_instance != null) return m_instance;
            m_instance = new Localization();
            m_instance.LoadCSV(m_instance.GetSelectedLanguage());
            return m_instance;
        }
    }

    /// <summary>Loads the game's own translations of the language (none in the stand-in); mods add theirs after it.</summary>
    public bool LoadCSV(string language) => true;

    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $key with its translation; a key with none stays as it is.</summary>
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : Word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string? word) ? word : m.Value);
}
