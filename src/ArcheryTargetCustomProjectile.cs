/*
 * After each archery target starts, walks a fixed list of item and projectile prefab name pairs
 * and looks both prefabs up in ZNetScene. When the item's shared attack projectile is unset or
 * differently named, it is pointed at the paired projectile. The item's ItemDrop is then added to
 * the target's returnable ammo list. A missing prefab or component is logged and skips only that
 * pair, so the rest of the list still registers.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

[HarmonyPatch(typeof(ArcheryTarget), "Start")]
public static class ArcheryTargetCustomProjectile
{
    /// <summary>
    /// Names are matched exactly against ZNetScene prefabs. The item half must carry an ItemDrop
    /// component, and the projectile half becomes that item's attack projectile.
    /// </summary>
    private static readonly List<BoltPair> CustomBolts = new List<BoltPair>
    {
        new BoltPair("BoltFlint_DO", "projectile_bolt_flint_DO"),
        new BoltPair("BoltStone_DO", "projectile_bolt_stone_DO"),
        new BoltPair("BoltObsidian_DO", "projectile_bolt_obsidian_DO"),
        new BoltPair("BoltCrystal_DO", "projectile_bolt_crystal_DO"),
        new BoltPair("BoltMarble_DO", "projectile_bolt_marble_DO"),
        new BoltPair("BoltGrausten_DO", "projectile_bolt_grausten_DO"),
        new BoltPair("ArrowStone_DO", "projectile_arrow_stone_DO"),
        new BoltPair("ArrowCrystal_DO", "projectile_arrow_crystal_DO"),
        new BoltPair("ArrowMarble_DO", "projectile_arrow_marble_DO"),
        new BoltPair("ArrowGrausten_DO", "projectile_arrow_grausten_DO"),
        new BoltPair("PelletStone_DO", "projectile_pellet_stone_DO"),
        new BoltPair("PelletObsidian_DO", "projectile_pellet_obsidian_DO"),
        new BoltPair("PelletMarble_DO", "projectile_pellet_marble_DO"),
        new BoltPair("PelletGrausten_DO", "projectile_pellet_grausten_DO")
    };

    /// <summary>
    /// Runs after every ArcheryTarget.Start, so the same pairs are revisited for each target that
    /// spawns. The checks below keep repeat runs from reassigning or adding twice.
    /// </summary>
    private static void Postfix(ArcheryTarget __instance)
    {
        if (ZNetScene.instance == null)
        {
            Debug.LogError("ArcheryTargetCustomProjectile: ZNetScene is null! Cannot register custom bolts.");
            return;
        }

        foreach (var pair in CustomBolts)
        {
            string itemName = pair.itemDropName;
            string projectileName = pair.projectileName;

            var itemPrefab = ZNetScene.instance.GetPrefab(itemName);

            if (itemPrefab == null)
            {
                Debug.LogWarning($"ArcheryTargetCustomProjectile: ItemDrop '{itemName}' not found.");
                continue;
            }

            var itemDrop = itemPrefab.GetComponent<ItemDrop>();

            if (itemDrop == null)
            {
                Debug.LogWarning($"ArcheryTargetCustomProjectile: '{itemName}' has no ItemDrop component.");
                continue;
            }

            var projectilePrefab = ZNetScene.instance.GetPrefab(projectileName);

            if (projectilePrefab == null)
            {
                Debug.LogWarning($"ArcheryTargetCustomProjectile: Projectile '{projectileName}' not found.");
                continue;
            }

            // Compares by prefab name, so once the projectile is set, later runs leave it alone
            // and log nothing.
            if (itemDrop.m_itemData.m_shared.m_attack.m_attackProjectile == null ||
                itemDrop.m_itemData.m_shared.m_attack.m_attackProjectile.name != projectileName)
            {
                itemDrop.m_itemData.m_shared.m_attack.m_attackProjectile = projectilePrefab;

                Debug.Log($"ArcheryTargetCustomProjectile: Assigned projectile '{projectileName}' to ItemDrop '{itemName}'.");
            }

            // The list is read from this target, and Contains keeps the ItemDrop from being added
            // twice when it is already present.
            if (!__instance.m_returnAmmo.Contains(itemDrop))
            {
                __instance.m_returnAmmo.Add(itemDrop);
                Debug.Log($"ArcheryTargetCustomProjectile: Added '{itemName}' to ArcheryTarget return ammo.");
            }
        }
    }

    /// <summary>
    /// Plain pair of prefab names read by Postfix; no validation happens here.
    /// </summary>
    public class BoltPair
    {
        public string itemDropName;
        public string projectileName;

        public BoltPair(string item, string proj)
        {
            itemDropName = item;
            projectileName = proj;
        }
    }
}
