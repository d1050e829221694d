/*
 * Adds configured bonuses to players and humanoids through Harmony patches: flat max Health,
 * Stamina and Eitr, an attack-speed percent, and immunity to the Wet status. Each bonus is looked
 * up in ExtraStatsConfig by an equipped item's drop-prefab name or an active status effect's
 * cleaned name, via GetItemDropBonusesForPrefab and GetStatusEffectBonuses. Food totals get the
 * flat stats added, and item and status-effect tooltips get a coloured block listing the extras.
 * Wet is refused at both AddStatusEffect overloads when any source grants immunity. Attack speed
 * keeps per-humanoid state in a weak table: StartAttack sets and locks a multiplier, later hooks
 * apply it, and Attack.Stop, stagger and death reset it to 1.
 */
using HarmonyLib;
using UnityEngine;
using System;
using BepInEx;
using BepInEx.Bootstrap;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.Linq;

/// <summary>
/// Static holder for the bonus table, the lookup helpers and every nested Harmony patch class.
/// Patch classes nested inside it can reach its private helpers and state directly.
/// </summary>
public static class ExtraStats
{
    public static bool DEBUG = false;

    /// <summary>
    /// Kinds of bonus an entry can grant. Health, Stamina and Eitr are summed as flat amounts.
    /// AttackSpeed is summed as a percent. WetImmune is a flag: one matching entry is enough and
    /// its Value is ignored.
    /// </summary>
    public enum ExtraStatType
    {
        Health,
        Stamina,
        Eitr,
        AttackSpeed,
        WetImmune
    }

    /// <summary>
    /// Tells the lookups which name an entry's PrefabName is matched against.
    /// </summary>
    public enum ExtraSourceType
    {
        /// <summary>
        /// Matched against the drop-prefab name of each equipped item.
        /// </summary>
        ItemDrop,
        /// <summary>
        /// Matched against a status effect's name after it passes through Utils.GetPrefabName.
        /// </summary>
        StatusEffect
    }

    /// <summary>
    /// One row of the bonus table. Several rows may name the same prefab, and their values add up
    /// in the lookups.
    /// </summary>
    public class ExtraStatEntry
    {
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so differences in letter case never stop a match.
        /// </summary>
        public string PrefabName;
        public ExtraStatType StatType;
        /// <summary>
        /// Flat amount for Health, Stamina or Eitr, or a percent for AttackSpeed, where 25 means a
        /// 1.25 multiplier.
        /// </summary>
        public float Value;

        // Optional display-only value for tooltips
        public float? DisplayValue;

        /// <summary>
        /// Only rows whose source matches the lookup being run are considered; the other rows are
        /// skipped.
        /// </summary>
        public ExtraSourceType SourceType;

        /// <summary>
        /// Builds a row with no display override, so tooltips show Value itself.
        /// </summary>
        public ExtraStatEntry(string prefab,
                              ExtraStatType stat,
                              float value,
                              ExtraSourceType source)
        {
            PrefabName = prefab;
            StatType = stat;
            Value = value;
            DisplayValue = null;
            SourceType = source;
        }

        /// <summary>
        /// Builds a row whose DisplayValue, when set, replaces Value in the tooltip for AttackSpeed
        /// rows only. The multiplier applied in play still uses Value.
        /// </summary>
        public ExtraStatEntry(string prefab,
                              ExtraStatType stat,
                              float value,
                              float? displayValue,
                              ExtraSourceType source)
        {
            PrefabName = prefab;
            StatType = stat;
            Value = value;
            DisplayValue = displayValue;
            SourceType = source;
        }
    }

    // Bonuses can come from ItemDrop & StatusEffect sources
    public static readonly List<ExtraStatEntry> ExtraStatsConfig = new List<ExtraStatEntry>()
    {
        // ------------------------------------------------------------------
        // BOW HEAVY BLOOD: flat +50 HP
        //
        // - Core flat value:  +50 to max Health via status effect
        // ------------------------------------------------------------------

        // Health (core)
        new ExtraStatEntry("SE_BowHeavyBloodBuff_DO", ExtraStatType.Health,      50f, ExtraSourceType.StatusEffect),

        // ------------------------------------------------------------------
        // FOREST SENTINEL CAPE: flat +10 Stamina
        //
        // - Core flat value:  +10 to max Stamina via ItemDrop bonus
        // ------------------------------------------------------------------
        new ExtraStatEntry("ArmorForestSentinelCape_DO", ExtraStatType.Stamina,  10f, ExtraSourceType.ItemDrop),

        // ------------------------------------------------------------------
        // SAPPHIRE FALCON QUIVER: flat +15 Stamina
        //
        // - Core flat value:  +15 to max Stamina via ItemDrop bonus
        // ------------------------------------------------------------------
        new ExtraStatEntry("ArmorSapphireFalconQuiver_DO", ExtraStatType.Stamina,  15f, ExtraSourceType.ItemDrop),
        
        // ------------------------------------------------------------------
        // DREAD RENEGADE QUIVER: flat +15 Stamina
        //
        // - Core flat value:  +15 to max Stamina via ItemDrop bonus
        // ------------------------------------------------------------------
        new ExtraStatEntry("ArmorDreadRenegadeQuiver_DO", ExtraStatType.Stamina,  15f, ExtraSourceType.ItemDrop),
    };

    // ------------------------------------------------------------------
    // Attack speed multiplier logic
    // ------------------------------------------------------------------

    private sealed class HumanoidState
    {
        /// <summary>
        /// Multiplier that should drive the animator while an attack is running; meaningful only
        /// when HasDesiredSpeed is true.
        /// </summary>
        public float DesiredSpeed = 1f;
        /// <summary>
        /// Last speed actually passed to SetSpeed. ApplyAnimSpeed skips the call when the requested
        /// speed approximately equals this value. It starts at 1, so a first request for 1 sends
        /// nothing.
        /// </summary>
        public float LastAppliedSpeed = 1f;
        /// <summary>
        /// True only after StartAttack computed a valid multiplier. Cleared on reset and when an
        /// attack ends.
        /// </summary>
        public bool  HasDesiredSpeed = false;
        /// <summary>
        /// InAttack() result from the previous fixed update. The CustomFixedUpdate patch uses it to
        /// spot the frame where an attack ends.
        /// </summary>
        public bool  WasInAttack = false;

        // Track overlapping attacks safely
        public int ActiveAttackDepth = 0;    // how many swings are “active”
        /// <summary>
        /// Multiplier the UpdateAttack prefix scales dt by. It is set on each successful
        /// StartAttack and only returned to 1 by a reset or a neutral start.
        /// </summary>
        public float ActiveAttackMul = 1f;   // multiplier currently locked for the swing being animated
    }


    /// <summary>
    /// Keyed weakly by Humanoid, so each humanoid's state lives only as long as the humanoid is
    /// referenced elsewhere. No removal step is needed when characters are destroyed.
    /// </summary>
    private static readonly ConditionalWeakTable<Humanoid, HumanoidState> _attackState =
        new ConditionalWeakTable<Humanoid, HumanoidState>();

    /// <summary>
    /// Accessor for Character's private m_zanim field. It is filled by EnsureAttackInit and must be
    /// set before ApplyAnimSpeed is called.
    /// </summary>
    private static AccessTools.FieldRef<Character, ZSyncAnimation> _zanimRef;
    /// <summary>
    /// Guards EnsureAttackInit so the field accessor is built only once.
    /// </summary>
    private static bool _attackInit = false;

    /// <summary>
    /// Hit-freeze duration that the FreezeFrame prefix treats as a weapon hit.
    /// </summary>
    private const float HitFreeze_Default = 0.15f;
    /// <summary>
    /// Floor for a scaled freeze. For example, a 10x multiplier gives 0.15 / 10 = 0.015, which is
    /// raised to 0.03.
    /// </summary>
    private const float HitFreeze_Min = 0.03f;      // prevent ultra-tiny freezes / weirdness
    /// <summary>
    /// Tolerance around 0.15. Durations from 0.14 to 0.16 count as hit freezes; anything further
    /// away passes through unchanged.
    /// </summary>
    private const float HitFreeze_Epsilon = 0.01f;  // treat nearly-0.15 as "hit freeze"

    private static void LogInfo(string msg)
    {
    }

    private static void LogError(string msg)
    {
    }

    // Debug category toggles
    private static class DevLog
    {
        /// <summary>
        /// Both this switch and the message's category flag must be true for a message to reach
        /// LogInfo. Since both are constants, each DLog helper returns at once while either is
        /// false.
        /// </summary>
        public const bool Enabled     = false;  // master switch

        public const bool AttackSpeed = false;
        public const bool WetImmune   = false;
        public const bool Tooltips    = false;
        public const bool FoodStats   = false;
    }

    /// <summary>
    /// Prefixes the message with its category tag and forwards it to LogInfo, but only when both
    /// the master switch and the AttackSpeed flag are on.
    /// </summary>
    private static void DLogAttackSpeed(string msg)
    {
        if (!DevLog.Enabled || !DevLog.AttackSpeed)
            return;

        LogInfo("[ATKSPD] " + msg);
    }

    private static void DLogWet(string msg)
    {
        if (!DevLog.Enabled || !DevLog.WetImmune)
            return;

        LogInfo("[WET] " + msg);
    }

    private static void DLogTooltip(string msg)
    {
        if (!DevLog.Enabled || !DevLog.Tooltips)
            return;

        LogInfo("[TOOLTIP] " + msg);
    }

    private static void DLogFood(string msg)
    {
        if (!DevLog.Enabled || !DevLog.FoodStats)
            return;

        LogInfo("[FOOD] " + msg);
    }

    /// <summary>
    /// Builds the m_zanim accessor on the first call only. Every attack-speed patch calls this
    /// before touching state, because ApplyAnimSpeed calls _zanimRef and needs it set.
    /// </summary>
    private static void EnsureAttackInit()
    {
        if (_attackInit) return;
        // The flag is set before the accessor is built. If FieldRefAccess throws, later calls will
        // not retry, and ApplyAnimSpeed's try/catch will then return without changing speed.
        _attackInit = true;

        // Character has ZSyncAnimation m_zanim (private) – we can still read it via a field ref.
        _zanimRef = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    }

    /// <summary>
    /// Targets the StartAttack overload taking a Character and a bool. The postfix runs after the
    /// game decides whether the swing begins.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
    public static class Humanoid_StartAttack_AttackSpeedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, Character target, bool secondaryAttack, ref bool __result)
        {
            EnsureAttackInit();

            // A false result means no swing began, so the state is left as it was.
            if (!__result)
                return; // attack didn't actually start

            HumanoidState state = GetAttackState(__instance);

            // Worked example: a 25% total gives mul = 1 + 25/100 = 1.25, so the swing animates a
            // quarter faster.
            float totalPercent = ComputeTotalAttackSpeedPercentForHumanoid(__instance);
            // With no bonus, the state is made neutral: the animator returns to 1 and the depth is
            // cleared, so a stale multiplier from an earlier swing cannot keep scaling dt.
            if (totalPercent == 0f)
            {
                state.DesiredSpeed = 1f;
                state.HasDesiredSpeed = false;
                ApplyAnimSpeed(__instance, state, 1f);

                // keep attack lock neutral
                state.ActiveAttackDepth = 0;
                state.ActiveAttackMul = 1f;
                return;
            }

            float mul = 1f + (totalPercent / 100f);
            // A total of -100% gives mul 0, and -150% gives -0.5. Both are rejected here, as are
            // NaN and infinity, and the state is made neutral the same way.
            if (mul <= 0f || float.IsNaN(mul) || float.IsInfinity(mul))
            {
                state.DesiredSpeed = 1f;
                state.HasDesiredSpeed = false;
                ApplyAnimSpeed(__instance, state, 1f);

                state.ActiveAttackDepth = 0;
                state.ActiveAttackMul = 1f;
                return;
            }

            state.DesiredSpeed = mul;
            state.HasDesiredSpeed = true;
            ApplyAnimSpeed(__instance, state, mul);

            // Lock multiplier for the lifetime of the current swing (until Attack.Stop runs)
            state.ActiveAttackDepth++;
            state.ActiveAttackMul = mul;

            DLogAttackSpeed($"StartAttack: total AttackSpeed%={totalPercent} → mul={mul} (activeDepth={state.ActiveAttackDepth})");
        }
    }

    /// <summary>
    /// After the game stops an attack, clears all attack-speed state for the attacking character.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    public static class Attack_Stop_AttackSpeedResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Attack __instance)
        {
            try
            {
                EnsureAttackInit();

                if (__instance == null)
                    return;

                // Attack.m_character is typed as a Humanoid here, so it can go straight to
                // ResetForHumanoid.
                Humanoid h = __instance.m_character;
                if (h == null)
                    return;

                // Fully resets the state: depth and locked multiplier back to neutral, desired
                // speed cleared, and the animator set to 1.
                ResetForHumanoid(h);
                DLogAttackSpeed("Attack.Stop: ResetForHumanoid");
            }
            catch (Exception)
            {
                // swallow
            }
        }
    }

    /// <summary>
    /// Scales the time step the game's attack update receives. This makes attack timers advance
    /// faster in step with the faster animation.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateAttack))]
    public static class Humanoid_UpdateAttack_AttackSpeedDtPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, ref float dt)
        {
            try
            {
                EnsureAttackInit();

                if (__instance == null)
                    return;

                HumanoidState state = GetAttackState(__instance);

                // Only scale when an attack is currently "active" (depth > 0)
                if (state.ActiveAttackDepth <= 0)
                    return;

                float mul = state.ActiveAttackMul;
                // A bad locked value leaves dt as the game passed it, instead of scaling by zero,
                // a negative or NaN.
                if (mul <= 0f || float.IsNaN(mul) || float.IsInfinity(mul))
                    return;

                dt *= mul; // <-- match vanilla: affects AttackTimer and canAttackDelay decrement
            }
            catch (Exception ex)
            {
                LogError("Exception in Humanoid_UpdateAttack_AttackSpeedDtPatch: " + ex);
            }
        }
    }

    /// <summary>
    /// Runs after every fixed update of every humanoid to keep the animator speed matched with
    /// attack state.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate))]
    public static class Humanoid_CustomFixedUpdate_AttackSpeedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, float fixedDeltaTime)
        {
            EnsureAttackInit();

            HumanoidState state = GetAttackState(__instance);

            // Read once so that the branch and the WasInAttack update below both use the same
            // answer.
            bool inAttackNow = __instance.InAttack();

            if (inAttackNow)
            {
                if (state.HasDesiredSpeed)
                {
                    // Re-applied every tick so the speed is restored even if something else reset
                    // the animator. Repeats cost nothing because ApplyAnimSpeed skips an unchanged
                    // speed.
                    ApplyAnimSpeed(__instance, state, state.DesiredSpeed);
                }
                else
                {
                    ApplyAnimSpeed(__instance, state, 1f);
                }
            }
            else
            {
                // Acts only on the change from attacking to not attacking, so idle ticks never
                // call ApplyAnimSpeed.
                if (state.WasInAttack)
                {
                    ApplyAnimSpeed(__instance, state, 1f);
                    state.HasDesiredSpeed = false;
                    state.DesiredSpeed = 1f;
                }
            }

            // Stored last so the next tick can tell whether this tick was inside an attack.
            state.WasInAttack = inAttackNow;
        }
    }



    /// <summary>
    /// After a stagger is received, resets attack-speed state for humanoids. Other characters are
    /// ignored.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
    public static class Character_RPC_Stagger_AttackSpeedResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, long sender, Vector3 forceDirection)
        {
            try
            {
                EnsureAttackInit();

                Humanoid h = __instance as Humanoid;
                if (h == null)
                    return;

                ResetForHumanoid(h);
            }
            catch (Exception)
            {
                // swallow
            }
        }
    }

    /// <summary>
    /// On death, resets a humanoid's attack-speed state so its animator is left at normal speed.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class Character_OnDeath_AttackSpeedResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            try
            {
                EnsureAttackInit();

                Humanoid h = __instance as Humanoid;
                if (h == null)
                    return;

                ResetForHumanoid(h);
            }
            catch (Exception)
            {
                // swallow
            }
        }
    }


    // Hit-freeze is hard-coded in vanilla for hits (0.15s).
// To include attack-speed in the freeze, scale that duration by our desired speed multiplier.
[HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
public static class Character_FreezeFrame_AttackSpeedScalePatch
{
    /// <summary>
    /// Shortens a hit freeze for a humanoid whose desired speed is above 1. Other durations,
    /// non-humanoids and humanoids with no speed bonus are left alone.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Character __instance, ref float duration)
    {
        try
        {
            EnsureAttackInit();

            if (__instance == null)
                return;

            // Only scale the "hit" freeze (0.15s). Do NOT touch blocks/parries/etc if they use other durations.
            if (Mathf.Abs(duration - HitFreeze_Default) > HitFreeze_Epsilon)
                return;

            Humanoid h = __instance as Humanoid;
            if (h == null)
                return;

            HumanoidState state = GetAttackState(h);
            if (!state.HasDesiredSpeed)
                return;

            float mul = state.DesiredSpeed;
            // Only multipliers above 1.001 are used. A slowed or neutral humanoid therefore never
            // gets a longer freeze from this patch.
            if (mul <= 1.001f || float.IsNaN(mul) || float.IsInfinity(mul))
                return;

            // Faster = SHORTER freeze
            float newDur = duration / mul;
            if (newDur < HitFreeze_Min)
                newDur = HitFreeze_Min;

            DLogAttackSpeed($"FreezeFrame scale: {duration:F3} -> {newDur:F3} (mul={mul:F3})");
            // Because duration is passed by ref, the original FreezeFrame runs with the shortened
            // value.
            duration = newDur;
        }
        catch (Exception ex)
        {
            LogError("Exception in Character_FreezeFrame_AttackSpeedScalePatch: " + ex);
        }
    }
}

// Make freeze-frame re-apply our desired animation speed
// right after it temporarily sets Animator.speed=0.
[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.UpdateFreezeFrame))]
public static class CharacterAnimEvent_UpdateFreezeFrame_ReapplySpeedPatch
{
    /// <summary>
    /// After the game's freeze-frame update, puts the humanoid's animator back to the desired
    /// attack speed, or to 1 when no bonus is active.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(CharacterAnimEvent __instance, float dt)
    {
        try
        {
            EnsureAttackInit();

            if (__instance == null)
                return;

            // The anim-event component sits below the character in the hierarchy, so the owning
            // Character is found with a parent search and must be a Humanoid to have state.
            Humanoid h = __instance.GetComponentInParent<Character>() as Humanoid;
            if (h == null)
                return;

            HumanoidState state = GetAttackState(h);

            // Only reapply if we are mid-attack and have an active desired speed.
            // Use ActiveAttackDepth to catch frames where InAttack() might already be false again.
            if (state.HasDesiredSpeed && (state.ActiveAttackDepth > 0 || h.InAttack()))
            {
                ApplyAnimSpeed(h, state, state.DesiredSpeed);
            }
            else
            {
                ApplyAnimSpeed(h, state, 1f);
            }
        }
        catch (Exception ex)
        {
            LogError("Exception in CharacterAnimEvent_UpdateFreezeFrame_ReapplySpeedPatch: " + ex);
        }
    }
}

    /// <summary>
    /// Returns the humanoid's state, creating a fresh neutral one (speed 1, no depth) the first
    /// time a humanoid is seen.
    /// </summary>
    private static HumanoidState GetAttackState(Humanoid h)
    {
        return _attackState.GetValue(h, _ => new HumanoidState());
    }

    /// <summary>
    /// Pushes a speed to the humanoid's ZSyncAnimation through the cached field accessor. If
    /// reading the field throws or yields null, it returns without updating LastAppliedSpeed.
    /// </summary>
    private static void ApplyAnimSpeed(Humanoid h, HumanoidState state, float speed)
    {
        ZSyncAnimation zanim = null;
        try
        {
            // Humanoid inherits m_zanim from Character
            zanim = _zanimRef(h);
        }
        catch (Exception)
        {
            return;
        }

        if (zanim == null)
            return;

        // Skips the call when the speed has not changed. This matters because CustomFixedUpdate
        // calls in here every tick during attacks.
        if (Mathf.Approximately(state.LastAppliedSpeed, speed))
            return;

        zanim.SetSpeed(speed);
        // Recorded only after a real SetSpeed call, so the cache always reflects the last value
        // actually sent.
        state.LastAppliedSpeed = speed;
    }

    /// <summary>
    /// Returns a humanoid's attack-speed state to neutral and restores animator speed 1. It is
    /// shared by the Stop, stagger and death patches.
    /// </summary>
    private static void ResetForHumanoid(Humanoid h)
    {
        if (h == null) return;

        EnsureAttackInit();

        HumanoidState state = GetAttackState(h);

        // Immediately restore animations to normal speed
        ApplyAnimSpeed(h, state, 1f);

        state.HasDesiredSpeed = false;
        state.DesiredSpeed = 1f;
        state.WasInAttack = false;

        state.ActiveAttackDepth = 0;
        state.ActiveAttackMul = 1f;
    }

    /// <summary>
    /// Adds up AttackSpeed percents from the player's equipped items and from any humanoid's active
    /// status effects. Non-players only get the status-effect part. If an exception is thrown, the
    /// total gathered so far is still returned.
    /// </summary>
    private static float ComputeTotalAttackSpeedPercentForHumanoid(Humanoid h)
    {
        float total = 0f;

        if (h == null)
            return 0f;

        try
        {
            // ----------------------------
            // 1) From equipped gear
            // ----------------------------
            Player player = h as Player;
            // Only players have an inventory read here; other humanoids skip straight to status
            // effects.
            if (player != null)
            {
                Inventory inv = player.GetInventory();
                if (inv != null)
                {
                    List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                    for (int i = 0; i < equipped.Count; i++)
                    {
                        ItemDrop.ItemData item = equipped[i];
                        // Items without a drop prefab have no name to match, so they contribute
                        // nothing.
                        if (item == null || item.m_dropPrefab == null)
                            continue;

                        string prefabName = item.m_dropPrefab.name;

                        // Uses the five-output overload, so the tooltip-only display percent is
                        // not computed here.
                        GetItemDropBonusesForPrefab(
                            prefabName,
                            out _, out _, out _,
                            out float extraAttackSpeedPercent,
                            out bool _ // wetImmune
                        );

                        // Entries are summed across items. For example, two items at 10% and 15%
                        // give a total of 25%.
                        if (extraAttackSpeedPercent != 0f)
                        {
                            total += extraAttackSpeedPercent;
                            DLogAttackSpeed($"AttackSpeed from ItemDrop: {prefabName} → {extraAttackSpeedPercent}%");
                        }
                    }
                }
            }

            // ----------------------------
            // 2) From active status effects
            // ----------------------------
            if (h.m_seman != null && h.m_seman.m_statusEffects != null)
            {
                List<StatusEffect> statuses = h.m_seman.m_statusEffects;
                for (int i = 0; i < statuses.Count; i++)
                {
                    StatusEffect se = statuses[i];
                    if (se == null)
                        continue;

                    // The raw instance name is passed on; GetStatusEffectBonuses normalises it
                    // with Utils.GetPrefabName before matching.
                    string seRawName = se.name;

                    GetStatusEffectBonuses(
                        seRawName,
                        out _, out _, out _,
                        out float extraAttackSpeedPercent,
                        out _ // wetImmune
                    );

                    if (extraAttackSpeedPercent != 0f)
                    {
                        total += extraAttackSpeedPercent;
                        string cleanName = Utils.GetPrefabName(seRawName);
                        DLogAttackSpeed($"AttackSpeed from StatusEffect: {seRawName} (clean={cleanName}) → {extraAttackSpeedPercent}%");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogError("Exception in ComputeTotalAttackSpeedPercentForHumanoid: " + ex);
        }

        return total;
    }

    // ------------------------------------------------------------------
    // WetImmune-based protection against Wet status effect (secure)
    // ------------------------------------------------------------------

    private static AccessTools.FieldRef<SEMan, Character> _semanCharacterRef;
    /// <summary>
    /// Guards EnsureWetInit so the SEMan owner accessor is built only once.
    /// </summary>
    private static bool _wetInit;

    /// <summary>
    /// Builds the accessor for SEMan's private m_character field on first use. The by-hash Wet
    /// patch needs it to find whose status manager is adding Wet.
    /// </summary>
    private static void EnsureWetInit()
    {
        if (_wetInit) return;
        _wetInit = true;

        // SEMan has private field m_character; we can read it via FieldRef.
        _semanCharacterRef = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    }

    /// <summary>
    /// Returns true as soon as one equipped item or one active status effect has a WetImmune entry.
    /// Gear is checked before status effects. It returns false for null, for no match, and when an
    /// exception is caught.
    /// </summary>
    private static bool HasWetImmune(Character c)
    {
        if (c == null)
            return false;

        try
        {
            // 1) Equipped gear
            Player pl = c as Player;
            if (pl != null)
            {
                Inventory inv = pl.GetInventory();
                if (inv != null)
                {
                    List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                    for (int i = 0; i < equipped.Count; i++)
                    {
                        ItemDrop.ItemData item = equipped[i];
                        if (item == null || item.m_dropPrefab == null)
                            continue;

                        string prefabName = item.m_dropPrefab.name;

                        GetItemDropBonusesForPrefab(
                            prefabName,
                            out _, out _, out _, out _, out _,
                            out bool wetFromItem
                        );

                        // Stops at the first immune item; the remaining gear and all status
                        // effects are not checked.
                        if (wetFromItem)
                        {
                            DLogWet("WetImmune from ItemDrop: " + prefabName);
                            return true;
                        }
                    }
                }
            }

            // 2) Active status effects
            if (c.m_seman != null && c.m_seman.m_statusEffects != null)
            {
                List<StatusEffect> statuses = c.m_seman.m_statusEffects;
                for (int i = 0; i < statuses.Count; i++)
                {
                    StatusEffect se = statuses[i];
                    if (se == null)
                        continue;

                    string seRawName = se.name;

                    GetStatusEffectBonuses(
                        seRawName,
                        out _, out _, out _, out _, out _,
                        out bool wetFromSE
                    );

                    if (wetFromSE)
                    {
                        string cleanName = Utils.GetPrefabName(seRawName);
                        DLogWet("WetImmune from StatusEffect: " + seRawName + " (clean=" + cleanName + ")");
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogError("Exception in HasWetImmune: " + ex);
        }

        return false;
    }

    // Intercept by hash: AddStatusEffect(int nameHash, ...)
[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
public static class SEMan_AddStatusEffect_ByHash_WetImmunePatch
{
    [HarmonyPrefix]
    private static bool Prefix(SEMan __instance, int nameHash, bool resetTime, int itemLevel, float skillLevel, short variant)
    {
        try
        {
            EnsureWetInit();

            if (nameHash != SEMan.s_statusEffectWet)
                return true;

            Character owner = null;
            // If the private field cannot be read, the owner stays null and the call is allowed
            // through.
            try { owner = _semanCharacterRef(__instance); }
            catch (Exception) { owner = null; }

            if (owner != null && HasWetImmune(owner))
            {
                DLogWet($"Blocked Wet (AddStatusEffect by hash) due to WetImmune | variant={variant}");
                return false;
            }
        }
        catch (Exception ex)
        {
            LogError("Exception in SEMan_AddStatusEffect_ByHash_WetImmunePatch: " + ex);
        }

        return true;
    }
}

// Intercept by SE: AddStatusEffect(StatusEffect statusEffect, ...)
[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
public static class SEMan_AddStatusEffect_BySE_WetImmunePatch
{
    [HarmonyPrefix]
    private static bool Prefix(SEMan __instance, StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, short variant, ref StatusEffect __result)
    {
        try
        {
            if (statusEffect == null)
                return true;

            if (statusEffect.NameHash() != SEMan.s_statusEffectWet)
                return true;

            // The owner is taken from the status effect's own m_character, not from SEMan's field,
            // so this path does not need EnsureWetInit.
            Character owner = statusEffect.m_character;
            if (owner != null && HasWetImmune(owner))
            {
                DLogWet($"Blocked Wet (AddStatusEffect by SE) due to WetImmune | variant={variant}");
                __result = null;
                return false;
            }
        }
        catch (Exception ex)
        {
            LogError("Exception in SEMan_AddStatusEffect_BySE_WetImmunePatch: " + ex);
        }

        return true;
    }
}



    /// <summary>
    /// Adds the flat Health, Stamina and Eitr bonuses from equipped items and active status effects
    /// to the food totals the player's maximum stats are built from.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class Player_GetTotalFoodValue_ExtraStatsPatch
    {
        /// <summary>
        /// hp, stamina and eitr are by-ref results of the original method; this postfix adds the
        /// sums to them. If an exception is caught partway through, the bonuses gathered before it
        /// are still added.
        /// </summary>
        private static void Postfix(Player __instance,
                                    ref float hp,
                                    ref float stamina,
                                    ref float eitr)
        {
            if (__instance == null)
                return;

            float extraHp = 0f;
            float extraStamina = 0f;
            float extraEitr = 0f;

            try
            {
                // Equipment gear
                Inventory inv = __instance.GetInventory();
                if (inv != null)
                {
                    var equipped = inv.GetEquippedItems();
                    foreach (var item in equipped)
                    {
                        if (item == null || item.m_dropPrefab == null) continue;

                        string prefabName = item.m_dropPrefab.name;

                        GetItemDropBonusesForPrefab(
                            prefabName,
                            out float hpBonus,
                            out float stamBonus,
                            out float eitrBonus,
                            out _,
                            out _
                        );

                        // Only items that grant at least one of the three stats are added and
                        // logged; attack speed and Wet immunity are ignored here.
                        if (hpBonus != 0f || stamBonus != 0f || eitrBonus != 0f)
                        {
                            extraHp      += hpBonus;
                            extraStamina += stamBonus;
                            extraEitr    += eitrBonus;

                            DLogFood($"ItemDrop matched for food stats: {prefabName} → +HP {hpBonus}, +Stamina {stamBonus}, +Eitr {eitrBonus}");
                        }
                    }
                }
                // Status effects
                if (__instance.m_seman != null && __instance.m_seman.m_statusEffects != null)
                {
                    // Each active status effect is checked against StatusEffect entries by its
                    // cleaned name. For example, the heavy-blood buff entry adds 50 to hp while it
                    // is active.
                    foreach (var se in __instance.m_seman.m_statusEffects)
                    {
                        if (se == null) continue;

                        string seRawName = se.name;

                        GetStatusEffectBonuses(
                            seRawName,
                            out float hpBonus,
                            out float stamBonus,
                            out float eitrBonus,
                            out _,
                            out _
                        );

                        if (hpBonus != 0f || stamBonus != 0f || eitrBonus != 0f)
                        {
                            extraHp      += hpBonus;
                            extraStamina += stamBonus;
                            extraEitr    += eitrBonus;

                            string cleanName = Utils.GetPrefabName(seRawName);
                            DLogFood($"StatusEffect matched for food stats: {seRawName} (clean={cleanName}) → +HP {hpBonus}, +Stamina {stamBonus}, +Eitr {eitrBonus}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Exception in ExtraStats Player.GetTotalFoodValue Postfix: " + ex);
            }

            // Skips both the log line and the additions when every sum is zero, so the game's
            // values pass through untouched.
            if (extraHp != 0f || extraStamina != 0f || extraEitr != 0f)
            {
                DLogFood($"Total food bonuses applied to player: +HP {extraHp}, +Stamina {extraStamina}, +Eitr {extraEitr}");

                hp      += extraHp;
                stamina += extraStamina;
                eitr    += extraEitr;
            }
        }
    }

    // ------------------------------------------------------------------
    // Tooltip integration for ItemDrop items (HP / Stamina / Eitr extras, non-special)
    // Inject ABOVE the item's original special/effect block (Set, Full Adrenaline, Chain, etc.)
    // and BELOW the description / equipment traits.
    // ------------------------------------------------------------------

    [HarmonyPatch]
    public static class ItemData_StaticGetTooltip_ExtraStatsPatch
    {
        /// <summary>
        /// Tells Harmony which method to patch: the static GetTooltip that takes the item as its
        /// first argument followed by five more parameters. An instance overload with the same name
        /// is not targeted.
        /// </summary>
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(ItemDrop.ItemData),
                "GetTooltip",
                new Type[]
                {
                    typeof(ItemDrop.ItemData), // static = extraData
                    typeof(int),               // qualityLevel
                    typeof(bool),              // crafting
                    typeof(float),             // worldLevel
                    typeof(int),               // stackOverride
                    typeof(bool)               // appending
                }
            );
        }

        /// <summary>
        /// Inserts the item's extra-stat block into the finished tooltip text. It searches for the
        /// item's own status-effect, chain, Eitr-modifier, set or Full Adrenaline text and inserts
        /// before the first one found, or appends at the end when none appears.
        /// </summary>
        private static void Postfix(
            ItemDrop.ItemData item,
            int qualityLevel,
            bool crafting,
            float worldLevel,
            int stackOverride,
            bool appending,
            ref string __result)
        {
            try
            {
                if (item == null || item.m_dropPrefab == null)
                    return;

                string prefabName = item.m_dropPrefab.name;
                DLogTooltip($"Static GetTooltip Postfix called for {prefabName}, " +
                            $"q={qualityLevel}, crafting={crafting}, worldLevel={worldLevel}, " +
                            $"stackOverride={stackOverride}, appending={appending}");

                GetItemDropBonusesForPrefab(
                    prefabName,
                    out float extraHp,
                    out float extraStamina,
                    out float extraEitr,
                    out float extraAttackSpeedPercent,
                    out float displayAttackSpeedPercent,
                    out bool itemWetImmune
                );

                // Returns early when nothing would be displayed. Attack speed is tested through
                // its display value, so an item with only a real attack-speed bonus and a display
                // override of 0 adds no block.
                if (extraHp == 0f && extraStamina == 0f && extraEitr == 0f &&
                    displayAttackSpeedPercent == 0f && !itemWetImmune)
                {
                    return;
                }

                string extraBlock = BuildExtraStatsTooltipBlock(
                    extraHp,
                    extraStamina,
                    extraEitr,
                    displayAttackSpeedPercent,
                    itemWetImmune
                );

                if (string.IsNullOrEmpty(extraBlock))
                    return;

                // --------------------------------------------------------------
                // Find where the item's own special/effect block begins, so we can
                // inject ABOVE Set / Full Adrenaline / Chain / etc., but BELOW
                // the description and normal equipment traits.
                // --------------------------------------------------------------

                // Mirror the inner calls so we can locate each chunk in the final tooltip.
                float skillLevel = 0f;
                // Uses the local player's skill level, or 0 with no local player, so that the
                // rebuilt sub-tooltips match the text already inside __result and can be found in
                // it.
                if (Player.m_localPlayer != null)
                    skillLevel = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);

                // Each string is rebuilt only to be searched for in __result with an exact ordinal
                // match. If the rebuilt text differs from the text in the tooltip, that search
                // fails and the next fallback is tried.
                string statusEffectTooltip = item.GetStatusEffectTooltip(qualityLevel, skillLevel);
                string chainTooltip        = item.GetChainTooltip(qualityLevel, skillLevel);
                string setTooltip          = item.GetSetStatusEffectTooltip(qualityLevel, skillLevel);

                // Stays -1 until one of the searches below finds an anchor; each later step runs
                // only while it is still -1.
                int insertIndex = -1;

                // 1) Prefer to insert right BEFORE the vanilla m_statusEffectTooltip (e.g. Tainted / Full Adrenaline)
                if (!string.IsNullOrEmpty(statusEffectTooltip))
                {
                    int seIndex = __result.IndexOf(statusEffectTooltip, StringComparison.Ordinal);
                    if (seIndex >= 0)
                    {
                        // Try to consume the preceding "\n\n" so we end up with "[desc] \n\n [extra] \n\n [eitr] [special...]"
                        if (seIndex >= 2 && __result.Substring(seIndex - 2, 2) == "\n\n")
                            insertIndex = seIndex - 2;
                        else
                            insertIndex = seIndex;
                    }
                }

                // 2) If no status effect tooltip block found, try to insert before the Chain block
                if (insertIndex < 0 && !string.IsNullOrEmpty(chainTooltip))
                {
                    int chainIndex = __result.IndexOf(chainTooltip, StringComparison.Ordinal);
                    if (chainIndex >= 0)
                    {
                        if (chainIndex >= 2 && __result.Substring(chainIndex - 2, 2) == "\n\n")
                            insertIndex = chainIndex - 2;
                        else
                            insertIndex = chainIndex;
                    }
                }

                // 3) FALLBACK: Insert before vanilla Eitr regen modifier if present
                if (insertIndex < 0)
                {
                    // Fallback anchor: the Eitr regen line's leading newline. Inserting at its
                    // index places the extra lines directly above it.
                    int eitrModIndex = __result.IndexOf("\n$item_eitrregen_modifier:", StringComparison.Ordinal);
                    if (eitrModIndex >= 0)
                    {
                        insertIndex = eitrModIndex;
                    }
                }

                // 4) Check for set status effect tooltip (if not already found by SE or Chain)
                if (insertIndex < 0 && !string.IsNullOrEmpty(setTooltip))
                {
                    // Vanilla GetSetStatusEffectTooltip returns "\n\n$item_seteffect" followed by set details
                    int setIndex = __result.IndexOf("\n\n$item_seteffect", StringComparison.Ordinal);
                    if (setIndex >= 0)
                    {
                        insertIndex = setIndex;
                    }
                }

                // 5) Check for Full Adrenaline specifically (common vanilla effect for set bonuses)
                if (insertIndex < 0)
                {
                    int adrenalineIndex = __result.IndexOf("\n$item_fulladrenaline:", StringComparison.Ordinal);
                    if (adrenalineIndex >= 0)
                    {
                        insertIndex = adrenalineIndex;
                    }
                }

                // String.Insert places the block so that it begins exactly at the anchor position
                // and the anchor text follows it.
                if (insertIndex >= 0)
                {
                    DLogTooltip($"Inserting ItemDrop extras before special/effect section for {prefabName}");
                    __result = __result.Insert(insertIndex, extraBlock);
                }
                else
                {
                    // Fallback: no special/effect section, append at the end
                    DLogTooltip($"No special/effect section found, appending ItemDrop extras at end for {prefabName}");
                    __result = __result + extraBlock;
                }
            }
            catch (Exception ex)
            {
                LogError("Exception in ItemData_StaticGetTooltip_ExtraStatsPatch: " + ex);
            }
        }
    }

    // ------------------------------------------------------------------
    // Tooltip integration for SE_Stats-based status effects
    // Append AFTER vanilla description, so it's shown at the "bottom" of the SE tooltip.
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
    public static class SE_Stats_GetTooltipString_ExtraStatsPatch
    {
        /// <summary>
        /// Appends the status effect's extra-stat block after the game's SE_Stats tooltip text.
        /// </summary>
        private static void Postfix(SE_Stats __instance, ref string __result)
        {
            try
            {
                if (__instance == null) return;

                string seRawName = __instance.name;
                // Used only in the debug message; the lookup itself cleans the raw name again.
                string seName = Utils.GetPrefabName(seRawName);

                DLogTooltip($"SE GetTooltipString for {seRawName} (clean={seName})");

                GetStatusEffectBonuses(
                    seRawName,
                    out float extraHp,
                    out float extraStamina,
                    out float extraEitr,
                    out float extraAttackSpeedPercent,
                    out float displayAttackSpeedPercent,
                    out bool seWetImmune
                );

                if (extraHp == 0f && extraStamina == 0f && extraEitr == 0f &&
                    displayAttackSpeedPercent == 0f && !seWetImmune)
                    return;

                string extraBlock = BuildExtraStatsTooltipBlock(
                    extraHp,
                    extraStamina,
                    extraEitr,
                    displayAttackSpeedPercent,
                    seWetImmune
                );

                if (string.IsNullOrEmpty(extraBlock))
                    return;

                // The block's leading newline is dropped, so the first extra line continues
                // directly from the end of the game's text.
                if (extraBlock.StartsWith("\n"))
                    extraBlock = extraBlock.Substring(1);

                DLogTooltip($"Appending SE extras for {seRawName} (clean={seName}): HP {extraHp}, Stamina {extraStamina}, Eitr {extraEitr}, AttackSpeed(Display)% {displayAttackSpeedPercent}, WetImmune {seWetImmune}");

                __result += extraBlock;
            }
            catch (Exception ex)
            {
                LogError("Exception in SE_Stats_GetTooltipString_ExtraStatsPatch: " + ex);
            }
        }
    }

    /// <summary>
    /// Collects every ItemDrop entry whose PrefabName equals the given name, ignoring case, and
    /// adds up its values by stat type. All outputs start at zero or false, so an empty name or no
    /// match returns neutral values.
    /// </summary>
    private static void GetItemDropBonusesForPrefab(
        string prefabName,
        out float extraHp,
        out float extraStamina,
        out float extraEitr,
        out float extraAttackSpeedPercent,              // ACTUAL multiplier (0.5 => 0.5%)
        out float displayAttackSpeedPercent,            // SHOWN in tooltip (either same, or override)
        out bool wetImmune)
    {
        extraHp = 0f;
        extraStamina = 0f;
        extraEitr = 0f;
        extraAttackSpeedPercent = 0f;
        displayAttackSpeedPercent = 0f;
        wetImmune = false;

        if (string.IsNullOrEmpty(prefabName))
            return;

        // The whole list is scanned without stopping at the first match, so multiple rows for one
        // prefab combine. For example, rows of 10 and 5 Stamina give extraStamina 15.
        for (int index = 0; index < ExtraStatsConfig.Count; index++)
        {
            var entry = ExtraStatsConfig[index];

            if (entry.SourceType != ExtraSourceType.ItemDrop)
                continue;

            if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                continue;

            switch (entry.StatType)
            {
                case ExtraStatType.Health:
                    extraHp += entry.Value;
                    break;
                case ExtraStatType.Stamina:
                    extraStamina += entry.Value;
                    break;
                case ExtraStatType.Eitr:
                    extraEitr += entry.Value;
                    break;
                case ExtraStatType.AttackSpeed:
                    extraAttackSpeedPercent += entry.Value;
                    // For item drops, display defaults to actual unless someone sets a DisplayValue in config.
                    displayAttackSpeedPercent += (entry.DisplayValue.HasValue ? entry.DisplayValue.Value : entry.Value);
                    break;
                case ExtraStatType.WetImmune:
                    // Value is not read for this stat; one matching row is enough to set the flag.
                    wetImmune = true;
                    break;
            }
        }
    }

    // Old signature kept for backwards compatibility (other patches use it)
    private static void GetItemDropBonusesForPrefab(
        string prefabName,
        out float extraHp,
        out float extraStamina,
        out float extraEitr,
        out float extraAttackSpeedPercent,
        out bool wetImmune)
    {
        // Forwards to the full overload and drops the display percent, for callers that only need
        // the actual values.
        GetItemDropBonusesForPrefab(
            prefabName,
            out extraHp,
            out extraStamina,
            out extraEitr,
            out extraAttackSpeedPercent,
            out _,          // display (ignored here)
            out wetImmune
        );
    }

    /// <summary>
    /// Same summing as the item lookup, but over StatusEffect rows. The raw name is first cleaned
    /// with Utils.GetPrefabName, and the cleaned name is compared ignoring case.
    /// </summary>
    private static void GetStatusEffectBonuses(
    string seRawName,
    out float extraHp,
    out float extraStamina,
    out float extraEitr,
    out float extraAttackSpeedPercent,          // ACTUAL multiplier (0.5 => 0.5%)
    out float displayAttackSpeedPercent,        // SHOWN in tooltip (override)
    out bool wetImmune)
    {
        extraHp = 0f;
        extraStamina = 0f;
        extraEitr = 0f;
        extraAttackSpeedPercent = 0f;
        displayAttackSpeedPercent = 0f;
        wetImmune = false;

        if (string.IsNullOrEmpty(seRawName))
            return;

        // Cleaned once before the loop so each entry is compared against the same normalised name.
        string cleanName = Utils.GetPrefabName(seRawName);

        for (int index = 0; index < ExtraStatsConfig.Count; index++)
        {
            var entry = ExtraStatsConfig[index];

            if (entry.SourceType != ExtraSourceType.StatusEffect)
                continue;

            if (!string.Equals(cleanName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                continue;

            switch (entry.StatType)
            {
                case ExtraStatType.Health:
                    extraHp += entry.Value;
                    break;
                case ExtraStatType.Stamina:
                    extraStamina += entry.Value;
                    break;
                case ExtraStatType.Eitr:
                    extraEitr += entry.Value;
                    break;
                case ExtraStatType.AttackSpeed:
                    extraAttackSpeedPercent += entry.Value;
                    displayAttackSpeedPercent += (entry.DisplayValue.HasValue ? entry.DisplayValue.Value : entry.Value);
                    break;
                case ExtraStatType.WetImmune:
                    wetImmune = true;
                    break;
            }
        }
    }
    
    // Old signature kept for backwards compatibility
    private static void GetStatusEffectBonuses(
        string seRawName,
        out float extraHp,
        out float extraStamina,
        out float extraEitr,
        out float extraAttackSpeedPercent,
        out bool wetImmune)
    {
        // Forwards to the full overload and discards the display percent.
        GetStatusEffectBonuses(
            seRawName,
            out extraHp,
            out extraStamina,
            out extraEitr,
            out extraAttackSpeedPercent,
            out _,        // display (ignored)
            out wetImmune
        );
    }

    /// <summary>
    /// Builds the coloured tooltip lines for any non-zero extras, one line per stat in a fixed
    /// order: Health, Stamina, Eitr, attack speed, Wet immunity. Each line starts with a newline.
    /// With no extras it returns an empty string, which both tooltip patches check for.
    /// </summary>
    private static string BuildExtraStatsTooltipBlock(
    float extraHp,
    float extraStamina,
    float extraEitr,
    float displayAttackSpeedPercent,
    bool wetImmune)

{
    if (extraHp == 0f && extraStamina == 0f && extraEitr == 0f && displayAttackSpeedPercent == 0f && !wetImmune)
        return string.Empty;

    var sb = new StringBuilder();

    // These are localisation tokens. They are translated below only when a Localization instance
    // exists; otherwise the raw tokens are shown.
    string labelHealth      = "$health_DO";
    string labelStamina     = "$stamina_DO";
    string labelEitr        = "$eitr_DO";
    string labelAttackSpeed = "$attackspeed_DO";
    string labelWet         = "$immune_DO";
    string labelWetEffect   = "$wet_DO";

    if (Localization.instance != null)
    {
        labelHealth      = Localization.instance.Localize(labelHealth);
        labelStamina     = Localization.instance.Localize(labelStamina);
        labelEitr        = Localization.instance.Localize(labelEitr);
        labelAttackSpeed = Localization.instance.Localize(labelAttackSpeed);
        labelWet         = Localization.instance.Localize(labelWet);
        labelWetEffect   = Localization.instance.Localize(labelWetEffect);
    }

    // Health
    if (extraHp != 0f)
    {
        // Negative values already carry a minus sign from formatting, so a plus is added only for
        // zero or above. F0 drops the decimals, so 50 shows as +50 and -5 as -5.
        string sign = extraHp >= 0f ? "+" : "";
        sb.Append($"\n{labelHealth}: <color=#f27979>{sign}{extraHp:F0}</color>");
    }

    // Stamina
    if (extraStamina != 0f)
    {
        string sign = extraStamina >= 0f ? "+" : "";
        sb.Append($"\n{labelStamina}: <color=#ffff80>{sign}{extraStamina:F0}</color>");
    }

    // Eitr
    if (extraEitr != 0f)
    {
        string sign = extraEitr >= 0f ? "+" : "";
        sb.Append($"\n{labelEitr}: <color=#8686ee>{sign}{extraEitr:F0}</color>");
    }

    // Attack Speed (UI only — round for display)
    if (displayAttackSpeedPercent != 0f)
    {
        // The percent is rounded to a whole number for display only. For example, 12.6 shows as
        // +13%.
        int percentInt = Mathf.RoundToInt(displayAttackSpeedPercent);
        string sign = percentInt >= 0 ? "+" : "";
        sb.Append($"\n{labelAttackSpeed}: <color=orange>{sign}{percentInt}%</color>");
    }

    // WetImmune
    if (wetImmune)
    {
        // Shown as a single line with the translated immune label and the Wet effect name, in
        // orange.
        sb.Append($"\n{labelWet}: <color=orange>{labelWetEffect}</color>");
    }

    return sb.ToString();
}

}
