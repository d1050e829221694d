/*
 * Lets the local player fire the secondary attack of whitelisted bow prefabs and keeps the bow
 * draw from fighting that attack. The Player.Update postfix reads the secondary button, checks the
 * whitelist, a global debounce, the attack state and a per-humanoid rate lock, then starts a
 * cloned secondary Attack by writing Humanoid's private attack fields through reflection. On
 * success it sets the single pending draw-transition flag and the rate lock. The
 * UpdateAttackBowDraw prefix reads that flag and the attack state to skip the game's draw update
 * until the attack has been seen and has ended. A separate SetWeaponTrails postfix switches trail
 * emission on the left-hand item of whitelisted bows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    internal static class BSU_Log
    {
        public static void Info(string message) { }
        public static void Err(string message) { }
    }

    /// <summary>
    /// Exact-match, case-sensitive set of bow prefab names that get the secondary attack, draw
    /// blocking and trail handling.
    /// </summary>
    internal static class BSU_Whitelist
    {
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal)
        {
            "BowEvoCoreBlackforest_DO",
            "BowEvoCoreSwamp_DO",
            "BowEvoCoreMountain_DO",
            "BowEvoCorePlains_DO",
            "BowEvoCoreMistlands_DO",
            "BowEvoCoreAshlandsLightning_DO",
            "BowEvoCoreAshlandsBlood_DO",
            "BowEvoCoreAshlandsNature_DO",
            "BowForestSentinel_DO",
            "BowFrostpeakHarrier_DO",
            "BowNocturneArrow_DO",
            "BowGoldenStrider_DO",
            "BowSapphireFalcon_DO",
            "BowAshenExile_DO"
        };

        /// <summary>
        /// Null or empty names never match, so a failed prefab-name lookup disables all of the
        /// handling for that bow.
        /// </summary>
        public static bool Match(string prefabName) =>
            !string.IsNullOrEmpty(prefabName) && Names.Contains(prefabName);
    }

    /// <summary>
    /// Per humanoid-and-prefab timing state: the time of the last started secondary and the time
    /// until which new starts are refused.
    /// </summary>
    internal static class BSU_RateLimiter
    {
        private static readonly Dictionary<string, float> _lastStart = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> _lockUntil = new Dictionary<string, float>();

        /// <summary>
        /// Builds keys such as "-1234:BowForestSentinel_DO"; Unity's bool conversion turns a
        /// destroyed or null humanoid into id 0, and a null prefab into an empty suffix.
        /// </summary>
        private static string Key(Humanoid h, string prefab) =>
            (h ? h.GetInstanceID() : 0) + ":" + (prefab ?? "");

        public static bool IsLocked(Humanoid h, string prefab)
        {
            string key = Key(h, prefab);
            // A key that was never marked counts as unlocked; the lock ends as soon as Time.time
            // reaches the stored value.
            return _lockUntil.TryGetValue(key, out float until) && Time.time < until;
        }

        public static float GetLastStart(Humanoid h, string prefab)
        {
            string key = Key(h, prefab);
            // The -999 default places a never-started key far in the past, so any cooldown check
            // against it has already elapsed.
            return _lastStart.TryGetValue(key, out float startTime) ? startTime : -999f;
        }

        public static void MarkStartedAndLock(Humanoid h, string prefab, float cooldown)
        {
            string key = Key(h, prefab);
            float now = Time.time;
            _lastStart[key] = now;
            // The lock lasts at least 0.1 s: a cooldown of 0.05 locks until now + 0.1, and a
            // cooldown of 0.5 locks until now + 0.5.
            _lockUntil[key] = now + Mathf.Max(0.1f, cooldown);
        }
    }

    /// <summary>
    /// Holds one pending "secondary just started" marker for a single humanoid and prefab, so a
    /// start on another bow or player replaces the earlier marker.
    /// </summary>
    internal static class BSU_DrawTransitionLock
    {
        private static int _playerInstanceId = 0;
        private static string _prefabName = "";
        private static bool _pending;

        public static void MarkSecondaryStarted(Humanoid h, string prefabName)
        {
            if (h == null) return;
            _playerInstanceId = h.GetInstanceID();
            _prefabName = prefabName ?? "";
            _pending = true;
        }

        public static bool IsPending(Humanoid h, string prefabName)
        {
            if (!_pending || h == null)
                return false;

            if (_playerInstanceId != h.GetInstanceID())
                return false;

            // Ordinal comparison against the stored name; a null argument is treated as the empty
            // string, as in MarkSecondaryStarted.
            return string.Equals(_prefabName, prefabName ?? "", StringComparison.Ordinal);
        }

        public static void Clear(Humanoid h = null)
        {
            // A call for a different humanoid leaves another humanoid's pending marker in place,
            // while a call with no argument always clears it.
            if (h != null && _pending && _playerInstanceId != h.GetInstanceID())
                return;

            _playerInstanceId = 0;
            _prefabName = "";
            _pending = false;
        }
    }

    internal static class BSU_Util
    {
        /// <summary>
        /// Returns the current weapon only when its shared data marks it as a bow, otherwise null.
        /// </summary>
        public static ItemDrop.ItemData GetEquippedBow(Humanoid h)
        {
            ItemDrop.ItemData item = h?.GetCurrentWeapon();
            if (item?.m_shared == null) return null;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return null;
            return item;
        }

        public static string GetPrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return null;

            // The drop prefab's own name is preferred; the ObjectDB scan below runs only when the
            // item carries no drop prefab.
            if (item.m_dropPrefab != null)
                return CleanPrefabName(item.m_dropPrefab.name);

            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db != null)
                {
                    foreach (GameObject go in db.m_items)
                    {
                        if (!go) continue;
                        ItemDrop drop = go.GetComponent<ItemDrop>();
                        // Matches by reference to the same shared data object, not by name; the
                        // first ObjectDB entry that shares it supplies the name.
                        if (drop?.m_itemData?.m_shared == item.m_shared)
                            return CleanPrefabName(go.name);
                    }
                }
            }
            catch { }

            return null;
        }

        private static string CleanPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return prefabName;
            // Turns an instance name such as "BowAshenExile_DO(Clone)" into "BowAshenExile_DO".
            return prefabName.Replace("(Clone)", "").Trim();
        }

        public static bool SecondaryPressedThisFrame()
        {
            // Each button name is tried in its own try block, so an exception for one name does
            // not prevent the others or the middle-mouse check below.
            try { if (ZInput.GetButtonDown("SecondaryAttack")) return true; } catch { }
            try { if (ZInput.GetButtonDown("Attack2")) return true; } catch { }
            try { if (ZInput.GetButtonDown("SecAttack")) return true; } catch { }

            try
            {
                if (Input.GetKeyDown(KeyCode.Mouse2))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Walks from the runtime type up through its base types and invokes the first
        /// parameterless instance method with this name that returns bool; a same-named method with
        /// another return type is passed over. An exception thrown by the call counts as false.
        /// </summary>
        private static bool CallBoolNoArgs(object obj, string methodName)
        {
            if (obj == null) return false;

            Type type = obj.GetType();
            while (type != null)
            {
                MethodInfo method = type.GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (method != null && method.ReturnType == typeof(bool))
                {
                    try
                    {
                        return (bool)method.Invoke(obj, Array.Empty<object>());
                    }
                    catch
                    {
                        return false;
                    }
                }

                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Counts the humanoid as attacking when either InAttack or IsAttacking exists and returns
        /// true.
        /// </summary>
        public static bool IsInAttackStrict(Humanoid h)
        {
            if (CallBoolNoArgs(h, "InAttack"))
                return true;

            if (CallBoolNoArgs(h, "IsAttacking"))
                return true;

            return false;
        }

        /// <summary>
        /// Cancels a bow pull by zeroing the private draw timer and then clearing the attack's draw
        /// animation bool; the animation step is skipped when the bow defines no draw state.
        /// </summary>
        public static void ResetBowDrawState(Humanoid h, ItemDrop.ItemData bow)
        {
            if (h == null) return;

            try { SetField(h, "m_attackDrawTime", 0f); } catch { }

            string drawAnimationState = bow?.m_shared?.m_attack?.m_drawAnimationState;
            if (string.IsNullOrEmpty(drawAnimationState))
                return;

            try
            {
                ZSyncAnimation zanim = FindZAnim(h);
                if (zanim != null) zanim.SetBool(drawAnimationState, false);
            }
            catch { }
        }

        public static float GetAttackCooldown(object attackObj)
        {
            // A missing attack yields 0.35, while a present attack without a positive float
            // m_attackCooldown yields 0.5.
            if (attackObj == null)
                return 0.35f;

            try
            {
                FieldInfo fi = attackObj.GetType().GetField(
                    "m_attackCooldown",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (fi != null && fi.FieldType == typeof(float))
                {
                    float cooldown = (float)fi.GetValue(attackObj);
                    if (cooldown > 0f)
                        return cooldown;
                }
            }
            catch { }

            return 0.5f;
        }

        /// <summary>
        /// Drops a leftover m_currentAttack only when no attack reports as running and the lock
        /// window plus a 0.035 s margin has passed: with a start at t=10 and a cooldown of 0.5,
        /// clearing is possible only from t=10.535.
        /// </summary>
        public static void ClearStuckCurrentAttackIfSafe(Humanoid h, float lastStartTime, float cooldown)
        {
            if (IsInAttackStrict(h))
                return;

            if (Time.time < lastStartTime + Mathf.Max(0.1f, cooldown) + 0.035f)
                return;

            try
            {
                if (GetField(h, "m_currentAttack") is Attack)
                    SetField(h, "m_currentAttack", null);
            }
            catch { }
        }

        /// <summary>
        /// Searches the type and its base types, because private fields declared on a base class
        /// are not returned by GetField on a derived type.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            while (type != null)
            {
                FieldInfo fi = type.GetField(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (fi != null)
                    return fi;

                type = type.BaseType;
            }

            return null;
        }

        private static object GetField(object obj, string name)
        {
            if (obj == null) return null;
            FieldInfo fi = FindField(obj.GetType(), name);
            return fi?.GetValue(obj);
        }

        private static void SetField(object obj, string name, object value)
        {
            if (obj == null) return;
            FieldInfo fi = FindField(obj.GetType(), name);
            fi?.SetValue(obj, value);
        }

        /// <summary>
        /// Each Find helper first reads the humanoid's cached private field and falls back to a
        /// component lookup when that field is missing or null.
        /// </summary>
        private static Rigidbody FindBody(Humanoid h)
        {
            Rigidbody rb = GetField(h, "m_body") as Rigidbody;
            if (rb != null) return rb;

            try { return h.GetComponent<Rigidbody>(); } catch { }
            return null;
        }

        private static ZSyncAnimation FindZAnim(Humanoid h)
        {
            ZSyncAnimation zanim = GetField(h, "m_zanim") as ZSyncAnimation;
            if (zanim != null) return zanim;

            try { return h.GetComponent<ZSyncAnimation>(); } catch { }
            return null;
        }

        private static CharacterAnimEvent FindAnimEvent(Humanoid h)
        {
            CharacterAnimEvent evt = GetField(h, "m_animEvent") as CharacterAnimEvent;
            if (evt != null) return evt;

            try { return h.GetComponentInChildren<CharacterAnimEvent>(); } catch { }
            return null;
        }

        private static VisEquipment FindVisEquipment(Humanoid h)
        {
            VisEquipment vis = GetField(h, "m_visEquipment") as VisEquipment;
            if (vis != null) return vis;

            try { return h.GetComponent<VisEquipment>(); } catch { }
            return null;
        }

        /// <summary>
        /// Starts the item's secondary attack the same way the game's own attack path would, by
        /// handing the humanoid's body, animation sync, animation events and visual equipment to
        /// Attack.Start.
        /// </summary>
        public static bool TryStartSecondary(Humanoid h, ItemDrop.ItemData item)
        {
            if (h == null || item?.m_shared == null)
                return false;

            Attack baseAttack = item.m_shared.m_secondaryAttack;
            if (baseAttack == null)
                return false;

            Rigidbody body = FindBody(h);
            ZSyncAnimation zanim = FindZAnim(h);
            CharacterAnimEvent animEvent = FindAnimEvent(h);
            VisEquipment visEquipment = FindVisEquipment(h);

            // All four components are required; a missing one aborts before any attack state is
            // touched.
            if (body == null)
            {
                BSU_Log.Err("Secondary start failed: Rigidbody not found.");
                return false;
            }

            if (zanim == null)
            {
                BSU_Log.Err("Secondary start failed: ZSyncAnimation not found.");
                return false;
            }

            if (animEvent == null)
            {
                BSU_Log.Err("Secondary start failed: CharacterAnimEvent not found.");
                return false;
            }

            if (visEquipment == null)
            {
                BSU_Log.Err("Secondary start failed: VisEquipment not found.");
                return false;
            }

            Attack previousAttack = GetField(h, "m_previousAttack") as Attack;
            Attack currentAttack = GetField(h, "m_currentAttack") as Attack;

            // A running attack is stopped and moved into m_previousAttack, so the new attack
            // receives it as its predecessor. From this point on a false return leaves the
            // humanoid with no current attack.
            if (currentAttack != null)
            {
                try { currentAttack.Stop(); } catch { }
                previousAttack = currentAttack;
                SetField(h, "m_previousAttack", currentAttack);
                SetField(h, "m_currentAttack", null);
            }

            // The shared secondary attack acts as a template; the new attack is started on a clone
            // so that per-use state set by Start does not land on the item's shared data.
            Attack attack = baseAttack.Clone();
            if (attack == null)
            {
                BSU_Log.Err("Secondary start failed: Attack.Clone() returned null.");
                return false;
            }

            // These timing values are read before Start runs, so they describe the state before
            // the secondary attack began.
            float timeSinceLastAttack = h.GetTimeSinceLastAttack();
            float attackDrawPercentage = h.GetAttackDrawPercentage();

            bool started;
            try
            {
                started = attack.Start(
                    h,
                    body,
                    zanim,
                    animEvent,
                    visEquipment,
                    item,
                    previousAttack,
                    timeSinceLastAttack,
                    attackDrawPercentage);
            }
            catch (Exception ex)
            {
                BSU_Log.Err("Secondary Attack.Start exception: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }

            if (!started)
                return false;

            // The draw is reset only after a successful start, so a refused start leaves an
            // ongoing bow pull intact.
            ResetBowDrawState(h, item);

            SetField(h, "m_currentAttack", attack);
            // The new attack is stored and flagged as secondary only after Start returns true.
            SetField(h, "m_currentAttackIsSecondary", true);

            return true;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetWeaponTrails")]
    internal static class BSU_VisEquipment_SetWeaponTrails_Postfix
    {
        /// <summary>
        /// Compiled accessor for VisEquipment's private left-hand item instance, where the bow
        /// model lives.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItemInstanceRef =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        private static void Postfix(VisEquipment __instance, bool enabled)
        {
            try
            {
                if (__instance == null)
                    return;

                Humanoid humanoid = __instance.GetComponent<Humanoid>();
                if (humanoid == null)
                    return;

                ItemDrop.ItemData item = BSU_Util.GetEquippedBow(humanoid);
                if (item == null)
                    return;

                string prefabName = BSU_Util.GetPrefabName(item);
                if (!BSU_Whitelist.Match(prefabName))
                    return;

                GameObject leftInstance = LeftItemInstanceRef(__instance);
                if (leftInstance == null)
                    return;

                // Includes inactive children, so trails on disabled sub-objects also take the new
                // emit state.
                MeleeWeaponTrail[] trails = leftInstance.GetComponentsInChildren<MeleeWeaponTrail>(true);
                foreach (MeleeWeaponTrail trail in trails)
                {
                    if (trail != null)
                        trail.Emit = enabled;
                }

                BSU_Log.Info(
                    "Bow trails updated | prefab=" + prefabName +
                    " | enabled=" + enabled +
                    " | count=" + trails.Length);
            }
            catch (Exception e)
            {
                BSU_Log.Err("Bow trail update error: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BSU_PlayerUpdate_Postfix
    {
        /// <summary>
        /// Time of the last accepted press, shared by all bows and players and used as a 0.1 s
        /// debounce.
        /// </summary>
        private static float _lastTriggerTime = 0f;
        private static readonly HashSet<string> _notified = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Delegate to Player.TakeInput, used to ignore presses while the game is not taking
        /// gameplay input.
        /// </summary>
        private static readonly Func<Player, bool> VanillaTakeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));

        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer)
                    return;

                if (!VanillaTakeInput(__instance))
                    return;

                if (!BSU_Util.SecondaryPressedThisFrame())
                    return;

                ItemDrop.ItemData item = BSU_Util.GetEquippedBow(__instance);
                if (item == null)
                    return;

                string prefabName = BSU_Util.GetPrefabName(item);
                if (!BSU_Whitelist.Match(prefabName))
                    return;

                // HashSet.Add returns true only the first time, so each prefab is announced once
                // per session.
                if (!string.IsNullOrEmpty(prefabName) && _notified.Add(prefabName))
                    BSU_Log.Info("Secondary unlocked for '" + prefabName + "'.");

                // The debounce timestamp is updated before the attack and lock checks, so every
                // press that passes it restarts the 0.1 s window, even one that is later refused.
                if (Time.time - _lastTriggerTime < 0.10f)
                    return;
                _lastTriggerTime = Time.time;

                float cooldown = BSU_Util.GetAttackCooldown(item.m_shared?.m_secondaryAttack);

                if (BSU_Util.IsInAttackStrict(__instance))
                    return;

                // While locked, a press does not start anything but may remove a current attack
                // that has gone stale after the cooldown.
                if (BSU_RateLimiter.IsLocked(__instance, prefabName))
                {
                    BSU_Util.ClearStuckCurrentAttackIfSafe(
                        __instance,
                        BSU_RateLimiter.GetLastStart(__instance, prefabName),
                        cooldown);

                    return;
                }

                // The pending marker and the rate lock are set only after a successful start.
                if (BSU_Util.TryStartSecondary(__instance, item))
                {
                    BSU_DrawTransitionLock.MarkSecondaryStarted(__instance, prefabName);
                    BSU_RateLimiter.MarkStartedAndLock(__instance, prefabName, cooldown);
                }
            }
            catch (Exception e)
            {
                BSU_Log.Err("Player.Update error: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class BSU_UpdateAttackBowDraw_Prefix
    {
        /// <summary>
        /// Tracks whether the previous call blocked the draw and for which prefab, so each lock and
        /// unlock is logged once instead of every frame.
        /// </summary>
        private static bool _wasBlockingDraw = false;
        private static string _blockedPrefab = "";

        private static bool Prefix(Player __instance, ItemDrop.ItemData weapon)
        {
            try
            {
                if (__instance != Player.m_localPlayer)
                    return true;

                if (weapon?.m_shared == null)
                {
                    _wasBlockingDraw = false;
                    _blockedPrefab = "";
                    return true;
                }

                string prefabName = BSU_Util.GetPrefabName(weapon);
                if (!BSU_Whitelist.Match(prefabName))
                {
                    _wasBlockingDraw = false;
                    _blockedPrefab = "";
                    return true;
                }

                bool attacking = BSU_Util.IsInAttackStrict(__instance);

                // The pending marker covers the time between the start and the first frame in
                // which the attack reports as running; once attacking is seen, the marker is
                // cleared and the attack state alone keeps the block.
                bool localBlock = BSU_DrawTransitionLock.IsPending(__instance, prefabName);
                if (localBlock && attacking)
                {
                    BSU_DrawTransitionLock.Clear(__instance);
                    localBlock = false;
                }

                bool mustBlock = attacking || localBlock;

                if (!mustBlock)
                {
                    if (_wasBlockingDraw)
                        BSU_Log.Info("Bow draw unlocked after attack | prefab=" + _blockedPrefab);

                    _wasBlockingDraw = false;
                    _blockedPrefab = "";
                    return true;
                }

                // While blocked, the draw timer and animation are zeroed every call so no pull
                // builds up during the attack.
                BSU_Util.ResetBowDrawState(__instance, weapon);

                if (!_wasBlockingDraw || !string.Equals(_blockedPrefab, prefabName, StringComparison.Ordinal))
                {
                    _wasBlockingDraw = true;
                    _blockedPrefab = prefabName ?? "";
                    BSU_Log.Info("Bow draw locked while attack is active | prefab=" + prefabName);
                }

                // Returning false skips the game's own UpdateAttackBowDraw for this call.
                return false;
            }
            catch (Exception e)
            {
                BSU_Log.Err("UpdateAttackBowDraw error: " + e.GetType().Name + ": " + e.Message);
                _wasBlockingDraw = false;
                _blockedPrefab = "";
                // On error the state is reset and the original method runs, so a failure here
                // never leaves drawing blocked.
                return true;
            }
        }
    }
}
