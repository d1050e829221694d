/*
 * Lets the local player cut short the recovery of an attack animation. A Free call on a receiver
 * placed on the player's Animator object opens a per-player record of the current layer-0 state
 * and clip. While that record is open and still valid, patched InAttack reports false, and the
 * first meaningful control input cross-fades the Animator to the movement state. Each hook
 * re-checks the record and closes it once the Animator leaves the recorded attack, or when a new
 * attack starts after a cancel. Only the first copy to claim an AppDomain-wide slot installs the
 * patches.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// The FixedUpdate postfix attaches this to the Animator's GameObject. Free only forwards to
    /// the system, which does every check, so a call on a remote player or outside an attack
    /// changes nothing.
    /// </summary>
    public sealed class AttackCancelReceiver : MonoBehaviour
    {
        public void Free()
        {
            AttackCancelSystem.OnFree(this);
        }
    }

    public static class AttackCancelSystem
    {
        private const string SystemPrefix = "HL";
        /// <summary>
        /// Key of an AppDomain-wide slot. Whichever copy of this system writes it first becomes the
        /// owner and the others stay passive, so the patches are installed once per process.
        /// </summary>
        private const string GlobalOwnershipKey = "Solrirex.AttackCancelSystem.Owner";
        private const bool DebugLogging = false;
        private const string LogPrefix = "[HL:AttackCancelSystem]";
        private const string HarmonyId = "HL.AttackCancelSystem";
        private const string MovementStateFullPath = "Base Layer.Movement";
        /// <summary>
        /// Cross-fade duration in seconds, passed as fixed time so it does not scale with the
        /// target state's length.
        /// </summary>
        private const float CancelBlendTime = 0.2f;
        private const float MovementInputThreshold = 0.01f;

        /// <summary>
        /// Tag that marks attack states, compared with the tagHash of the current and next states
        /// on layer 0.
        /// </summary>
        private static readonly int AttackTagHash = Animator.StringToHash("attack");
        private static readonly int MovementStateHash = Animator.StringToHash(MovementStateFullPath);
        /// <summary>
        /// Recovery records keyed by Player.GetInstanceID. ClearState resets entries in place and
        /// nothing removes them.
        /// </summary>
        private static readonly Dictionary<int, RecoveryState> States = new Dictionary<int, RecoveryState>();
        private static bool s_initialized;
        private static bool s_isOwner;
        private static Harmony s_harmony;

        /// <summary>
        /// Runs once per copy. The owner patches four methods, while a passive copy leaves
        /// s_isOwner false, which makes OnFree and every hook return at once.
        /// </summary>
        public static void Initialize()
        {
            if (s_initialized) { return; }
            s_initialized = true;

            object owner = AppDomain.CurrentDomain.GetData(GlobalOwnershipKey);
            if (owner != null)
            {
                s_isOwner = false;
                Log($"Global AttackCancelSystem already owned by '{owner}'. This copy will remain passive.");
                return;
            }

            AppDomain.CurrentDomain.SetData(GlobalOwnershipKey, SystemPrefix);
            s_isOwner = true;
            s_harmony = new Harmony(HarmonyId);

            Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.InAttack)), null,
                new HarmonyMethod(typeof(AttackCancelSystem), nameof(Humanoid_InAttack_Postfix)));
            Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
                new HarmonyMethod(typeof(AttackCancelSystem), nameof(Player_SetControls_Prefix)), null);
            Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack)), null,
                new HarmonyMethod(typeof(AttackCancelSystem), nameof(Humanoid_StartAttack_Postfix)));
            Patch(AccessTools.Method(typeof(Player), nameof(Player.FixedUpdate)), null,
                new HarmonyMethod(typeof(AttackCancelSystem), nameof(Player_FixedUpdate_Postfix)));

            Log("Initialized as global owner.");
        }

        /// <summary>
        /// A null target only logs a warning, so one missing method does not stop the remaining
        /// patches.
        /// </summary>
        private static void Patch(System.Reflection.MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
        {
            if (original == null) { LogWarning("Harmony patch target was not found."); return; }
            s_harmony.Patch(original, prefix: prefix, postfix: postfix);
        }

        /// <summary>
        /// Opens a window only for the local player and only while layer 0 is in or entering an
        /// attack-tagged state. The recorded state hash and dominant clip let later checks detect a
        /// switch to a different attack. A repeated call overwrites the record and clears any
        /// earlier cancel request.
        /// </summary>
        internal static void OnFree(AttackCancelReceiver receiver)
        {
            if (!s_isOwner || receiver == null) { return; }
            Player player = receiver.GetComponentInParent<Player>();
            if (player == null || Player.m_localPlayer != player) { return; }

            Animator animator = receiver.GetComponent<Animator>();
            // Falls back to the first Animator under the player when the receiver's own object has
            // none.
            if (animator == null) { animator = player.GetComponentInChildren<Animator>(); }
            if (animator == null) { return; }
            if (!IsAnimatorPhysicallyInAttack(animator))
            {
                LogWarning($"Free ignored for '{SafePlayerName(player)}': Animator is not physically in attack.");
                return;
            }

            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            AnimationClip currentClip = GetDominantCurrentClip(animator, 0);
            RecoveryState state = GetState(player);
            state.Free = true;
            state.CancelRequested = false;
            state.Animator = animator;
            state.SourceStateHash = stateInfo.fullPathHash;
            // A clip id of 0 means no clip was found, and IsRecoveryStillValid then skips the clip
            // comparison.
            state.SourceClipInstanceId = currentClip != null ? currentClip.GetInstanceID() : 0;

            Log(
                $"Free opened for '{SafePlayerName(player)}'" +
                $" | stateHash={state.SourceStateHash}" +
                $" | clip={(currentClip != null ? currentClip.name : "NULL")}");
        }

        /// <summary>
        /// While a window is open and valid, the local player's InAttack result turns from true to
        /// false. If the window has lapsed, the record is closed and the original true stands.
        /// </summary>
        private static void Humanoid_InAttack_Postfix(Humanoid __instance, ref bool __result)
        {
            if (!s_isOwner || !__result) { return; }
            Player player = __instance as Player;
            if (player == null || Player.m_localPlayer != player) { return; }

            RecoveryState state = GetExistingState(player);
            if (state == null || !state.Free) { return; }
            if (!IsRecoveryStillValid(state))
            {
                ClearState(player, state, "Free recovery no longer valid");
                return;
            }

            __result = false;
        }

        /// <summary>
        /// Runs before controls are applied. The first frame with any cancel input during an open
        /// window marks the cancel and cross-fades to movement. CancelRequested then makes later
        /// frames return early, so the cross-fade is issued once per window.
        /// </summary>
        private static void Player_SetControls_Prefix(
            Player __instance,
            Vector3 movedir,
            bool attack,
            bool attackHold,
            bool secondaryAttack,
            bool secondaryAttackHold,
            bool block,
            bool blockHold,
            bool jump,
            bool crouch,
            bool run,
            bool autoRun,
            bool dodge = false)
        {
            if (!s_isOwner || __instance == null || Player.m_localPlayer != __instance) { return; }

            RecoveryState state = GetExistingState(__instance);
            if (state == null || !state.Free || state.CancelRequested) { return; }
            if (!IsRecoveryStillValid(state))
            {
                ClearState(__instance, state, "Free recovery expired before input");
                return;
            }
            // Example: movedir (0.005, 0, 0) has a squared length of 0.000025, below 0.0001, so
            // with no buttons held the window stays open.
            if (!HasMeaningfulCancelInput(movedir, attack, secondaryAttack, block, blockHold, jump, crouch, run, autoRun, dodge)) { return; }

            state.CancelRequested = true;
            ForceLeaveAttackRecovery(__instance, state);
            Log(
                $"Free cancel requested for '{SafePlayerName(__instance)}'" +
                $" | move={movedir.sqrMagnitude > 0.0001f}" +
                $" | attack={attack}" +
                $" | secondary={secondaryAttack}" +
                $" | block={block || blockHold}" +
                $" | jump={jump}" +
                $" | crouch={crouch}" +
                $" | run={run}" +
                $" | autoRun={autoRun}" +
                $" | dodge={dodge}");
        }

        /// <summary>
        /// Only a successful attack after a cancel ends the window here. Before a cancel, a new
        /// attack is left to the validity checks.
        /// </summary>
        private static void Humanoid_StartAttack_Postfix(Humanoid __instance, bool __result)
        {
            if (!s_isOwner || !__result) { return; }
            Player player = __instance as Player;
            if (player == null || Player.m_localPlayer != player) { return; }

            RecoveryState state = GetExistingState(player);
            if (state == null || !state.Free || !state.CancelRequested) { return; }

            ClearState(player, state, "new attack started");
        }

        /// <summary>
        /// Runs for every player and attaches the receiver to any Animator that lacks one. For the
        /// local player only, it then closes a window that fails IsRecoveryStillValid.
        /// </summary>
        private static void Player_FixedUpdate_Postfix(Player __instance)
        {
            if (!s_isOwner || __instance == null) { return; }
            Animator animator = __instance.GetComponentInChildren<Animator>();
            if (animator != null && animator.GetComponent<AttackCancelReceiver>() == null)
            {
                animator.gameObject.AddComponent<AttackCancelReceiver>();
                if (Player.m_localPlayer == __instance) { Log($"Free receiver attached to Animator for '{SafePlayerName(__instance)}'."); }
            }
            if (Player.m_localPlayer != __instance) { return; }

            RecoveryState state = GetExistingState(__instance);
            if (state == null || !state.Free) { return; }
            if (!IsRecoveryStillValid(state))
            {
                ClearState(__instance, state, "Animator left Free recovery");
            }
        }

        /// <summary>
        /// The 0.0001 bound on squared length equals a length of 0.01.
        /// </summary>
        private static bool HasMeaningfulCancelInput(Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
        {
            if (movedir.sqrMagnitude > 0.0001f) { return true; }
            return attack || secondaryAttack || block || blockHold || jump || crouch || run || autoRun || dodge;
        }

        /// <summary>
        /// Blends layer 0 into the movement state from normalized time 0 over CancelBlendTime. Any
        /// exception is logged rather than passed into the patched control method.
        /// </summary>
        private static void ForceLeaveAttackRecovery(Player player, RecoveryState state)
        {
            if (player == null || state == null || state.Animator == null) { return; }
            Animator animator = state.Animator;
            try
            {
                animator.CrossFadeInFixedTime(MovementStateHash, CancelBlendTime, 0, 0f);
            }
            catch (Exception ex)
            {
                LogWarning($"Failed to leave attack recovery for '{SafePlayerName(player)}': {ex}");
            }
        }

        /// <summary>
        /// A window is valid while its Animator is active and layer 0 is in or entering an attack.
        /// Before a cancel it must also still be the recorded attack: a transition into a different
        /// attack-tagged state, a different settled state or a different dominant clip ends it.
        /// After a cancel only the attack-tag check remains, so the cross-fade away from the attack
        /// is what closes the window.
        /// </summary>
        private static bool IsRecoveryStillValid(RecoveryState state)
        {
            if (state == null || !state.Free || state.Animator == null) { return false; }
            Animator animator = state.Animator;
            if (!animator.isActiveAndEnabled) { return false; }
            if (!IsAnimatorPhysicallyInAttack(animator)) { return false; }

            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            bool inTransition = animator.IsInTransition(0);
            // During a transition the next state shows where the Animator is heading. A recorded
            // hash of 0 skips this comparison.
            if (!state.CancelRequested && inTransition)
            {
                AnimatorStateInfo nextStateInfo = animator.GetNextAnimatorStateInfo(0);
                if (nextStateInfo.tagHash == AttackTagHash
                    && state.SourceStateHash != 0
                    && nextStateInfo.fullPathHash != state.SourceStateHash)
                {
                    return false;
                }
            }

            if (!state.CancelRequested && !inTransition && state.SourceStateHash != 0 && stateInfo.fullPathHash != state.SourceStateHash)
            {
                return false;
            }

            // Clips are compared only outside transitions, because blended clips during a
            // transition could put another clip on top.
            if (!state.CancelRequested && state.SourceClipInstanceId != 0 && !inTransition)
            {
                AnimationClip currentClip = GetDominantCurrentClip(animator, 0);
                if (currentClip != null && currentClip.GetInstanceID() != state.SourceClipInstanceId) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Returns true when the current layer-0 state has the attack tag, or when a transition is
        /// heading into one. An Animator without layers gives false.
        /// </summary>
        private static bool IsAnimatorPhysicallyInAttack(Animator animator)
        {
            if (animator == null || animator.layerCount <= 0) { return false; }
            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            if (stateInfo.tagHash == AttackTagHash) { return true; }
            if (!animator.IsInTransition(0)) { return false; }
            AnimatorStateInfo nextStateInfo = animator.GetNextAnimatorStateInfo(0);
            return nextStateInfo.tagHash == AttackTagHash;
        }

        /// <summary>
        /// Picks the clip with the largest weight. Ties keep the earlier clip, and weights of 0 or
        /// below are never chosen, so all-zero weights give null. Example: weights 0.3, 0.7, 0.7
        /// return the second clip.
        /// </summary>
        private static AnimationClip GetDominantCurrentClip(Animator animator, int layer)
        {
            if (animator == null || layer < 0 || layer >= animator.layerCount) { return null; }
            AnimatorClipInfo[] clips = animator.GetCurrentAnimatorClipInfo(layer);
            if (clips == null || clips.Length == 0) { return null; }
            AnimationClip result = null;
            float highestWeight = 0f;
            for (int i = 0; i < clips.Length; i++)
            {
                AnimatorClipInfo info = clips[i];
                if (info.clip == null || info.weight <= highestWeight) { continue; }
                result = info.clip;
                highestWeight = info.weight;
            }
            return result;
        }

        /// <summary>
        /// Creates the record on first use. Only OnFree calls this; the hooks use GetExistingState,
        /// so they never add entries.
        /// </summary>
        private static RecoveryState GetState(Player player)
        {
            int key = player.GetInstanceID();
            if (!States.TryGetValue(key, out RecoveryState state))
            {
                state = new RecoveryState();
                States[key] = state;
            }
            return state;
        }

        private static RecoveryState GetExistingState(Player player)
        {
            if (player == null) { return null; }
            States.TryGetValue(player.GetInstanceID(), out RecoveryState state);
            return state;
        }

        private static void ClearState(Player player, RecoveryState state, string reason)
        {
            // A record that is already closed is left untouched and not logged.
            if (state == null || !state.Free) { return; }
            state.Free = false;
            state.CancelRequested = false;
            state.Animator = null;
            state.SourceStateHash = 0;
            state.SourceClipInstanceId = 0;
            Log($"Free closed for '{SafePlayerName(player)}' | reason={reason}");
        }

        private static string SafePlayerName(Player player)
        {
            if (player == null) { return "NULL"; }
            // Falls back to the GameObject name if GetPlayerName throws.
            try { return player.GetPlayerName(); } catch { return player.name; }
        }

        /// <summary>
        /// Free marks an open window, and CancelRequested is set once input has triggered the
        /// cross-fade. The hash and clip id describe the attack that was playing when the window
        /// opened.
        /// </summary>
        private sealed class RecoveryState
        {
            public bool Free;
            public bool CancelRequested;
            public Animator Animator;
            public int SourceStateHash;
            public int SourceClipInstanceId;
        }

        private static void Log(string message)
        {
            // DebugLogging is a false constant, so both log helpers return at once.
            if (!DebugLogging) { return; }
            UnityEngine.Debug.Log($"{LogPrefix} {message}");
        }

        private static void LogWarning(string message)
        {
            if (!DebugLogging) { return; }
            UnityEngine.Debug.LogWarning($"{LogPrefix} {message}");
        }
    }
}
