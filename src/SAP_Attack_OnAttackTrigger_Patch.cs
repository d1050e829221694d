/*
 * Removes extra ammo from the player's inventory after an attack triggers, for multi-projectile
 * shots from whitelisted weapons that use ammo. It stops early unless the attack is a projectile
 * attack with more than one projectile, the weapon and ammo resolve through SAP_Util, and the
 * attacker is a Player. Exceptions are logged and not rethrown.
 */
using System;
using HarmonyLib;

[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
internal static class SAP_Attack_OnAttackTrigger_Patch
{
	private static void Postfix(Attack __instance)
	{
		try
		{
			if (__instance == null)
			{
				return;
			}
			if (__instance.m_attackType != Attack.AttackType.Projectile)
			{
				return;
			}
			int projectiles = __instance.m_projectiles;
			if (projectiles <= 1)
			{
				return;
			}
			ItemDrop.ItemData weapon = SAP_Util.GetWeapon(__instance);
			if (weapon == null || weapon.m_shared == null)
			{
				return;
			}
			if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
			{
				return;
			}
			if (!SSU_Whitelist.Match(SAP_Util.GetPrefabName(weapon)))
			{
				return;
			}
			Player player = SAP_Util.GetCharacter(__instance) as Player;
			if (player == null)
			{
				return;
			}
			ItemDrop.ItemData ammoItem = SAP_Util.GetAmmoItem(__instance);
			if (ammoItem == null)
			{
				return;
			}
			// One fewer than the projectile count is removed, so an attack with 3 projectiles
			// takes 2 ammo here.
			int extraAmmo = projectiles - 1;
			if (extraAmmo <= 0)
			{
				return;
			}
			Inventory inventory = player.GetInventory();
			if (inventory == null)
			{
				return;
			}
			inventory.RemoveItem(ammoItem, extraAmmo);
		}
		catch (Exception ex)
		{
			SAP_Log.Err("SlingshotAmmoPatch.OnAttackTrigger error: " + ex.GetType().Name + ": " + ex.Message);
		}
	}
}
