/*
 * Remembers per player whether a secondary bow draw is active, keyed by Unity instance ID, with a
 * null or destroyed player mapped to 0. Only true is stored; clearing removes the entry, and an
 * absent key reads as false.
 */
using System.Collections.Generic;
using UnityEngine;

internal static class SSU_State
{
	private static int Key(Player p)
	{
		if (!p)
		{
			return 0;
		}
		return p.GetInstanceID();
	}

	public static bool IsSecondaryDrawActive(Player p)
	{
		return _secondaryDrawActive.TryGetValue(Key(p), out bool active) && active;
	}

	public static void SetSecondaryDrawActive(Player p, bool active)
	{
		int key = Key(p);
		if (active)
		{
			_secondaryDrawActive[key] = true;
			return;
		}
		_secondaryDrawActive.Remove(key);
	}

	private static readonly Dictionary<int, bool> _secondaryDrawActive = new Dictionary<int, bool>();
}
