/*
 * Strips this mod's content out of the running game when its config toggle is off or when
 * plugin-presence rules call for it. RegisterGroups binds one On/Off toggle per named group of
 * item and piece prefab names. Harmony postfixes then remove matching recipes and build pieces
 * when ObjectDB awakes or copies another DB, and remove matching entries from trader stock and
 * creature drop lists as they are produced. Every removal decision goes through IsItemDisabled or
 * IsPieceDisabled. Groups must be registered before ObjectDB awakes, or the ObjectDB pass finds no
 * group to disable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy;

/// <summary>
/// Stateless apart from the static rule tables below, which the patches read every time they fire.
/// </summary>
internal static class ContentDisableSystem
{
	/// <summary>
	/// One toggleable bundle of content: a predicate saying whether it is on, plus the item prefab
	/// names and piece prefab names it covers.
	/// </summary>
	private sealed class ContentGroup
	{
		/// <summary>
		/// Evaluated on every lookup rather than cached, so each check reads the live config value
		/// at that moment.
		/// </summary>
		internal readonly Func<bool> Enabled;

		internal readonly HashSet<string> Items;

		internal readonly HashSet<string> Pieces;

		internal ContentGroup(Func<bool> enabled, IEnumerable<string> items, IEnumerable<string> pieces)
		{
			// A null predicate means the group is always enabled, so such a group can never
			// disable anything.
			Enabled = enabled ?? (() => true);
			// Null lists become empty sets so lookups never need null checks; ordinal comparison
			// makes names case-sensitive, so "bowx_DO" does not match "BowX_DO".
			Items = new HashSet<string>(items ?? Array.Empty<string>(), StringComparer.Ordinal);
			Pieces = new HashSet<string>(pieces ?? Array.Empty<string>(), StringComparer.Ordinal);
		}
	}

	/// <summary>
	/// Postfix on ObjectDB.Awake, so recipes and pieces registered by the listed item and piece
	/// manager helpers are already in place when filtering runs; HarmonyAfter orders this postfix
	/// after those Harmony IDs.
	/// </summary>
	[HarmonyPatch(typeof(ObjectDB), "Awake")]
	private static class ObjectDBAwakePatch
	{
		[HarmonyPostfix]
		[HarmonyAfter(new string[] { "org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager" })]
		private static void Postfix(ObjectDB __instance)
		{
			ApplyObjectDBRestrictions(__instance);
		}
	}

	/// <summary>
	/// The same filtering for an ObjectDB that is filled by copying another DB instead of through
	/// Awake.
	/// </summary>
	[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
	private static class ObjectDBCopyOtherDBPatch
	{
		[HarmonyPostfix]
		[HarmonyAfter(new string[] { "org.bepinex.helpers.PieceManager", "org.bepinex.helpers.ItemManager" })]
		private static void Postfix(ObjectDB __instance)
		{
			ApplyObjectDBRestrictions(__instance);
		}
	}

	/// <summary>
	/// Filters the list the trader returns, so disabled items are never offered for sale.
	/// </summary>
	[HarmonyPatch(typeof(Trader), "GetAvailableItems")]
	private static class TraderGetAvailableItemsPatch
	{
		[HarmonyPostfix]
		private static void Postfix(ref List<Trader.TradeItem> __result)
		{
			FilterTraderItems(__result);
		}
	}

	/// <summary>
	/// Filters the generated drop list after the game builds it, so disabled items are never
	/// dropped by creatures.
	/// </summary>
	[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
	private static class CharacterDropGenerateDropListPatch
	{
		[HarmonyPostfix]
		private static void Postfix(ref List<KeyValuePair<GameObject, int>> __result)
		{
			FilterCharacterDrops(__result);
		}
	}

	/// <summary>
	/// Group ID to group. Registering an existing ID replaces the earlier group.
	/// </summary>
	private static readonly Dictionary<string, ContentGroup> Groups = new Dictionary<string, ContentGroup>(StringComparer.Ordinal);

	/// <summary>
	/// Plugin GUID to prefab names that are disabled unless that plugin is loaded, checked against
	/// BepInEx's Chainloader.PluginInfos.
	/// </summary>
	private static readonly Dictionary<string, HashSet<string>> ConditionalItems = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

	private static readonly Dictionary<string, HashSet<string>> ConditionalPieces = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

	/// <summary>
	/// Plugin GUID to prefab names that are disabled while that plugin is loaded: the inverse of
	/// the conditional tables.
	/// </summary>
	private static readonly Dictionary<string, HashSet<string>> DisabledWhenModPresentItems = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

	private static readonly Dictionary<string, HashSet<string>> DisabledWhenModPresentPieces = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

	private const bool DebugLogging = false;

	/// <summary>
	/// items and pieces are optional, so a group can cover only items, only pieces, or both.
	/// </summary>
	internal static void RegisterGroup(string groupId, Func<bool> enabled, IEnumerable<string> items = null, IEnumerable<string> pieces = null)
	{
		// Whitespace-only IDs are rejected as well as null and empty ones.
		if (string.IsNullOrWhiteSpace(groupId))
		{
			throw new ArgumentException("Content group ID cannot be empty.", "groupId");
		}
		Groups[groupId] = new ContentGroup(enabled, items, pieces);
	}

	/// <summary>
	/// bind is supplied by the caller and receives section, key, default value and description. It
	/// must return the ConfigEntry that each group's predicate closes over.
	/// </summary>
	internal static void RegisterGroups(Func<string, string, Hunter_LegacyPlugin.Toggle, string, ConfigEntry<Hunter_LegacyPlugin.Toggle>> bind)
	{
		// Each toggle is captured by its lambda, so flipping it changes later checks. Recipes and
		// pieces already removed from ObjectDB are not added back when a toggle is turned on
		// again.
		ConfigEntry<Hunter_LegacyPlugin.Toggle> ForestSentinelSet = bind("Content - Armor", "Enable Forest Sentinel Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("ForestSentinelSet", () => ForestSentinelSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[6] { "ArmorForestSentinelChest_DO", "ArmorForestSentinelLegs_DO", "ArmorForestSentinelHelmet_DO", "ArmorForestSentinelCape_DO", "ArmorForestSentinelBelt_DO", "ArmorForestSentinelQuiver_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> FrostpeakHarrierSet = bind("Content - Armor", "Enable Frostpeak Harrier Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("FrostpeakHarrierSet", () => FrostpeakHarrierSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[5] { "ArmorFrostpeakHarrierChest_DO", "ArmorFrostpeakHarrierLegs_DO", "ArmorFrostpeakHarrierHelmet_DO", "ArmorFrostpeakHarrierQuiver_DO", "ArmorFrostpeakHarrierTrinket_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> GoldenStriderSet = bind("Content - Armor", "Enable Golden Strider Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("GoldenStriderSet", () => GoldenStriderSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[4] { "ArmorGoldenStriderChest_DO", "ArmorGoldenStriderLegs_DO", "ArmorGoldenStriderHelmet_DO", "ArmorGoldenStriderQuiver_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> SapphireFalconSet = bind("Content - Armor", "Enable Sapphire Falcon Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("SapphireFalconSet", () => SapphireFalconSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[5] { "ArmorSapphireFalconChest_DO", "ArmorSapphireFalconLegs_DO", "ArmorSapphireFalconHelmet_DO", "ArmorSapphireFalconQuiver_DO", "ArmorSapphireFalconUtility_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> NocturneArrowSet = bind("Content - Armor", "Enable Nocturne Arrow Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("NocturneArrowSet", () => NocturneArrowSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[5] { "ArmorNocturneArrowChest_DO", "ArmorNocturneArrowLegs_DO", "ArmorNocturneArrowHelmet_DO", "ArmorNocturneArrowCape_DO", "ArmorNocturneArrowQuiver_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> AshenExileSet = bind("Content - Armor", "Enable Ashen Exile Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("AshenExileSet", () => AshenExileSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[5] { "ArmorAshenExileChest_DO", "ArmorAshenExileLegs_DO", "ArmorAshenExileHelmet_DO", "ArmorAshenExileQuiver_DO", "ArmorAshenExileTrinket_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> GraveMercenarySet = bind("Content - Armor", "Enable Grave Mercenary Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("GraveMercenarySet", () => GraveMercenarySet.Value == Hunter_LegacyPlugin.Toggle.On, new string[5] { "ArmorGraveMercenaryChest_DO", "ArmorGraveMercenaryLegs_DO", "ArmorGraveMercenaryHelmet_DO", "ArmorGraveMercenaryBag_DO", "ArmorGraveMercenaryQuiver_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> DreadRenegadeSet = bind("Content - Armor", "Enable Dread Renegade Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("DreadRenegadeSet", () => DreadRenegadeSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[4] { "ArmorDreadRenegadeChest_DO", "ArmorDreadRenegadeLegs_DO", "ArmorDreadRenegadeHelmet_DO", "ArmorDreadRenegadeQuiver_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> DemonHunterSet = bind("Content - Armor", "Enable Demon Hunter Set", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("DemonHunterSet", () => DemonHunterSet.Value == Hunter_LegacyPlugin.Toggle.On, new string[5] { "ArmorDemonHunterChest_DO", "ArmorDemonHunterLegs_DO", "ArmorDemonHunterHelmet_DO", "ArmorDemonHunterQuiver_DO", "ArmorDemonHunterTrinket_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> Slingshots = bind("Content - Weapons", "Enable Slingshots", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("Slingshots", () => Slingshots.Value == Hunter_LegacyPlugin.Toggle.On, new string[9] { "SlingshotMeadows_DO", "SlingshotBlackforest_DO", "SlingshotSwamp_DO", "SlingshotPlains_DO", "SlingshotAshlands_DO", "PelletStone_DO", "PelletObsidian_DO", "PelletMarble_DO", "PelletGrausten_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> EvoBows = bind("Content - Weapons", "Enable EVO Bows", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("EvoBows", () => EvoBows.Value == Hunter_LegacyPlugin.Toggle.On, new string[9] { "BowEvoCoreAshlandsBlood_DO", "BowEvoCoreAshlandsNature_DO", "BowEvoCoreAshlandsLightning_DO", "BowEvoCoreMistlands_DO", "BowEvoCorePlains_DO", "BowEvoCoreMountain_DO", "BowEvoCoreSwamp_DO", "BowEvoCoreBlackforest_DO", "EternalBowstring_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> EvoCrossbows = bind("Content - Weapons", "Enable EVO Crossbows", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		// Each group is registered the same way; the array sizes only have to match their
		// initializers.
		RegisterGroup("EvoCrossbows", () => EvoCrossbows.Value == Hunter_LegacyPlugin.Toggle.On, new string[16]
		{
			"CrossbowEvoCoreAshlandsBlood_DO", "CrossbowEvoCoreAshlandsNature_DO", "CrossbowEvoCoreAshlandsLightning_DO", "CrossbowEvoCoreMistlands_DO", "CrossbowEvoCorePlains_DO", "CrossbowEvoCoreMountain_DO", "CrossbowEvoCoreSwamp_DO", "CrossbowEvoCoreBlackforest_DO", "CrossbowEvoRenegadeAshlandsSpirit_DO", "CrossbowEvoRenegadeAshlandsFrost_DO",
			"CrossbowEvoRenegadeMistlands_DO", "CrossbowEvoRenegadePlains_DO", "CrossbowEvoRenegadeMountain_DO", "CrossbowEvoRenegadeSwamp_DO", "CrossbowEvoRenegadeBlackforest_DO", "DrawLever_DO"
		});
		ConfigEntry<Hunter_LegacyPlugin.Toggle> LightBows = bind("Content - Weapons", "Enable Light Bows", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("LightBows", () => LightBows.Value == Hunter_LegacyPlugin.Toggle.On, new string[3] { "BowForestSentinel_DO", "BowFrostpeakHarrier_DO", "BowNocturneArrow_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> HeavyBows = bind("Content - Weapons", "Enable Heavy Bows", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("HeavyBows", () => HeavyBows.Value == Hunter_LegacyPlugin.Toggle.On, new string[3] { "BowGoldenStrider_DO", "BowSapphireFalcon_DO", "BowAshenExile_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> StandaloneCrossbows = bind("Content - Weapons", "Enable Standalone Crossbows", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("StandaloneCrossbows", () => StandaloneCrossbows.Value == Hunter_LegacyPlugin.Toggle.On, new string[1] { "CrossbowDemonHunter_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> WristCrossbows = bind("Content - Weapons", "Enable Wrist Crossbows", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("WristCrossbows", () => WristCrossbows.Value == Hunter_LegacyPlugin.Toggle.On, new string[4] { "OffhandCrossbowBlackforest_DO", "OffhandCrossbowMountain_DO", "OffhandCrossbowMistlands_DO", "OffhandCrossbowAshlands_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> CustomAmmunition = bind("Content - Weapons", "Enable Custom Ammunition", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("CustomAmmunition", () => CustomAmmunition.Value == Hunter_LegacyPlugin.Toggle.On, new string[11]
		{
			"BoltFlint_DO", "BoltStone_DO", "BoltObsidian_DO", "BoltCrystal_DO", "BoltMarble_DO", "BoltGrausten_DO", "BoltSyringePoison_DO", "ArrowStone_DO", "ArrowCrystal_DO", "ArrowMarble_DO",
			"ArrowGrausten_DO"
		});
		ConfigEntry<Hunter_LegacyPlugin.Toggle> CraftingMaterials = bind("Content - Items", "Enable Crafting Materials", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("CraftingMaterials", () => CraftingMaterials.Value == Hunter_LegacyPlugin.Toggle.On, new string[7] { "CoarseThread_DO", "LeatherCharred_DO", "LeatherFrosted_DO", "LeatherGreased_DO", "LeatherResined_DO", "LeatherSapped_DO", "LeatherTarred_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> Gemstones = bind("Content - Items", "Enable Gemstones", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("Gemstones", () => Gemstones.Value == Hunter_LegacyPlugin.Toggle.On, new string[2] { "GemstoneCelestine_DO", "GemstoneCryolite_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> HunterTable = bind("Content - Building", "Enable Hunter Table", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		// Building groups pass null for items and list only pieces, so they affect build tables
		// but not recipes, traders or drops.
		RegisterGroup("HunterTable", () => HunterTable.Value == Hunter_LegacyPlugin.Toggle.On, null, new string[1] { "HunterTable_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> MunitionsBench = bind("Content - Building", "Enable Munitions Bench", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("MunitionsBench", () => MunitionsBench.Value == Hunter_LegacyPlugin.Toggle.On, null, new string[1] { "MunitionsBench_DO" });
		ConfigEntry<Hunter_LegacyPlugin.Toggle> HunterTableExtensions = bind("Content - Building", "Enable Hunter Table Extensions", Hunter_LegacyPlugin.Toggle.On, "Controls crafting availability for this content group. Requires game restart.");
		RegisterGroup("HunterTableExtensions", () => HunterTableExtensions.Value == Hunter_LegacyPlugin.Toggle.On, null, new string[3] { "HunterTableExt1_DO", "HunterTableExt2_DO", "HunterTableExt3_DO" });
	}

	/// <summary>
	/// An item is disabled if any disabled group lists it, if a conditional rule lists it and that
	/// rule's plugin is missing, or if a mod-present rule lists it and that plugin is loaded.
	/// Example: with the Slingshots toggle Off, "PelletStone_DO" returns true in the group loop and
	/// the rule tables are never consulted.
	/// </summary>
	private static bool IsItemDisabled(string prefabName)
	{
		// A missing name can't match any rule, so it is treated as enabled and never removed.
		if (string.IsNullOrEmpty(prefabName))
		{
			return false;
		}
		// A name listed in several groups is disabled as soon as any one of those groups is off,
		// regardless of the others.
		foreach (ContentGroup group in Groups.Values)
		{
			if (!group.Enabled() && group.Items.Contains(prefabName))
			{
				return true;
			}
		}
		// Falls through to the mod-present table only when the conditional table did not already
		// disable the name.
		if (!IsConditionallyDisabled(prefabName, ConditionalItems))
		{
			return IsDisabledWhenModPresent(prefabName, DisabledWhenModPresentItems);
		}
		return true;
	}

	/// <summary>
	/// Same decision as IsItemDisabled, but it checks each group's Pieces set and the piece rule
	/// tables.
	/// </summary>
	private static bool IsPieceDisabled(string prefabName)
	{
		if (string.IsNullOrEmpty(prefabName))
		{
			return false;
		}
		foreach (ContentGroup group in Groups.Values)
		{
			if (!group.Enabled() && group.Pieces.Contains(prefabName))
			{
				return true;
			}
		}
		if (!IsConditionallyDisabled(prefabName, ConditionalPieces))
		{
			return IsDisabledWhenModPresent(prefabName, DisabledWhenModPresentPieces);
		}
		return true;
	}

	/// <summary>
	/// Returns true when some rule lists the name and its required plugin GUID is absent. Several
	/// rules listing one name act as an AND: every required plugin must be loaded.
	/// </summary>
	private static bool IsConditionallyDisabled(string prefabName, Dictionary<string, HashSet<string>> rules)
	{
		foreach (KeyValuePair<string, HashSet<string>> rule in rules)
		{
			if (rule.Value.Contains(prefabName) && !Chainloader.PluginInfos.ContainsKey(rule.Key))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns true when some rule lists the name and that plugin GUID is loaded, so any one listed
	/// plugin being present is enough.
	/// </summary>
	private static bool IsDisabledWhenModPresent(string prefabName, Dictionary<string, HashSet<string>> rules)
	{
		foreach (KeyValuePair<string, HashSet<string>> rule in rules)
		{
			if (rule.Value.Contains(prefabName) && Chainloader.PluginInfos.ContainsKey(rule.Key))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A null DB is ignored.
	/// </summary>
	private static void ApplyObjectDBRestrictions(ObjectDB db)
	{
		if (db != null)
		{
			ApplyPieceRestrictions(db);
			ApplyRecipeRestrictions(db);
		}
	}

	/// <summary>
	/// Pieces live on PieceTables that tools reference through m_buildPieces, not on ObjectDB
	/// itself. The tables are found by scanning every item.
	/// </summary>
	private static void ApplyPieceRestrictions(ObjectDB db)
	{
		// A set so that a table shared by several tools is filtered once.
		HashSet<PieceTable> pieceTables = new HashSet<PieceTable>();
		foreach (GameObject item in db.m_items)
		{
			// Null entries and objects without an ItemDrop are skipped, since they have no build
			// table to reach.
			if (item == null)
			{
				continue;
			}
			ItemDrop itemDrop = item.GetComponent<ItemDrop>();
			if (itemDrop == null)
			{
				continue;
			}
			ItemDrop.ItemData itemData = itemDrop.m_itemData;
			if (itemData != null)
			{
				ItemDrop.ItemData.SharedData shared = itemData.m_shared;
				// Only items with a build-piece table, such as building tools, contribute a table.
				if (shared != null && shared.m_buildPieces != null)
				{
					pieceTables.Add(shared.m_buildPieces);
				}
			}
		}
		int removedCount = 0;
		foreach (PieceTable pieceTable in pieceTables)
		{
			// Pieces are matched by prefab name via Utils.GetPrefabName; null slots are kept as
			// they are rather than removed.
			removedCount += pieceTable.m_pieces.RemoveAll((GameObject prefab) => prefab != null && IsPieceDisabled(Utils.GetPrefabName(prefab)));
		}
		Log($"Removed {removedCount} disabled piece entries");
	}

	/// <summary>
	/// Removes every recipe whose output item is disabled, so it cannot be crafted; the item prefab
	/// itself stays in ObjectDB.
	/// </summary>
	private static void ApplyRecipeRestrictions(ObjectDB db)
	{
		// Recipes with no output item are left alone because they have no name to match.
		int removedCount = db.m_recipes.RemoveAll((Recipe recipe) => recipe != null && recipe.m_item != null && IsItemDisabled(Utils.GetPrefabName(recipe.m_item.gameObject)));
		Log($"Removed {removedCount} disabled recipes");
	}

	/// <summary>
	/// Null lists and entries without a prefab are left untouched.
	/// </summary>
	private static void FilterTraderItems(List<Trader.TradeItem> items)
	{
		if (items != null)
		{
			items.RemoveAll((Trader.TradeItem entry) => entry != null && entry.m_prefab != null && IsItemDisabled(Utils.GetPrefabName(entry.m_prefab.gameObject)));
		}
	}

	/// <summary>
	/// Each entry pairs a dropped prefab with an amount. The whole entry is removed when the prefab
	/// is disabled, whatever the amount.
	/// </summary>
	private static void FilterCharacterDrops(List<KeyValuePair<GameObject, int>> drops)
	{
		if (drops != null)
		{
			// KeyValuePair is a struct, so only the Key needs a null check.
			drops.RemoveAll((KeyValuePair<GameObject, int> entry) => entry.Key != null && IsItemDisabled(Utils.GetPrefabName(entry.Key)));
		}
	}

	private static void Log(string message)
	{
	}
}
