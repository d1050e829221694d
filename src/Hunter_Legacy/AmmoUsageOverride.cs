/*
 * Makes the listed bows and crossbows skip ammo checks and ammo use on their secondary attack,
 * while their primary attack still needs and spends ammo. Harmony patches on Attack work together.
 * The Clone postfix records which attack each copy came from. The Start prefix works out whether
 * the running instance is the weapon's primary or secondary attack, looks up the rule by the
 * cleaned drop-prefab name, and stores an AttackState keyed by that instance. The HaveAmmo and
 * EquipAmmoItem prefixes read that state only while s_startingAttack is set, which is during
 * Start. UseAmmo reads it until Stop removes it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
	public static class AmmoUsageOverride
	{
		/// <summary>
		/// Per-weapon flags that choose, separately for the primary and the secondary attack,
		/// whether ammo is skipped.
		/// </summary>
		private sealed class AmmoRule
		{
			public bool IgnorePrimary;
			public bool IgnoreSecondary;
		}
		
		/// <summary>
		/// Decision made once in Start and read by the three ammo prefixes; PrefabName and
		/// Secondary are kept only for the log text.
		/// </summary>
		private sealed class AttackState
		{
			public bool IgnoreAmmo;
			public string PrefabName;
			public bool Secondary;
		}
		
		private const string SystemPrefix = "HL";
		private const bool DebugLogging = false;
		private const string LogPrefix = "[HL:AmmoUsageOverride]";
		
		/// <summary>
		/// Lookups ignore case, so a drop prefab named "bowgoldenstrider_do" still matches its
		/// entry.
		/// </summary>
		private static readonly Dictionary<string, AmmoRule> Rules =
			new Dictionary<string, AmmoRule>(StringComparer.OrdinalIgnoreCase);
		
		// Clone -> original source attack definition
		private static readonly Dictionary<Attack, Attack> CloneSources =
			new Dictionary<Attack, Attack>();
		
		// Real attack instances that are currently active in Attack.Start() flow
		private static readonly Dictionary<Attack, AttackState> AttackStates =
			new Dictionary<Attack, AttackState>();
		
		// Current active attack during the scoped Attack.Start() execution
		private static Attack s_startingAttack;
		
		/// <summary>
		/// Runs before any member of this class is first used, so Rules is filled before any patch
		/// reads it; every entry here keeps primary ammo and skips secondary ammo.
		/// </summary>
		static AmmoUsageOverride()
		{
			// Bows
			Add("BowGoldenStrider_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowSapphireFalcon_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowAshenExile_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			
			// Hunter - Legacy Bows
			Add("BowEvoCoreBlackforest_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowEvoCoreSwamp_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowEvoCoreMountain_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowEvoCorePlains_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowEvoCoreMistlands_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("BowEvoCoreAshlandsNature_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			
			//Crossbows
			Add("CrossbowEvoCoreAshlandsNature_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreAshlandsBlood_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreBlackforest_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreMistlands_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreMountain_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCorePlains_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreSwamp_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreAshlandsLightning_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoCoreAshlandsNature_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowDemonHunter_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadeAshlandsFrost_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadeAshlandsSpirit_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadeBlackforest_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadeMistlands_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadeMountain_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadePlains_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
			Add("CrossbowEvoRenegadeSwamp_DO", ignoreAmmoPrimary: false, ignoreAmmoSecondary: true);
		}
		
		private static void Add(string prefabName, bool ignoreAmmoPrimary, bool ignoreAmmoSecondary)
		{
			// Null or blank names are dropped so no empty key can enter Rules.
			if (string.IsNullOrWhiteSpace(prefabName))
				return;
			
			// Keyed by the cleaned name, so a later Add for the same name replaces the earlier
			// rule.
			Rules[CleanPrefabName(prefabName)] = new AmmoRule
			{
				IgnorePrimary = ignoreAmmoPrimary,
				IgnoreSecondary = ignoreAmmoSecondary
			};
		}
		
		/// <summary>
		/// Returns false for a null weapon, a weapon without a drop prefab, or an unlisted name;
		/// prefabName is always assigned, possibly "", so the caller can still log it.
		/// </summary>
		private static bool TryGetRule(ItemDrop.ItemData weapon, out string prefabName, out AmmoRule rule)
		{
			prefabName = GetPrefabName(weapon);
			rule = null;
			
			if (string.IsNullOrEmpty(prefabName))
				return false;
			
			return Rules.TryGetValue(prefabName, out rule);
		}
		
		private static string GetPrefabName(ItemDrop.ItemData item)
		{
			if (item == null)
				return "";
			
			// Uses the drop prefab's object name, not the item's display name, so spawned copies
			// resolve to the same rule.
			if (item.m_dropPrefab != null)
				return CleanPrefabName(item.m_dropPrefab.name);
			
			return "";
		}
		
		private static string CleanPrefabName(string raw)
		{
			if (string.IsNullOrEmpty(raw))
				return "";
			
			// For example, "BowAshenExile_DO(Clone) " becomes "BowAshenExile_DO".
			return raw.Replace("(Clone)", "").Trim();
		}
		
		private static void Log(string message)
		{
#pragma warning disable CS0162
			if (!DebugLogging)
				return;
#pragma warning restore CS0162
		}
		
		// ------------------------------------------------------------
		// Track clone -> source attack mapping
		// ------------------------------------------------------------
		[HarmonyPatch(typeof(Attack), nameof(Attack.Clone))]
		private static class Attack_Clone_Patch
		{
			private static void Postfix(Attack __instance, Attack __result)
			{
				if (__instance == null || __result == null)
					return;
				
				// Each clone maps back to its source; Start or Stop removes the entry for an
				// instance it sees.
				CloneSources[__result] = __instance;
			}
		}
		
		// ------------------------------------------------------------
		// Determine whether this active attack execution should skip ammo
		// ------------------------------------------------------------
		[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
		private static class Attack_Start_Patch
		{
			private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
			{
				// Set first so that HaveAmmo and EquipAmmoItem, when called inside Start, can find
				// this attack's state.
				s_startingAttack = __instance;
				
				string prefabName = GetPrefabName(weapon);
				bool isSecondary = false;
				bool attackSourceResolved = false;
				
				// Checks run in order: the weapon's own secondary attack, then its primary, then a
				// recorded clone source; if none match, attackSourceResolved stays false and ammo
				// is never skipped, even for a listed weapon.
				if (__instance != null && weapon != null && weapon.m_shared != null)
				{
					if (ReferenceEquals(__instance, weapon.m_shared.m_secondaryAttack))
					{
						isSecondary = true;
						attackSourceResolved = true;
					}
					else if (ReferenceEquals(__instance, weapon.m_shared.m_attack))
					{
						isSecondary = false;
						attackSourceResolved = true;
					}
					else if (CloneSources.TryGetValue(__instance, out Attack source))
					{
						if (ReferenceEquals(source, weapon.m_shared.m_secondaryAttack))
						{
							isSecondary = true;
							attackSourceResolved = true;
						}
						else if (ReferenceEquals(source, weapon.m_shared.m_attack))
						{
							isSecondary = false;
							attackSourceResolved = true;
						}
						
						// The clone link is dropped once used, because the decision now lives in
						// AttackStates.
						CloneSources.Remove(__instance);
					}
				}
				
				bool ignoreAmmo = false;
				bool registered = false;
				
				// Ammo is skipped only when a rule exists and the side is known; for example,
				// BowGoldenStrider_DO on its secondary attack reads IgnoreSecondary=true, while on
				// its primary attack it reads IgnorePrimary=false.
				if (TryGetRule(weapon, out prefabName, out AmmoRule rule))
				{
					registered = true;
					
					if (attackSourceResolved)
						ignoreAmmo = isSecondary ? rule.IgnoreSecondary : rule.IgnorePrimary;
				}
				
				// A state is stored even for unlisted weapons, with IgnoreAmmo false; a repeated
				// Start on the same instance replaces it.
				AttackStates[__instance] = new AttackState
				{
					IgnoreAmmo = ignoreAmmo,
					PrefabName = prefabName,
					Secondary = isSecondary
				};
				
				Log(
					$"Attack.Start | prefab={prefabName}" +
					$" | sourceResolved={attackSourceResolved}" +
					$" | attack={(isSecondary ? "Secondary" : "Primary")}" +
					$" | registered={registered}" +
					$" | ignoreAmmo={ignoreAmmo}"
				);
			}
			
			/// <summary>
			/// The finalizer runs even when Start throws, so the scoped attack is always cleared
			/// and later HaveAmmo calls outside Start are not bypassed. An attack that did not
			/// start never reaches Stop, so its state is dropped here.
			/// </summary>
			private static Exception Finalizer(Attack __instance, bool __result, Exception __exception)
			{
				s_startingAttack = null;
				if (!__result && __instance != null)
					AttackStates.Remove(__instance);
				// Returning the caught exception unchanged lets it propagate as if no finalizer
				// existed.
				return __exception;
			}
		}
		
		// ------------------------------------------------------------
		// HaveAmmo override ONLY for real active attacks
		// ------------------------------------------------------------
		[HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo), new Type[] { typeof(Humanoid), typeof(ItemDrop.ItemData) })]
		private static class Attack_HaveAmmo_Patch
		{
			private static bool Prefix(ref bool __result)
			{
				// Outside Start the original method always runs, so inventory checks elsewhere are
				// untouched.
				if (s_startingAttack == null)
					return true;
				
				if (!AttackStates.TryGetValue(s_startingAttack, out AttackState state))
					return true;
				
				if (state == null || !state.IgnoreAmmo)
					return true;
				
				// Setting the result to true and returning false skips the original method and
				// reports that ammo is present.
				__result = true;
				
				Log($"HaveAmmo BYPASSED | prefab={state.PrefabName} | attack={(state.Secondary ? "Secondary" : "Primary")}");
				return false;
			}
		}
		
		// ------------------------------------------------------------
		// EquipAmmoItem override ONLY for real active attacks
		// ------------------------------------------------------------
		[HarmonyPatch(typeof(Attack), nameof(Attack.EquipAmmoItem), new Type[] { typeof(Humanoid), typeof(ItemDrop.ItemData) })]
		private static class Attack_EquipAmmoItem_Patch
		{
			private static bool Prefix(ref bool __result)
			{
				// Same gating as the HaveAmmo patch: the bypass applies only inside Start and only
				// to an attack marked to skip ammo.
				if (s_startingAttack == null)
					return true;
				
				if (!AttackStates.TryGetValue(s_startingAttack, out AttackState state))
					return true;
				
				if (state == null || !state.IgnoreAmmo)
					return true;
				
				__result = true;
				
				Log($"EquipAmmoItem BYPASSED | prefab={state.PrefabName} | attack={(state.Secondary ? "Secondary" : "Primary")}");
				return false;
			}
		}
		
		// ------------------------------------------------------------
		// UseAmmo prefix: block only for registered attack
		// ------------------------------------------------------------
		[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
		private static class Attack_UseAmmo_Patch
		{
			private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
			{
				// Unlike the two checks above, this looks up the instance itself rather than
				// s_startingAttack, so the bypass holds from Start until Stop.
				if (!AttackStates.TryGetValue(__instance, out AttackState state))
					return true;
				
				if (state == null || !state.IgnoreAmmo)
					return true;
				
				// The ammo item is handed back to the caller as null, and the original method,
				// which would spend ammo, does not run.
				ammoItem = null;
				__result = true;
				
				Log($"UseAmmo BYPASSED | prefab={state.PrefabName} | attack={(state.Secondary ? "Secondary" : "Primary")}");
				return false;
			}
		}
		
		// ------------------------------------------------------------
		// Clear active attack state after stop
		// ------------------------------------------------------------
		[HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
		private static class Attack_Stop_Patch
		{
			private static void Postfix(Attack __instance)
			{
				if (__instance == null)
					return;
				
				// Both maps are cleared for this instance so entries do not build up over many
				// attacks.
				AttackStates.Remove(__instance);
				CloneSources.Remove(__instance);
			}
		}
	}
}
