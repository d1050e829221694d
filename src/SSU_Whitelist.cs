/*
 * Decides whether a prefab name is one of the listed slingshots. The static constructor fills an
 * ordinal name set and a set of stable hashes from _names. Match returns false on null or empty,
 * then tries the exact name, then its hash, so any name hashing to a listed value also matches.
 */
using System;
using System.Collections.Generic;

internal static class SSU_Whitelist
{
	static SSU_Whitelist()
	{
		foreach (string name in _names)
		{
			Names.Add(name);
			NameHashes.Add(name.GetStableHashCode());
		}
	}

	public static bool Match(string prefabName)
	{
		if (string.IsNullOrEmpty(prefabName))
		{
			return false;
		}
		if (Names.Contains(prefabName))
		{
			return true;
		}
		return NameHashes.Contains(prefabName.GetStableHashCode());
	}

	private static readonly string[] _names = new string[]
	{
		"SlingshotMeadows_DO",
		"SlingshotBlackforest_DO",
		"SlingshotSwamp_DO",
		"SlingshotPlains_DO",
		"SlingshotAshlands_DO"
	};

	internal static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);

	internal static readonly HashSet<int> NameHashes = new HashSet<int>();
}
