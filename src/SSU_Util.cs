/*
 * Runs slingshot bow-draw input in place of the game's routine, reaching private Player and Attack
 * members by reflection. HandleSlingshotAttackInput rechecks the weapon, calls the private loading
 * and bow-draw updates, and decides whether the draw uses the secondary attack, keeping that
 * choice in SSU_State across frames. For a secondary draw it swaps in the secondary attack and
 * hold state around the draw call. Each call ends by aborting a looping attack whose button is
 * released.
 */
using System;
using System.Reflection;
using UnityEngine;

internal static class SSU_Util
{
	/// <summary>
	/// Tries the drop prefab name first, then the ObjectDB prefab sharing this item's SharedData
	/// reference, and otherwise returns null.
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
	/// Walks up the base types because reflection on a derived type does not return private fields
	/// declared by its bases.
	/// </summary>
	private static FieldInfo FindField(Type t, string name)
	{
		while (t != null)
		{
			FieldInfo field = t.GetField(name, InstAll);
			if (field != null)
			{
				return field;
			}
			t = t.BaseType;
		}
		return null;
	}

	/// <summary>
	/// A value that is already a T is cast directly; otherwise Convert.ChangeType is tried. A
	/// missing object or field, or a failed conversion, yields default(T), so an absent bool field
	/// reads as false.
	/// </summary>
	public static T GetField<T>(object obj, string name)
	{
		if (obj == null)
		{
			return default(T);
		}
		FieldInfo fieldInfo = FindField(obj.GetType(), name);
		if (fieldInfo == null)
		{
			return default(T);
		}
		object value = fieldInfo.GetValue(obj);
		if (value is T)
		{
			return (T)value;
		}
		try
		{
			return (T)Convert.ChangeType(value, typeof(T));
		}
		catch
		{
			return default(T);
		}
	}

	public static void SetField(object obj, string name, object value)
	{
		if (obj == null)
		{
			return;
		}
		FieldInfo fieldInfo = FindField(obj.GetType(), name);
		if (fieldInfo == null)
		{
			return;
		}
		fieldInfo.SetValue(obj, value);
	}

	/// <summary>
	/// Returns true only for a boxed true result; a missing method, another return type or an
	/// exception all give false.
	/// </summary>
	private static bool CallBoolNoArgs(object obj, MethodInfo mi)
	{
		if (obj == null || mi == null)
		{
			return false;
		}
		try
		{
			return mi.Invoke(obj, Array.Empty<object>()) is bool result && result;
		}
		catch
		{
		}
		return false;
	}

	public static bool InPlaceMode(Player p)
	{
		return CallBoolNoArgs(p, MI_InPlaceMode);
	}

	public static void CallUpdateWeaponLoading(Player p, ItemDrop.ItemData weapon, float dt)
	{
		if (p == null || MI_UpdateWeaponLoading == null)
		{
			return;
		}
		try
		{
			MI_UpdateWeaponLoading.Invoke(p, new object[] { weapon, dt });
		}
		catch
		{
		}
	}

	public static void CallUpdateAttackBowDraw(Player p, ItemDrop.ItemData weapon, float dt)
	{
		if (p == null || MI_UpdateAttackBowDraw == null)
		{
			return;
		}
		try
		{
			MI_UpdateAttackBowDraw.Invoke(p, new object[] { weapon, dt });
		}
		catch
		{
		}
	}

	/// <summary>
	/// Example: a looping secondary attack with m_secondaryAttackHold false has its parameterless
	/// Abort invoked even if m_attackHold is true. A non-looping attack, or one whose matching
	/// button is held, returns early.
	/// </summary>
	public static void HandleLoopingAbort(Player p)
	{
		object currentAttack = GetField<object>(p, "m_currentAttack");
		if (currentAttack == null)
		{
			return;
		}
		if (!GetField<bool>(currentAttack, "m_loopingAttack"))
		{
			return;
		}
		bool isSecondary = GetField<bool>(p, "m_currentAttackIsSecondary");
		bool attackHold = GetField<bool>(p, "m_attackHold");
		bool secondaryAttackHold = GetField<bool>(p, "m_secondaryAttackHold");
		if (isSecondary ? secondaryAttackHold : attackHold)
		{
			return;
		}
		MethodInfo abortMethod = currentAttack.GetType().GetMethod("Abort", InstAll, null, Type.EmptyTypes, null);
		if (abortMethod == null)
		{
			return;
		}
		try
		{
			abortMethod.Invoke(currentAttack, Array.Empty<object>());
		}
		catch
		{
		}
	}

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
		if (!SSU_Whitelist.Match(GetPrefabName(currentWeapon)))
		{
			return;
		}
		if (InPlaceMode(p))
		{
			return;
		}
		CallUpdateWeaponLoading(p, currentWeapon, dt);
		bool secondaryAttackHold = GetField<bool>(p, "m_secondaryAttackHold");
		bool attackHold = GetField<bool>(p, "m_attackHold");
		bool hasSecondaryAttack = currentWeapon.m_shared.m_secondaryAttack != null;
		// Once active, secondary mode holds regardless of the buttons. It starts only when a
		// secondary attack exists and the secondary button is held alone: secondary down with
		// primary up starts it, but both down does not.
		bool secondaryDraw;
		if (SSU_State.IsSecondaryDrawActive(p))
		{
			secondaryDraw = true;
		}
		else
		{
			bool startSecondaryDraw = hasSecondaryAttack && secondaryAttackHold && !attackHold;
			if (startSecondaryDraw)
			{
				SSU_State.SetSecondaryDrawActive(p, true);
			}
			secondaryDraw = startSecondaryDraw;
		}
		if (secondaryDraw)
		{
			ItemDrop.ItemData.SharedData shared = currentWeapon.m_shared;
			Attack attack = shared.m_attack;
			Attack secondaryAttack = shared.m_secondaryAttack;
			if (secondaryAttack == null)
			{
				CallUpdateAttackBowDraw(p, currentWeapon, dt);
			}
			else
			{
				bool savedAttackHold = GetField<bool>(p, "m_attackHold");
				// The swap lasts only for this draw call; finally restores the attack and the hold
				// flag even if the call throws.
				try
				{
					shared.m_attack = secondaryAttack;
					SetField(p, "m_attackHold", secondaryAttackHold);
					CallUpdateAttackBowDraw(p, currentWeapon, dt);
				}
				finally
				{
					shared.m_attack = attack;
					SetField(p, "m_attackHold", savedAttackHold);
				}
				// The mode ends once the secondary button is up and m_attackDrawTime is at or
				// below zero. If the button is released with a draw time of 0.4, the mode stays
				// for later frames.
				if (!secondaryAttackHold && GetField<float>(p, "m_attackDrawTime") <= 0f)
				{
					SSU_State.SetSecondaryDrawActive(p, false);
				}
			}
		}
		else
		{
			CallUpdateAttackBowDraw(p, currentWeapon, dt);
		}
		HandleLoopingAbort(p);
	}

	/// <summary>
	/// Must stay above the MethodInfo fields. Static initializers run in text order, so placed
	/// below them it would still be zero during the lookups, which would then find nothing.
	/// </summary>
	private static readonly BindingFlags InstAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	private static readonly MethodInfo MI_UpdateWeaponLoading = typeof(Player).GetMethod("UpdateWeaponLoading", InstAll, null, new Type[]
	{
		typeof(ItemDrop.ItemData),
		typeof(float)
	}, null);

	private static readonly MethodInfo MI_UpdateAttackBowDraw = typeof(Player).GetMethod("UpdateAttackBowDraw", InstAll, null, new Type[]
	{
		typeof(ItemDrop.ItemData),
		typeof(float)
	}, null);

	private static readonly MethodInfo MI_InPlaceMode = typeof(Player).GetMethod("InPlaceMode", InstAll, null, Type.EmptyTypes, null);
}
