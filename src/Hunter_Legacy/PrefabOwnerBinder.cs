/*
 * Gives a Character owner to the Aoe and Projectile components of three allowlisted effect prefabs
 * when this peer owns the object's network view. The ZNetView.Awake postfix handles the prefab
 * root: it sets the ZDO owner to this session and fills every child Aoe and Projectile whose owner
 * is still unset. The Aoe.Awake and Projectile.Awake postfixes cover the component itself, whether
 * it sits on an allowlisted object or under an allowlisted parent view. All three fill only unset
 * owners, so whichever runs first decides the owner. The owner is resolved as the nearest parent
 * Character, then the owner of a parent Projectile, then the local player.
 */
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy;

internal static class PrefabOwnerBinderConfig
{
    internal const bool DEBUG_LOG = false;

    private static BepInEx.Logging.ManualLogSource? _log;
    internal static BepInEx.Logging.ManualLogSource Log =>
        _log ??= BepInEx.Logging.Logger.CreateLogSource("PrefabOwnerBinder");

    /// <summary>
    /// Case-insensitive match of the prefab names whose effects get an owner bound; a null name
    /// matches nothing.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> AllowList =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "aoe_bow_heavy_buff_empty_DO",
            "aoe_bow_heavy_blood_buff_empty_DO",
            "aoe_crossbow_heavy_buff_empty_DO"
        };

    internal static bool IsAllowed(string? prefabName)
    {
        return AllowList.Contains(prefabName);
    }

    internal static string GetPrefabName(GameObject? go)
    {
        if (!go) return string.Empty;

        try
        {
            // The game's own prefab-name helper is tried first; the fallback cuts the name at the
            // first "(", turning "aoe_bow_heavy_buff_empty_DO(Clone)" into
            // "aoe_bow_heavy_buff_empty_DO", and keeps the name as it is when "(" is at index 0 or
            // absent.
            return Utils.GetPrefabName(go);
        }
        catch
        {
            string name = go.name;
            int idx = name.IndexOf('(');
            return idx > 0 ? name.Substring(0, idx) : name;
        }
    }

    /// <summary>
    /// GetComponentInParent also checks the object itself. A projectile without an owner is
    /// skipped, and the last fallback is the local player, which is null when no local player
    /// exists.
    /// </summary>
    internal static Character? ResolveOwnerCandidate(GameObject? contextGO)
    {
        if (!contextGO) return null;

        Character? parentChar = contextGO.GetComponentInParent<Character>();
        if (parentChar != null) return parentChar;

        Projectile? proj = contextGO.GetComponentInParent<Projectile>();
        if (proj != null && proj.m_owner != null) return proj.m_owner;

        return Player.m_localPlayer;
    }

    /// <summary>
    /// Reports which branch ResolveOwnerCandidate would take for the same object, in the same
    /// order.
    /// </summary>
    internal static string OwnerSourceTag(GameObject? contextGO)
    {
        if (!contextGO) return "None";

        if (contextGO.GetComponentInParent<Character>() != null)
            return "ParentCharacter";

        Projectile? proj = contextGO.GetComponentInParent<Projectile>();
        if (proj != null && proj.m_owner != null)
            return "ProjectileOwner";

        return "LocalPlayer";
    }
}

[HarmonyPatch(typeof(ZNetView), "Awake")]
internal static class PrefabOwnerBinder_ZNetView_Awake
{
    private static void Postfix(ZNetView __instance)
    {
        if (__instance == null) return;

        GameObject go = __instance.gameObject;
        string prefabName = PrefabOwnerBinderConfig.GetPrefabName(go);

        if (!PrefabOwnerBinderConfig.IsAllowed(prefabName)) return;
        // Only the peer that owns the network view binds owners, so other clients leave these
        // objects as they are.
        if (!__instance.IsOwner()) return;

        Character? owner = PrefabOwnerBinderConfig.ResolveOwnerCandidate(go);

        if (owner == null) return;

        // Зафиксируем ownerUID в ZDO, чтобы Valheim/Fishsticks не считал его отсоединившимся.
        ZDO? zdo = __instance.GetZDO();
        // The owner is set to this session's id before the components are bound.
        if (zdo != null)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        int aoeBound = 0;
        int projBound = 0;

        // Inactive children are included, and components that already have an owner are left
        // unchanged.
        Aoe[] aoeList = go.GetComponentsInChildren<Aoe>(true);
        foreach (Aoe a in aoeList)
        {
            if (a != null && a.m_owner == null)
            {
                a.m_owner = owner;
                aoeBound++;
            }
        }

        Projectile[] projList = go.GetComponentsInChildren<Projectile>(true);
        foreach (Projectile p in projList)
        {
            if (p != null && p.m_owner == null)
            {
                p.m_owner = owner;
                projBound++;
            }
        }
    }
}

[HarmonyPatch(typeof(Aoe), "Awake")]
internal static class PrefabOwnerBinder_Aoe_Awake
{
    private static void Postfix(Aoe __instance)
    {
        if (__instance == null) return;
        if (__instance.m_owner != null) return;

        GameObject go = __instance.gameObject;
        ZNetView? localView = go.GetComponent<ZNetView>();
        string prefabName = PrefabOwnerBinderConfig.GetPrefabName(go);

        // For an allowlisted object only its own view decides, and the method returns without
        // checking parents even when that view is not owned here.
        if (PrefabOwnerBinderConfig.IsAllowed(prefabName))
        {
            if (localView != null && localView.IsOwner())
            {
                Character? owner = PrefabOwnerBinderConfig.ResolveOwnerCandidate(go);
                if (owner != null) __instance.m_owner = owner;
            }
            return;
        }

        // GetComponentInParent also finds a view on this same object, whose name has already
        // failed the allowlist, so a binding here needs an allowlisted ancestor that carries the
        // view.
        ZNetView? parentView = go.GetComponentInParent<ZNetView>();
        if (parentView != null && parentView.IsOwner())
        {
            string parentPrefab = PrefabOwnerBinderConfig.GetPrefabName(parentView.gameObject);
            if (PrefabOwnerBinderConfig.IsAllowed(parentPrefab))
            {
                Character? owner = PrefabOwnerBinderConfig.ResolveOwnerCandidate(go);
                if (owner != null) __instance.m_owner = owner;
            }
        }
    }
}

[HarmonyPatch(typeof(Projectile), "Awake")]
internal static class PrefabOwnerBinder_Projectile_Awake
{
    private static void Postfix(Projectile __instance)
    {
        if (__instance == null) return;
        if (__instance.m_owner != null) return;

        GameObject go = __instance.gameObject;
        ZNetView? localView = go.GetComponent<ZNetView>();
        string prefabName = PrefabOwnerBinderConfig.GetPrefabName(go);

        // Same decision order as the Aoe postfix: the object's own allowlisted view first, then an
        // owned allowlisted parent view.
        if (PrefabOwnerBinderConfig.IsAllowed(prefabName))
        {
            if (localView != null && localView.IsOwner())
            {
                Character? owner = PrefabOwnerBinderConfig.ResolveOwnerCandidate(go);
                if (owner != null) __instance.m_owner = owner;
            }
            return;
        }

        ZNetView? parentView = go.GetComponentInParent<ZNetView>();
        if (parentView != null && parentView.IsOwner())
        {
            string parentPrefab = PrefabOwnerBinderConfig.GetPrefabName(parentView.gameObject);
            if (PrefabOwnerBinderConfig.IsAllowed(parentPrefab))
            {
                Character? owner = PrefabOwnerBinderConfig.ResolveOwnerCandidate(go);
                if (owner != null) __instance.m_owner = owner;
            }
        }
    }
}
