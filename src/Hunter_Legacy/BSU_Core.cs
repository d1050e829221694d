/*
 * Lets the local player fire the secondary attack of a few whitelisted bow prefabs by starting
 * that attack through reflection. A caller gets the equipped bow and its prefab name with
 * BSU_Util, checks the name with BSU_Whitelist, reads the cooldown, and asks BSU_RateLimiter,
 * whose per-humanoid, per-prefab timestamps are the only state kept between calls.
 * TryStartSecondary clones the item's secondary attack and points the humanoid's current-weapon
 * and current-attack fields at the clone. It then finds the animation, event, equipment and body
 * objects by field name, field type or component, and invokes a matching Start overload. Nearly
 * every reflective step swallows its exceptions and reports failure as false or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// Log source named BowSecondaryUnlock; Info and Err write to it at the matching level.
    /// </summary>
    internal static class BSU_Log
    {
        private static readonly BepInEx.Logging.ManualLogSource _log =
            BepInEx.Logging.Logger.CreateLogSource("BowSecondaryUnlock");
        public static void Info(string s) => _log.LogInfo(s);
        public static void Err(string s) => _log.LogError(s);
    }

    internal static class BSU_Whitelist
    {
        /// <summary>
        /// Exact prefab names that enable the secondary attack; the static constructor copies them
        /// into both sets below.
        /// </summary>
        private static readonly string[] _names =
        {
            "BowEvoCoreAshlandsLightningDO",
            "BowEvoCoreAshlandsBloodDO",
            "BowEvoCoreAshlandsNatureDO"
        };

        /// <summary>
        /// Uses the ordinal comparer, so name matching is case-sensitive.
        /// </summary>
        internal static readonly HashSet<string> Names = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds the stable hash codes of the same names; Match checks this set only after the
        /// exact-name set.
        /// </summary>
        internal static readonly HashSet<int> NameHashes = new HashSet<int>();

        static BSU_Whitelist()
        {
            foreach (var n in _names)
            {
                Names.Add(n);
                NameHashes.Add(StringExtensionMethods.GetStableHashCode(n));
            }
        }

        /// <summary>
        /// Returns false for a null or empty name and true for an exact ordinal match; otherwise it
        /// compares the name's stable hash with the stored hashes.
        /// </summary>
        public static bool Match(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            if (Names.Contains(prefabName)) return true;
            return NameHashes.Contains(StringExtensionMethods.GetStableHashCode(prefabName));
        }
    }

    /// <summary>
    /// Keeps start times and lock deadlines per humanoid and prefab, in Time.time seconds; a new
    /// start overwrites both entries, and only ClearLock removes anything, and only from the lock
    /// table.
    /// </summary>
    internal static class BSU_RateLimiter
    {
        private static readonly Dictionary<string, float> _lastStart = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> _lockUntil = new Dictionary<string, float>();

        /// <summary>
        /// The key joins the Unity instance ID and the prefab name, e.g.
        /// 12345:BowEvoCoreAshlandsBloodDO; a null or destroyed humanoid gives ID 0 and a null
        /// prefab gives an empty name.
        /// </summary>
        private static string Key(Humanoid h, string prefab)
            => $"{(h ? h.GetInstanceID() : 0)}:{prefab ?? ""}";

        public static bool IsLocked(Humanoid h, string prefab)
        {
            var key = Key(h, prefab);
            float until;
            // A key is locked only while the current time is strictly before its stored deadline;
            // an unknown key is never locked.
            return _lockUntil.TryGetValue(key, out until) && Time.time < until;
        }

        public static float GetLastStart(Humanoid h, string prefab)
        {
            var key = Key(h, prefab);
            float startTime;
            // An unknown key returns -999, far enough in the past that the wait check in
            // ClearStuckCurrentAttackIfSafe has already passed.
            return _lastStart.TryGetValue(key, out startTime) ? startTime : -999f;
        }

        public static void MarkStartedAndLock(Humanoid h, string prefab, float cooldown)
        {
            var key = Key(h, prefab);
            var now = Time.time;
            _lastStart[key] = now;
            // The lock lasts at least 0.1 s: a cooldown of 0.05 locks until now + 0.1, and a
            // cooldown of 0.5 locks until now + 0.5.
            _lockUntil[key] = now + Mathf.Max(0.1f, cooldown);
        }

        /// <summary>
        /// Removes only the deadline; the last start time stays for GetLastStart.
        /// </summary>
        public static void ClearLock(Humanoid h, string prefab)
        {
            var key = Key(h, prefab);
            _lockUntil.Remove(key);
        }
    }

    internal static class BSU_Util
    {
        /// <summary>
        /// Returns the current weapon only when its shared data marks it as a bow; a null humanoid,
        /// no weapon or missing shared data all give null.
        /// </summary>
        public static ItemDrop.ItemData GetEquippedBow(Humanoid h)
        {
            var weapon = h?.GetCurrentWeapon();
            if (weapon?.m_shared == null) return null;
            if (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return null;
            return weapon;
        }

        /// <summary>
        /// Prefers the drop prefab's name; otherwise it scans ObjectDB for a prefab whose ItemDrop
        /// holds the very same m_shared instance (reference equality), and returns null if none
        /// matches or the scan throws.
        /// </summary>
        public static string GetPrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_dropPrefab) return item.m_dropPrefab.name;

            try
            {
                var odb = ObjectDB.instance;
                if (odb != null)
                {
                    foreach (var itemPrefab in odb.m_items)
                    {
                        if (!itemPrefab) continue;
                        var idrop = itemPrefab.GetComponent<ItemDrop>();
                        if (idrop?.m_itemData?.m_shared == item.m_shared)
                            return itemPrefab.name;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Tries three button names, each in its own try so an exception from one does not stop the
        /// rest, then the middle mouse button; it returns true on the first that went down this
        /// frame.
        /// </summary>
        public static bool SecondaryPressedThisFrame()
        {
            try { if (ZInput.GetButtonDown("SecondaryAttack")) return true; } catch { }
            try { if (ZInput.GetButtonDown("Attack2")) return true; } catch { }
            try { if (ZInput.GetButtonDown("SecAttack")) return true; } catch { }
            try { if (UnityEngine.Input.GetKeyDown(KeyCode.Mouse2)) return true; } catch { }
            return false;
        }

        // -------------------- Strict attack detection --------------------

        private static bool CallBoolNoArgs(object obj, string methodName)
        {
            // Walks from the runtime type up through its base types and invokes the first
            // parameterless method of that name that returns bool. A same-named method with
            // another return type is passed over, and a missing method or a throwing call gives
            // false.
            if (obj == null) return false;

            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, System.Type.EmptyTypes, null);

                if (method != null && method.ReturnType == typeof(bool))
                {
                    try { return (bool)method.Invoke(obj, System.Array.Empty<object>()); }
                    catch { return false; }
                }
            }
            return false;
        }

        /// <summary>
        /// True if InAttack or IsAttacking exists and returns true; if neither can be found, the
        /// humanoid counts as not attacking.
        /// </summary>
        public static bool IsInAttackStrict(Humanoid h)
        {
            if (CallBoolNoArgs(h, "InAttack")) return true;
            if (CallBoolNoArgs(h, "IsAttacking")) return true;
            return false;
        }

        /// <summary>
        /// A null attack gives 0.35 s. Otherwise a positive float m_attackCooldown, looked up on
        /// the object's own type, is used; a missing, non-float or non-positive field, or any
        /// exception, gives 0.5 s.
        /// </summary>
        public static float GetAttackCooldown(object attackObj)
        {
            if (attackObj == null) return 0.35f;

            try
            {
                var fi = attackObj.GetType().GetField(
                    "m_attackCooldown",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (fi != null && fi.FieldType == typeof(float))
                {
                    var cooldown = (float)fi.GetValue(attackObj);
                    if (cooldown > 0f) return cooldown;
                }
            }
            catch { }

            return 0.5f;
        }

        // ONLY clear m_currentAttack if we're sure we're not actively attacking.
        public static void ClearStuckCurrentAttackIfSafe(Humanoid h, float lastStartTime, float cooldown)
        {
            if (IsInAttackStrict(h)) return;
            // Don't clear shortly after we start (prevents double-casting).
            if (Time.time < lastStartTime + Mathf.Max(0.1f, cooldown) + 0.035f) return;

            // Example: with lastStartTime 10.0 and cooldown 0.5, nothing is cleared before 10.535;
            // with cooldown 0.05 the 0.1 floor applies and the wait ends at 10.135. Clearing sets
            // m_currentAttack to null so a later press can start again.
            try
            {
                if (GetField(h, "m_currentAttack") != null)
                    SetField(h, "m_currentAttack", null);
            }
            catch { }
        }

        // -------------------- Reflection helpers (ZSync/CAE/VisEq) --------------------

        private static System.Reflection.FieldInfo FindField(System.Type t, string name)
        {
            // Searches each type from t up to object, so private fields declared on base classes
            // are found too; it returns null when no level declares the name.
            while (t != null)
            {
                var fi = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi;
                t = t.BaseType;
            }
            return null;
        }

        private static object GetField(object obj, string name)
        {
            // Returns null both for a null object and for a field no level declares, so callers
            // cannot tell these cases apart from a field that holds null.
            if (obj == null) return null;
            var fi = FindField(obj.GetType(), name);
            return fi != null ? fi.GetValue(obj) : null;
        }

        private static void SetField(object obj, string name, object value)
        {
            // Does nothing when the object is null or no level declares the field; SetValue can
            // still throw on a type mismatch, and the callers here catch that.
            if (obj == null) return;
            var fi = FindField(obj.GetType(), name);
            if (fi != null) fi.SetValue(obj, value);
        }

        private static object FindFieldByTypeName(object obj, string typeName)
        {
            // Returns the first non-null instance field whose type's simple name equals typeName
            // or whose full name ends in a dot plus typeName, checking the runtime type before its
            // bases; fields that hold null are skipped so a later match can still be found.
            if (obj == null) return null;

            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var field in fields)
                {
                    var fieldType = field.FieldType;
                    if (fieldType == null) continue;

                    if (fieldType.Name == typeName ||
                        (fieldType.FullName != null && fieldType.FullName.EndsWith("." + typeName, System.StringComparison.Ordinal)))
                    {
                        var value = field.GetValue(obj);
                        if (value != null) return value;
                    }
                }
            }
            return null;
        }

        private static System.Type FindTypeByName(string typeName)
        {
            // Scans every loaded assembly in order, first by exact name through GetType, then by
            // simple name or namespace suffix over all its types. An assembly whose GetTypes
            // throws is skipped. Nothing is cached, so each call scans again.
            var asms = System.AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                System.Type type = null;
                try { type = asm.GetType(typeName); } catch { }
                if (type != null) return type;

                try
                {
                    var types = asm.GetTypes();
                    foreach (var candidate in types)
                    {
                        if (candidate.Name == typeName) return candidate;
                        if (candidate.FullName != null && candidate.FullName.EndsWith("." + typeName, System.StringComparison.Ordinal))
                            return candidate;
                    }
                }
                catch { }
            }
            return null;
        }

        private static Component GetComponentByTypeName(Component component, string typeName)
        {
            // Resolves the type by name on every call and returns the component of that type on
            // the same GameObject, or null if the type is unknown or the lookup throws.
            if (component == null) return null;
            var componentType = FindTypeByName(typeName);
            if (componentType == null) return null;
            try { return component.GetComponent(componentType); } catch { return null; }
        }

        private static object FindZAnim(Humanoid h)
        {
            // Tries, in order, the m_zanim field, any field typed ZSyncAnimation, any field typed
            // ZAnimator, then a component of either type; the first non-null result wins.
            var zanim = GetField(h, "m_zanim");
            if (zanim != null) return zanim;

            zanim = FindFieldByTypeName(h, "ZSyncAnimation");
            if (zanim != null) return zanim;

            zanim = FindFieldByTypeName(h, "ZAnimator");
            if (zanim != null) return zanim;

            return GetComponentByTypeName(h, "ZSyncAnimation")
                ?? GetComponentByTypeName(h, "ZAnimator");
        }

        private static Rigidbody FindBody(Humanoid h)
        {
            // Uses the m_body field when it holds a Rigidbody; otherwise it returns the Rigidbody
            // component on the humanoid's GameObject, or null.
            var body = GetField(h, "m_body") as Rigidbody;
            if (body != null) return body;
            try { return h.GetComponent<Rigidbody>(); } catch { return null; }
        }

        /// <summary>
        /// Follows the same order as FindZAnim: the m_animEvent field, then a field of type
        /// CharacterAnimEvent, then a component of that type.
        /// </summary>
        private static object FindAnimEvent(Humanoid h)
        {
            var ev = GetField(h, "m_animEvent");
            if (ev != null) return ev;

            ev = FindFieldByTypeName(h, "CharacterAnimEvent");
            if (ev != null) return ev;

            return GetComponentByTypeName(h, "CharacterAnimEvent");
        }

        /// <summary>
        /// Looks for m_visEquipment, then any field typed VisEquipment, then a VisEquipment
        /// component; the Humanoid.Awake autobind patch fills the named field when it starts out
        /// empty.
        /// </summary>
        private static object FindVisEquipment(Humanoid h)
        {
            var visEq = GetField(h, "m_visEquipment");
            if (visEq != null) return visEq;

            visEq = FindFieldByTypeName(h, "VisEquipment");
            if (visEq != null) return visEq;

            return GetComponentByTypeName(h, "VisEquipment");
        }

        /// <summary>
        /// Lazily yields every instance method named Start on the attack's runtime type, whatever
        /// its parameters, in the order reflection returns them.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> EnumerateAttackStartMethods(object attackObj)
        {
            if (attackObj == null)
                yield break;

            var methods = attackObj.GetType().GetMethods(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);

            foreach (var mi in methods)
            {
                if (mi.Name != "Start") continue;
                yield return mi;
            }
        }

        // Attack.Start args order:
        // (ZSyncAnimation, CharacterAnimEvent, VisEquipment, ItemData, Attack-or-null, startTime(timeNow), drawPct(1), 0f)
        public static bool TryStartSecondary(Humanoid h, ItemDrop.ItemData item)
        {
            // Returns false before touching the humanoid if it is null, if the item lacks shared
            // data, or if there is no secondary attack to clone.
            if (h == null || item?.m_shared == null) return false;

            // A per-use copy, so Start does not change the item's shared template.
            var secAttack = item.m_shared.m_secondaryAttack?.Clone();
            if (secAttack == null) return false;

            // Make the native system think this is our weapon/attack.
            // This must happen BEFORE Start!
            try
            {
                SetField(h, "m_currentWeapon", item);
                SetField(h, "m_currentAttack", secAttack);

                // Sanity resets (do NOT touch blocking except to set false explicitly)
                var type = h.GetType();
                // Each reset applies only if some level of the humanoid's type declares that
                // field.
                var fQueue = FindField(type, "m_attackQueue");
                if (fQueue != null) fQueue.SetValue(h, false);

                var fBlock = FindField(type, "m_blocking");
                if (fBlock != null) fBlock.SetValue(h, false);

                var fWas = FindField(type, "m_wasAiming");
                if (fWas != null) fWas.SetValue(h, false);
            }
            catch { }

            // These objects are resolved once and shared by every Start overload and both
            // attempts; a null here fails only the overloads that ask for that type.
            var body  = FindBody(h);
            var zAnim = FindZAnim(h);
            var animEv = FindAnimEvent(h);
            var visEq  = FindVisEquipment(h);

            var candidates = EnumerateAttackStartMethods(secAttack).ToList();
            // With no Start method on the cloned attack, no attempt is made.
            if (candidates.Count == 0) return false;

            // Overloads are tried in turn, each first with the clone as the Attack argument and
            // then with null; the first call that reports success ends the search, and the same
            // args array is refilled for each attempt.
            foreach (var mi in candidates)
            {
                var pars = mi.GetParameters();
                var args = new object[pars.Length];

                // 1) Primary attempt: canonical Attack.Start(timeNow, drawPct, 0f)
                if (TryFillArgsAndInvoke(mi, pars, args, h, body, zAnim, animEv, visEq, item, secAttack, timeNow: Time.time, drawPct: 1f, prevAttackNull: false))
                    return true;

                // 2) If it fails, retry once with null as previousAttack (rare internals)
                if (TryFillArgsAndInvoke(mi, pars, args, h, body, zAnim, animEv, visEq, item, secAttack, timeNow: Time.time, drawPct: 1f, prevAttackNull: true))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds each argument purely from its parameter's type and invokes mi on the cloned
        /// attack. The checks run in order, so any type the humanoid is an instance of, such as
        /// Component or object, gets the humanoid before later rules are reached. A required
        /// Rigidbody, CharacterAnimEvent or VisEquipment that was not found, or a parameter type
        /// with no rule, returns false without invoking.
        /// </summary>
        private static bool TryFillArgsAndInvoke(
            System.Reflection.MethodInfo mi,
            System.Reflection.ParameterInfo[] pars,
            object[] args,
            Humanoid h,
            Rigidbody body,
            object zAnim,
            object animEv,
            object visEq,
            ItemDrop.ItemData item,
            object secAttack,
            float timeNow,
            float drawPct,
            bool prevAttackNull)
        {
            int floatCount = 0;

            for (int i = 0; i < pars.Length; i++)
            {
                var pt = pars[i].ParameterType;

                if (pt == typeof(Humanoid) || pt == typeof(Character) || pt == typeof(Player) || pt.IsInstanceOfType(h))
                {
                    args[i] = h;
                    continue;
                }

                if (pt == typeof(Rigidbody))
                {
                    if (body == null) return false;
                    args[i] = body;
                    continue;
                }

                // The animation object matches by runtime type or by a type name containing either
                // animation class name, and only when one was found.
                if (zAnim != null && (pt.IsInstanceOfType(zAnim) || pt.Name.Contains("ZSyncAnimation") || pt.Name.Contains("ZAnimator")))
                {
                    args[i] = zAnim;
                    continue;
                }

                if (pt.Name == "CharacterAnimEvent")
                {
                    if (animEv == null) return false;
                    args[i] = animEv;
                    continue;
                }

                if (pt.Name == "VisEquipment")
                {
                    if (visEq == null) return false;
                    args[i] = visEq;
                    continue;
                }

                if (pt == typeof(ItemDrop.ItemData))
                {
                    args[i] = item;
                    continue;
                }

                if (pt.Name == "Attack")
                {
                    // The retry passes null here; otherwise the clone itself fills the
                    // previous-attack slot.
                    args[i] = prevAttackNull ? null : secAttack;
                    continue;
                }

                // float params: first = time, second = drawPct, others = 0
                if (pt == typeof(float))
                {
                    // With three float parameters, the call receives Time.time, 1 and 0 in that
                    // order.
                    if (floatCount == 0) args[i] = timeNow;
                    else if (floatCount == 1) args[i] = drawPct;
                    else args[i] = 0f;
                    floatCount++;
                    continue;
                }

                // Every bool parameter gets true and every int gets 0, whatever it means to Start.
                if (pt == typeof(bool)) { args[i] = true; continue; }
                if (pt == typeof(int))  { args[i] = 0;    continue; }

                if (pt == typeof(string))
                {
                    // A string parameter gets the attack's m_attackAnimation value, or an empty
                    // string if that field is missing or reading it throws.
                    try
                    {
                        var fAttackAnim = secAttack.GetType().GetField(
                            "m_attackAnimation",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        args[i] = fAttackAnim != null ? (string)fAttackAnim.GetValue(secAttack) : "";
                    }
                    catch { args[i] = ""; }
                    continue;
                }

                // Position and rotation come from the humanoid's transform at the moment the
                // arguments are built.
                if (pt == typeof(Vector3))    { args[i] = h.transform.position; continue; }
                if (pt == typeof(Quaternion)) { args[i] = h.transform.rotation;  continue; }

                // A parameter type with no rule ends this attempt before Start is called.
                return false;
            }

            try
            {
                var result = mi.Invoke(secAttack, args);
                // A bool return value is passed through; a void or non-bool return counts as
                // started, and any exception from Start counts as failure.
                return result is bool started ? started : true;
            }
            catch { return false; }
        }

    }
}
