// Stand-in of the host game's own content (assembly_valheim): blank prefabs of the game's items,
// crafting stations, hammer and player that the plugin's recipes, pieces and code name.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

public static class VanillaContent
{
    /// <summary>The game's items that the plugin names.</summary>
    public static readonly string[] ItemNames =
    {
        "Wood", "Bronze", "BronzeNails", "LeatherScraps", "Feathers", "Iron", "Barley", "YggdrasilWood", "LinenThread",
        "Blackwood", "FlametalNew", "CelestialFeather", "Silver", "BlackMetal", "Thistle", "Dandelion", "Resin", "DeerHide",
        "TrollHide", "RawMeat", "WolfPelt", "FreezeGland", "LoxPelt", "Tar", "ScaleHide", "Sap", "AskHide", "CharcoalResin",
        "AncientSeed", "RoundLog", "ElderBark", "Carapace", "Eitr", "MorgenSinew", "Hammer",
        "BlackCore", "BlackMarble", "Coins", "Crystal", "FineWood", "Flint", "GemstoneBlue", "GemstoneGreen", "GemstoneRed",
        "Grausten", "Guck", "Needle", "Obsidian", "Ooze", "ProustitePowder", "Stone", "TrophyCultist", "TrophyFallenValkyrie",
        "TrophyGjall", "TrophyGreydwarfShaman", "TrophyMorgen", "TrophyWolf", "UndeadBjornRibcage", "WolfClaw", "WolfFang"
    };

    /// <summary>The game's crafting stations, by prefab name and station name.</summary>
    public static readonly (string prefab, string name)[] Stations =
    {
        ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("piece_cauldron", "$piece_cauldron"),
        ("piece_artisanstation", "$piece_artisanstation"), ("piece_stonecutter", "$piece_stonecutter"),
        ("piece_magetable", "$piece_magetable"), ("blackforge", "$piece_blackforge")
    };

    public static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(Storage.transform);
        go.SetActive(true);
        return go;
    }

    private static GameObject? _storage;

    private static GameObject Storage
    {
        get
        {
            if (_storage != null) return _storage;
            _storage = new GameObject("VanillaPrefabs");
            _storage.SetActive(false);
            return _storage;
        }
    }

    public static List<GameObject> CreateItems()
    {
        var items = new List<GameObject>();
        foreach (string name in ItemNames)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Every item here is a material that stacks to 50, while the game's items have their
            // own types and stack sizes; Coins, for example, stack far higher.
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            drop.m_itemData.m_dropPrefab = go;
            items.Add(go);
        }
        GameObject hammer = items.First(i => i.name == "Hammer");
        hammer.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        // The hammer gets an empty piece table here, while the game's hammer lists the vanilla
        // build pieces.
        hammer.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_buildPieces = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        return items;
    }

    public static List<GameObject> CreateScenePrefabs()
    {
        var prefabs = new List<GameObject>();
        foreach ((string prefab, string name) in Stations)
        {
            GameObject go = Prefab(prefab);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = name;
            go.AddComponent<CraftingStation>().m_name = name;
            prefabs.Add(go);
        }
        return prefabs;
    }

    /// <summary>The player prefab: body, animator with its bones, visuals, skills and network view.</summary>
    public static GameObject CreatePlayerPrefab()
    {
        GameObject go = Prefab("Player");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        GameObject visual = new("Visual");
        visual.transform.SetParent(go.transform);
        Animator animator = visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform);
        SkinnedMeshRenderer bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        foreach (HumanBodyBones bone in new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
        {
            var t = new GameObject(bone.ToString()).transform;
            t.SetParent(visual.transform);
            animator.SetBoneTransform(bone, t);
        }
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = bodyModel;
        vis.m_leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
        vis.m_rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
        // Only three skills are defined here, while the game's player defines many more.
        go.AddComponent<Skills>().m_skills.AddRange(new[] { Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Swords }
            .Select(s => new Skills.SkillDef { m_skill = s }));
        go.AddComponent<Player>();
        go.SetActive(true);
        return go;
    }

    public static AudioMixer CreateMasterMixer()
    {
        var mixer = new AudioMixer { name = "Master" };
        foreach (string group in new[] { "Master", "SFX", "Music", "Ambient", "GUI" }) mixer.AddGroup(group);
        return mixer;
    }
}
