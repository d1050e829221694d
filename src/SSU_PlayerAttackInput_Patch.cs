using System;
using HarmonyLib;

[HarmonyPatch(typeof(Player), "PlayerAttackInput")]
internal static class SSU_PlayerAttackInput_Patch
{
	/// <summary>
	/// Takes over input only for the local player holding a whitelisted bow with bow draw.
	/// Returning false skips the game's PlayerAttackInput. Any other case, or an exception, lets
	/// the original run unchanged.
	/// </summary>
	private static bool Prefix(Player __instance, float dt)
	{
		bool result;
		try
		{
			if (__instance != Player.m_localPlayer)
			{
				result = true;
			}
			else
			{
				ItemDrop.ItemData currentWeapon = __instance.GetCurrentWeapon();
				if (currentWeapon == null || currentWeapon.m_shared == null)
				{
					result = true;
				}
				else if (currentWeapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
				{
					result = true;
				}
				else if (!currentWeapon.m_shared.m_attack.m_bowDraw)
				{
					result = true;
				}
				else if (!SSU_Whitelist.Match(SSU_Util.GetPrefabName(currentWeapon)))
				{
					result = true;
				}
				else
				{
					SSU_Util.HandleSlingshotAttackInput(__instance, dt);
					result = false;
				}
			}
		}
		catch (Exception ex)
		{
			SSU_Log.Err("SlingshotSecondaryUnlock.PlayerAttackInput error: " + ex.GetType().Name + ": " + ex.Message);
			result = true;
		}
		return result;
	}
}
