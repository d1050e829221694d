/*
 * Reads private Attack fields through FieldInfo lookups cached in static fields, and resolves an
 * item's prefab name for whitelist checks. Each getter returns null when its field was not found,
 * the attack is null, or reading throws. GetAmmoItem tries m_ammoItem first and falls back to
 * m_lastUsedAmmo when the first is missing or null.
 */
using System.Reflection;
using UnityEngine;

internal static class SAP_Util
{
	public static ItemDrop.ItemData GetWeapon(Attack atk)
	{
		if (atk == null || FI_weapon == null)
		{
			return null;
		}
		try
		{
			return FI_weapon.GetValue(atk) as ItemDrop.ItemData;
		}
		catch
		{
		}
		return null;
	}

	public static Humanoid GetCharacter(Attack atk)
	{
		if (atk == null || FI_character == null)
		{
			return null;
		}
		try
		{
			return FI_character.GetValue(atk) as Humanoid;
		}
		catch
		{
		}
		return null;
	}

	public static ItemDrop.ItemData GetAmmoItem(Attack atk)
	{
		if (atk == null)
		{
			return null;
		}
		ItemDrop.ItemData ammoItem = null;
		if (FI_ammoItem != null)
		{
			try
			{
				ammoItem = FI_ammoItem.GetValue(atk) as ItemDrop.ItemData;
			}
			catch
			{
			}
		}
		if (ammoItem == null && FI_lastUsedAmmo != null)
		{
			try
			{
				ammoItem = FI_lastUsedAmmo.GetValue(atk) as ItemDrop.ItemData;
			}
			catch
			{
			}
		}
		return ammoItem;
	}

	/// <summary>
	/// Uses the drop prefab name when set; otherwise scans ObjectDB for the first item prefab whose
	/// ItemDrop holds the same SharedData reference, and returns null on no match or any exception.
	/// </summary>
	public static string GetPrefabName(ItemDrop.ItemData item)
	{
		if (item == null)
		{
			return null;
		}
		if (item.m_dropPrefab != null)
		{
			return item.m_dropPrefab.name;
		}
		try
		{
			ObjectDB objectDB = ObjectDB.instance;
			if (objectDB != null)
			{
				foreach (GameObject prefab in objectDB.m_items)
				{
					if (prefab)
					{
						ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
						if (((itemDrop != null) ? itemDrop.m_itemData : null)?.m_shared == item.m_shared)
						{
							return prefab.name;
						}
					}
				}
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Must stay above the FieldInfo fields, since static initializers run in text order and the
	/// lookups need these flags already set.
	/// </summary>
	private static readonly BindingFlags InstAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	private static readonly FieldInfo FI_weapon = typeof(Attack).GetField("m_weapon", InstAll);

	private static readonly FieldInfo FI_character = typeof(Attack).GetField("m_character", InstAll);

	private static readonly FieldInfo FI_ammoItem = typeof(Attack).GetField("m_ammoItem", InstAll);

	private static readonly FieldInfo FI_lastUsedAmmo = typeof(Attack).GetField("m_lastUsedAmmo", InstAll);
}
