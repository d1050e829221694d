/*
 * Adds extra items to chests when the game fills them with their default contents. Each rule names
 * a chest prefab and an item, and rolls its chance and amount on its own. The postfix walks all
 * rules for the chest, skips chests this instance does not own, and logs missing item prefabs or
 * any exception instead of throwing.
 */
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy.Patches
{
	[HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
	public static class ChestAddLoot
	{
		private readonly struct ChestLootRule
		{
			public readonly string ChestPrefab;
			public readonly string ItemPrefab;
			public readonly float Chance;
			public readonly int Min;
			public readonly int Max;
			
			/// <summary>
			/// Inputs are normalised: chance is clamped to 0..1, Min is at least 1, and Max is at
			/// least Min; for example, min 0 and max -3 give Min 1 and Max 1.
			/// </summary>
			public ChestLootRule(string chestPrefab, string itemPrefab, float chance, int min, int max)
			{
				ChestPrefab = chestPrefab;
				ItemPrefab = itemPrefab;
				Chance = Mathf.Clamp01(chance);
				Min = Mathf.Max(1, min);
				Max = Mathf.Max(Min, max);
			}
			
			public bool MatchesChest(string prefabName)
			{
				return prefabName == ChestPrefab;
			}
			
			public bool RollChance()
			{
				// Random.value can return 1, so a chance of 1 always passes; 0.38 passes about 38%
				// of the time.
				return Random.value <= Chance;
			}
			
			public int RollAmount()
			{
				// The integer Range excludes its upper bound, hence the +1; Min 1 and Max 2 give 1
				// or 2.
				return Random.Range(Min, Max + 1);
			}
		}
		
		/// <summary>
		/// Both rules target the same chest and roll independently, so a chest can gain neither
		/// gemstone, one, or both.
		/// </summary>
		private static readonly ChestLootRule[] LootRules = new ChestLootRule[]
		{
			new ChestLootRule
			(
				"TreasureChest_charredfortress",
				"GemstoneCelestine_DO",
				0.38f,
				1,
				2
			),
			
			new ChestLootRule
			(
				"TreasureChest_charredfortress",
				"GemstoneCryolite_DO",
				0.38f,
				1,
				2
			)
		};
		
		[HarmonyPostfix]
		private static void Postfix(Container __instance)
		{
			try
			{
				// Only the owning instance adds items.
				if (__instance == null || !__instance.IsOwner())
				{
					return;
				}
				
				Inventory inventory = __instance.GetInventory();
				if (inventory == null)
				{
					return;
				}
				
				// Names must equal ChestPrefab exactly, including case.
				string prefabName = Utils.GetPrefabName(__instance.gameObject);
				
				foreach (ChestLootRule rule in LootRules)
				{
					if (!rule.MatchesChest(prefabName))
					{
						continue;
					}
					
					if (!rule.RollChance())
					{
						continue;
					}
					
					if (ZNetScene.instance == null)
					{
						continue;
					}
					
					GameObject itemPrefabObject = ZNetScene.instance.GetPrefab(rule.ItemPrefab);
					if (itemPrefabObject == null)
					{
						Debug.LogWarning($"[ChestAddLoot] Item prefab not found: {rule.ItemPrefab}");
						continue;
					}
					
					inventory.AddItem(itemPrefabObject, rule.RollAmount());
				}
			}
			catch (System.Exception e)
			{
				// The exception is caught so a failure here does not escape into AddDefaultItems.
				Debug.LogError($"[ChestAddLoot] Error while adding chest loot:\n{e}");
			}
		}
	}
}
