using System;
using System.Reflection;
using UnityEngine;

internal static class SSU_Util
{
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
			ObjectDB instance = ObjectDB.instance;
			if (instance != null)
			{
				foreach (GameObject gameObject in instance.m_items)
				{
					if (gameObject)
					{
						ItemDrop component = gameObject.GetComponent<ItemDrop>();
						if (((component != null) ? component.m_itemData : null)?.m_shared == item.m_shared)
						{
							return gameObject.name;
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
	/// Walks up the base types, because GetField does not return private fields declared on a base
	/// class.
	/// </summary>
	private static FieldInfo FindField(Type t, string name)
	{
		while (t != null)
		{
			FieldInfo field = t.GetField(name, SSU_Util.InstAll);
			if (field != null)
			{
				return field;
			}
			t = t.BaseType;
		}
		return null;
	}

	/// <summary>
	/// Returns default(T) when obj is null, the field is missing, or the value cannot be converted.
	/// For example, a null value read as bool gives false.
	/// </summary>
	public static T GetField<T>(object obj, string name)
	{
		if (obj == null)
		{
			return default(T);
		}
		FieldInfo fieldInfo = SSU_Util.FindField(obj.GetType(), name);
		if (fieldInfo == null)
		{
			return default(T);
		}
		object value = fieldInfo.GetValue(obj);
		if (value is T)
		{
			return (T)((object)value);
		}
		T t;
		try
		{
			t = (T)((object)Convert.ChangeType(value, typeof(T)));
		}
		catch
		{
			t = default(T);
		}
		return t;
	}

	public static void SetField(object obj, string name, object value)
	{
		if (obj == null)
		{
			return;
		}
		FieldInfo fieldInfo = SSU_Util.FindField(obj.GetType(), name);
		if (fieldInfo == null)
		{
			return;
		}
		fieldInfo.SetValue(obj, value);
	}

	/// <summary>
	/// A missing method, any exception or a non-bool result all count as false.
	/// </summary>
	private static bool CallBoolNoArgs(object obj, MethodInfo mi)
	{
		if (obj == null || mi == null)
		{
			return false;
		}
		try
		{
			object obj2 = mi.Invoke(obj, Array.Empty<object>());
			bool flag;
			return obj2 is bool && (flag = (bool)obj2);
		}
		catch
		{
		}
		return false;
	}

	public static bool InPlaceMode(Player p)
	{
		return SSU_Util.CallBoolNoArgs(p, SSU_Util.MI_InPlaceMode);
	}

	/// <summary>
	/// Does nothing if the method was not found, and swallows any exception it throws.
	/// </summary>
	public static void CallUpdateWeaponLoading(Player p, ItemDrop.ItemData weapon, float dt)
	{
		if (p == null || SSU_Util.MI_UpdateWeaponLoading == null)
		{
			return;
		}
		try
		{
			SSU_Util.MI_UpdateWeaponLoading.Invoke(p, new object[] { weapon, dt });
		}
		catch
		{
		}
	}

	public static void CallUpdateAttackBowDraw(Player p, ItemDrop.ItemData weapon, float dt)
	{
		if (p == null || SSU_Util.MI_UpdateAttackBowDraw == null)
		{
			return;
		}
		try
		{
			SSU_Util.MI_UpdateAttackBowDraw.Invoke(p, new object[] { weapon, dt });
		}
		catch
		{
		}
	}

	/// <summary>
	/// Aborts a looping attack once the hold flag for its own slot is released: the secondary hold
	/// for a secondary attack, otherwise the primary hold.
	/// </summary>
	public static void HandleLoopingAbort(Player p)
	{
		object field = SSU_Util.GetField<object>(p, "m_currentAttack");
		if (field == null)
		{
			return;
		}
		if (!SSU_Util.GetField<bool>(field, "m_loopingAttack"))
		{
			return;
		}
		bool field2 = SSU_Util.GetField<bool>(p, "m_currentAttackIsSecondary");
		bool flag = SSU_Util.GetField<bool>(p, "m_attackHold");
		bool flag2 = SSU_Util.GetField<bool>(p, "m_secondaryAttackHold");
		if (field2 ? flag2 : flag)
		{
			return;
		}
		MethodInfo method = field.GetType().GetMethod("Abort", SSU_Util.InstAll, null, Type.EmptyTypes, null);
		if (method == null)
		{
			return;
		}
		try
		{
			method.Invoke(field, Array.Empty<object>());
		}
		catch
		{
		}
	}

	/// <summary>
	/// Stands in for the game's attack input for a whitelisted bow-draw slingshot. A held secondary
	/// attack is drawn through the primary draw routine.
	/// </summary>
	public static void HandleSlingshotAttackInput(Player p, float dt)
	{
		if (p == null)
		{
			return;
		}
		ItemDrop.ItemData currentWeapon = p.GetCurrentWeapon();
		if (currentWeapon == null || currentWeapon.m_shared == null)
		{
			return;
		}
		if (currentWeapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
		{
			return;
		}
		if (!currentWeapon.m_shared.m_attack.m_bowDraw)
		{
			return;
		}
		if (!SSU_Whitelist.Match(SSU_Util.GetPrefabName(currentWeapon)))
		{
			return;
		}
		// Skips all attack handling while InPlaceMode reports true.
		if (SSU_Util.InPlaceMode(p))
		{
			return;
		}
		SSU_Util.CallUpdateWeaponLoading(p, currentWeapon, dt);
		bool field = SSU_Util.GetField<bool>(p, "m_secondaryAttackHold");
		bool field2 = SSU_Util.GetField<bool>(p, "m_attackHold");
		bool flag = currentWeapon.m_shared.m_secondaryAttack != null;
		bool flag4;
		// Once started, secondary draw stays active across frames until the release check below
		// clears it, even if primary is pressed meanwhile.
		if (SSU_State.IsSecondaryDrawActive(p))
		{
			flag4 = true;
		}
		else
		{
			// Secondary draw starts only when secondary is held and primary is not.
			bool flag2 = flag && field && !field2;
			if (flag2)
			{
				SSU_State.SetSecondaryDrawActive(p, true);
			}
			flag4 = flag2;
		}
		if (flag4)
		{
			ItemDrop.ItemData.SharedData shared = currentWeapon.m_shared;
			Attack attack = shared.m_attack;
			Attack secondaryAttack = shared.m_secondaryAttack;
			if (secondaryAttack == null)
			{
				SSU_Util.CallUpdateAttackBowDraw(p, currentWeapon, dt);
			}
			else
			{
				// Primary hold state, restored after the swapped call.
				bool field3 = SSU_Util.GetField<bool>(p, "m_attackHold");
				try
				{
					// Swaps in the secondary attack and passes the secondary hold off as the
					// primary hold, so the draw routine charges with secondary settings. The
					// finally block restores both even if the call throws.
					shared.m_attack = secondaryAttack;
					SSU_Util.SetField(p, "m_attackHold", field);
					SSU_Util.CallUpdateAttackBowDraw(p, currentWeapon, dt);
				}
				finally
				{
					shared.m_attack = attack;
					SSU_Util.SetField(p, "m_attackHold", field3);
				}
				// Leaves secondary mode only once the secondary button is up and m_attackDrawTime
				// is 0 or less.
				if (!field && SSU_Util.GetField<float>(p, "m_attackDrawTime") <= 0f)
				{
					SSU_State.SetSecondaryDrawActive(p, false);
				}
			}
		}
		else
		{
			SSU_Util.CallUpdateAttackBowDraw(p, currentWeapon, dt);
		}
		// Runs every frame after the draw, whichever mode was used.
		SSU_Util.HandleLoopingAbort(p);
	}

	private static readonly BindingFlags InstAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	private static readonly MethodInfo MI_UpdateWeaponLoading = typeof(Player).GetMethod("UpdateWeaponLoading", SSU_Util.InstAll, null, new Type[]
	{
		typeof(ItemDrop.ItemData),
		typeof(float)
	}, null);

	private static readonly MethodInfo MI_UpdateAttackBowDraw = typeof(Player).GetMethod("UpdateAttackBowDraw", SSU_Util.InstAll, null, new Type[]
	{
		typeof(ItemDrop.ItemData),
		typeof(float)
	}, null);

	private static readonly MethodInfo MI_InPlaceMode = typeof(Player).GetMethod("InPlaceMode", SSU_Util.InstAll, null, Type.EmptyTypes, null);
}
