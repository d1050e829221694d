using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// Every nested patch first calls EnsureSharedSystemInitialized and then returns early, or lets
    /// the original run, when this copy is not the owner, so a follower copy's patches leave game
    /// behaviour as it is.
    /// </summary>
    [HarmonyPatch]
    public static class OffhandAttack
    {
        /// <summary>
        /// Written into the owner slot when this copy claims ownership, compared against it in
        /// IsSystemOwner, and used as the prefix of this copy's keys in the shared input-config
        /// registry.
        /// </summary>
        private const string LocalSystemId = "Hunter_Legacy";
        private const string SystemPrefix = "HL";
        private const string LogPrefix = "[HL:OffhandAttack]";
        /// <summary>
        /// Stays null until BindConfig runs; GetPrimaryShortcut and
        /// PublishOwnerInputConfigAsSharedValue then fall back to Alt plus right mouse.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> s_offhandAttackPrimaryKey;
        /// <summary>
        /// Stays null until BindConfig runs; the fallback elsewhere is Mouse3 on its own.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> s_offhandAttackSecondaryKey;

        /// <summary>
        /// Names of process-wide AppDomain data slots. Every copy must use the same strings,
        /// because a copy that reads a different name will not see the owner, the shared prefab
        /// sets or the shared shortcuts.
        /// </summary>
        private const string SharedOwnerKey = "DO_OffhandAttack_Owner";
        private const string SharedMainHandRegistryKey = "DO_OffhandAttack_MainHandBlockPrefabs";
        private const string SharedOffHandRegistryKey = "DO_OffhandAttack_OffHandBlockPrefabs";
        private const string SharedInputConfigRegistryKey = "DO_OffhandAttack_InputConfigs";
        private const string SharedPrimaryShortcutKey = "DO_OffhandAttack_PrimaryShortcut";
        private const string SharedSecondaryShortcutKey = "DO_OffhandAttack_SecondaryShortcut";
        /// <summary>
        /// Holds a boxed bool. While it is true, config writes made by the sync code do not
        /// re-trigger a sync from the SettingChanged handlers.
        /// </summary>
        private const string SharedConfigSyncGuardKey = "DO_OffhandAttack_ConfigSyncInProgress";
        /// <summary>
        /// Holds the owner's RefreshZInputBindings as an Action, so any copy whose config changes
        /// can make the owner rebind its live ZInput buttons.
        /// </summary>
        private const string SharedOwnerInputRefreshApiKey = "DO_OffhandAttack_OwnerInputRefresh";
        /// <summary>
        /// These action names are registered with ZInput by the owner and polled with GetButtonDown
        /// in CaptureConfiguredOffhandInput; the names must match in both places.
        /// </summary>
        private const string PrimaryInputActionName = "DO_OffhandAttackPrimary";
        private const string SecondaryInputActionName = "DO_OffhandAttackSecondary";

        /// <summary>
        /// Prefabs in this set are whitelisted for offhand attacks, and while one is in the left
        /// hand GetCurrentBlocker reports the right-hand item instead. Lookups ignore case. The set
        /// is copied into the shared registry once per copy.
        /// </summary>
        private static readonly HashSet<string> LocalMainHandBlockPrefabs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "OffhandCrossbowBlackforest_DO",
                "OffhandCrossbowMountain_DO",
                "OffhandCrossbowMistlands_DO",
                "OffhandCrossbowAshlands_DO"
            };

        /// <summary>
        /// Starts empty. A name added here would be whitelisted for offhand attacks but leave the
        /// game's own blocker choice alone.
        /// </summary>
        private static readonly HashSet<string> LocalOffHandBlockPrefabs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by the first EnsureSharedSystemInitialized call, so the owner claim and its log line
        /// happen once per copy.
        /// </summary>
        private static bool _sharedSystemInitialized;
        /// <summary>
        /// Guards RegisterLocalDefinitionsIntoSharedRegistry so the local sets are merged only
        /// once.
        /// </summary>
        private static bool _localDefinitionsRegistered;
        /// <summary>
        /// Set only after both config entries were placed in the shared registry, so a call made
        /// before BindConfig has bound them can still succeed later.
        /// </summary>
        private static bool _localInputConfigsRegistered;

        /// <summary>
        /// Upper bound in seconds, measured in Time.time from StartTime, after which
        /// UpdateOffhandAttack force-stops an animated offhand attack.
        /// </summary>
        private const float MaxAnimatedLifetime = 4f;
        /// <summary>
        /// A press made during an active offhand attack stays queued for 0.35 s;
        /// UpdateOffhandAttack drops it after that.
        /// </summary>
        private const float QueuedAttackLifetime = 0.35f;
        /// <summary>
        /// A press made during a main-hand attack waits up to 0.75 s for that attack's animator
        /// exit before it is dropped.
        /// </summary>
        private const float MainToOffhandQueueLifetime = 0.75f;
        /// <summary>
        /// Delay after an attack before offhand reloading may continue. For example, a main-hand
        /// attack that succeeds at t = 20.0 sets OffhandReloadBlockedUntil to 20.5.
        /// </summary>
        private const float OffhandReloadResumeDelay = 0.5f;
        /// <summary>
        /// Measured in unscaled time, so a press buffered at 10.00 expires at 10.25 whatever the
        /// time scale is.
        /// </summary>
        private const float ConfiguredInputBufferLifetime = 0.25f;
        /// <summary>
        /// The four buffer fields are always cleared together: on expiry, on item change, on
        /// consumption and on a live rebind.
        /// </summary>
        private static bool _configuredInputBuffered;
        private static float _configuredInputExpireTime;
        private static KeyboardShortcut _bufferedInputShortcut = KeyboardShortcut.Empty;
        private static string _bufferedInputPrefabName = "";
        private static float _nextFailLogTime;
        private static float _nextEquipLogTime;
        private static string _lastEquipmentSignature = "";
        private static string _lastBlockSourceSignature = "";

        /// <summary>
        /// Compile-time switches. Enabled gates only Log, and each other flag gates the Log method
        /// of the same name.
        /// </summary>
        private static class DevLog
        {
            public const bool Enabled = false;
            public const bool Input = true;
            public const bool Validation = true;
            public const bool Instant = true;
            public const bool Animated = true;
            public const bool Trigger = true;
            public const bool Block = true;
            public const bool Queue = true;
        }

        /// <summary>
        /// The game rebuilds its keyboard and mouse button table in ResetKBMButtons, so the two
        /// offhand actions are added again after every rebuild.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ResetKBMButtons))]
        private static class ZInput_ResetKBMButtons_OffhandAttack_Patch
        {
            private static void Postfix(ZInput __instance)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                // Cached so RefreshZInputBindings can rebind live when the config changes; until
                // this postfix has run once, such a refresh is postponed.
                _zinputInstance = __instance;
                // The fallback path is used only when the configured main key has no mapping in
                // GetZInputPath. A None key still disables the action.
                RegisterZInputButton(__instance, PrimaryInputActionName, GetPrimaryShortcut(), "<Keyboard>/x");
                RegisterZInputButton(__instance, SecondaryInputActionName, GetSecondaryShortcut(), "<Mouse>/backButton");
            }
        }

        /// <summary>
        /// The prefix runs before the game's update for the frame and the postfix after it, so a
        /// pending main-to-offhand request is checked against the state the update left behind.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update_MainToOffhandBridge_Patch
        {
            private static void Prefix(Player __instance)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                // The reload check runs before input capture, so a reload that belonged to a
                // swapped-out offhand item is cancelled before a new press is buffered.
                UpdateOffhandReloadOwnership(__instance);
                CaptureConfiguredOffhandInput(__instance);
            }

            private static void Postfix(Player __instance)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }
                // Only acts when a main-to-offhand request is pending for the local player.
                TryReleaseMainToOffhand(__instance);
            }
        }

        /// <summary>
        /// The control flags are left untouched. The offhand attack is started next to whatever the
        /// game then does with them, and only from a press buffered by
        /// CaptureConfiguredOffhandInput.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_SetControls_OffhandAttack_Patch
        {
            private static void Prefix(
                Player __instance,
                ref bool attack,
                ref bool attackHold,
                ref bool secondaryAttack,
                ref bool secondaryAttackHold,
                ref bool block,
                ref bool blockHold)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                // Only the local player's controls take offhand input; remote players and other
                // humanoids are skipped.
                if (__instance == null || Player.m_localPlayer != __instance)
                {
                    return;
                }

                OffhandState state = GetState(__instance);
                if (state == null)
                {
                    return;
                }

                ItemDrop.ItemData leftItem = __instance.LeftItem;
                string leftPrefabName = GetPrefabName(leftItem);
                LogEquippedOffhand(__instance, leftPrefabName);

                // Returning here keeps the buffer. A stale entry is removed later by the expiry or
                // item-mismatch checks once a whitelisted item is held again.
                if (!IsWhitelisted(leftPrefabName))
                {
                    return;
                }

                // While a menu or text field is open the buffer is kept, so it is either consumed
                // after the UI closes within 0.25 s or expires.
                if (IsUiBlockingInput())
                {
                    return;
                }

                if (!_configuredInputBuffered)
                {
                    return;
                }

                // Example: a press captured at unscaled time 10.00 has expiry 10.25, so a
                // SetControls call at 10.30 drops it without attacking.
                if (Time.unscaledTime > _configuredInputExpireTime)
                {
                    _configuredInputBuffered = false;
                    _configuredInputExpireTime = 0f;
                    _bufferedInputShortcut = KeyboardShortcut.Empty;
                    _bufferedInputPrefabName = "";
                    return;
                }

                // The press is tied to the item held when it was captured; swapping the left item
                // within the window throws it away instead of firing the new item.
                if (!string.Equals(_bufferedInputPrefabName, leftPrefabName, StringComparison.OrdinalIgnoreCase))
                {
                    LogInput(
                        "Buffered offhand input discarded after offhand item changed" +
                        " | bufferedItem=" + _bufferedInputPrefabName +
                        " | currentItem=" + leftPrefabName);

                    _configuredInputBuffered = false;
                    _configuredInputExpireTime = 0f;
                    _bufferedInputShortcut = KeyboardShortcut.Empty;
                    _bufferedInputPrefabName = "";
                    return;
                }

                // The buffer is emptied before the attack attempt, so one press produces at most
                // one attempt even when TryStartOffhand rejects it.
                _configuredInputBuffered = false;
                _configuredInputExpireTime = 0f;
                LogInput(
                    "Buffered offhand input consumed" +
                    " | key=" + _bufferedInputShortcut.ToString() +
                    " | item=" + leftPrefabName);
                _bufferedInputShortcut = KeyboardShortcut.Empty;
                _bufferedInputPrefabName = "";

                // TryStartOffhand picks the instant or the animated path from the item's attack
                // data.
                TryStartOffhand(__instance, leftItem, leftPrefabName);
            }
        }

        /// <summary>
        /// When the offhand needs a reload and the main hand does not, the prefix swaps the weapon
        /// argument for the offhand and sets a per-thread redirect that the GetCurrentWeapon
        /// postfix reads while the original runs. The finalizer removes the redirect afterwards.
        /// </summary>
        [HarmonyPatch(
            typeof(Player),
            nameof(Player.UpdateWeaponLoading),
            new Type[] { typeof(ItemDrop.ItemData), typeof(float) })]
        private static class Player_UpdateWeaponLoading_OffhandReload_Patch
        {
            // Returning false skips the game's loading for this call; returning true lets it run,
            // possibly with the swapped weapon.
            private static bool Prefix(Player __instance, ref ItemDrop.ItemData weapon)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return true;
                }

                // Any redirect left over from an earlier call is removed first, so it cannot leak
                // into a call that does not qualify.
                ClearReloadWeaponRedirect();

                if (__instance == null || Player.m_localPlayer != __instance)
                {
                    return true;
                }

                ItemDrop.ItemData offhandWeapon;
                if (!TryGetActiveOffhandReloadWeapon(__instance, out offhandWeapon))
                {
                    return true;
                }

                OffhandState state = GetState(__instance);
                if (state != null)
                {
                    // While any attack plays, loading is skipped and the resume time keeps moving
                    // forward, so loading starts 0.5 s after the last frame spent in an attack.
                    if (__instance.InAttack())
                    {
                        state.OffhandReloadBlockedUntil = Time.time + OffhandReloadResumeDelay;
                        return false;
                    }

                    // Covers the delay set here and the one set by the StartAttack postfix after a
                    // successful main-hand attack.
                    if (Time.time < state.OffhandReloadBlockedUntil)
                    {
                        return false;
                    }
                }

                // Because weapon is a ref parameter, the original now loads the offhand item
                // instead of the main-hand one.
                weapon = offhandWeapon;
                if (state != null)
                {
                    // Remembered so UpdateOffhandReloadOwnership can cancel the reload if the left
                    // item is swapped before loading finishes.
                    state.OffhandReloadWeapon = offhandWeapon;
                }
                // GetCurrentWeapon is redirected only while this flag is set, which is between
                // here and the finalizer on the same thread.
                _redirectReloadWeaponLookup = true;
                _redirectedReloadWeapon = offhandWeapon;
                return true;
            }

            // Harmony finalizers run after the original whether or not it threw; the exception, if
            // any, is handed back unchanged.
            private static Exception Finalizer(Exception __exception)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return __exception;
                }
                ClearReloadWeaponRedirect();
                return __exception;
            }
        }

        /// <summary>
        /// Keeps an offhand weapon's loaded state when the right-hand item is unequipped. The
        /// prefix records the offhand weapon only if it counts as loaded at that moment, and the
        /// postfix sets it loaded again if it still qualifies.
        /// </summary>
        [HarmonyPatch(
            typeof(Humanoid),
            nameof(Humanoid.UnequipItem),
            new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class Humanoid_UnequipItem_PreserveOffhandLoaded_Patch
        {
            // __state is the offhand item to restore, or null when nothing should be restored.
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out ItemDrop.ItemData __state)
            {
                __state = null;

                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                Player player = __instance as Player;
                if (player == null || Player.m_localPlayer != player)
                {
                    return;
                }
                // Only unequipping the current right-hand item matters; removing any other item
                // leaves the loaded state alone.
                if (item == null || item != player.RightItem)
                {
                    return;
                }

                ItemDrop.ItemData offhandWeapon;
                if (!TryGetActiveOffhandReloadWeapon(player, out offhandWeapon))
                {
                    return;
                }

                // Nothing is recorded unless the player reports a loaded weapon before the unequip
                // runs.
                if (!player.IsWeaponLoaded())
                {
                    return;
                }

                __state = offhandWeapon;
            }

            // Runs after the unequip, when the player may have been marked unloaded.
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                if (__state == null)
                {
                    return;
                }
                Player player = __instance as Player;
                if (player == null || Player.m_localPlayer != player)
                {
                    return;
                }
                // The same item object must still be in the left hand; a different copy of the
                // same prefab does not qualify.
                if (player.LeftItem != __state)
                {
                    return;
                }
                ItemDrop.ItemData offhandWeapon;
                // Eligibility is checked again against the post-unequip equipment, where the main
                // hand may have changed.
                if (!TryGetActiveOffhandReloadWeapon(player, out offhandWeapon) || offhandWeapon != __state)
                {
                    return;
                }
                // Puts the recorded offhand item back into the loaded state.
                player.SetWeaponLoaded(__state);
                LogBlock("Offhand loaded state preserved after main-hand unequip: " + GetPrefabName(__state));
            }
        }

        /// <summary>
        /// Returns the offhand item from GetCurrentWeapon for the local player, but only while the
        /// UpdateWeaponLoading redirect is set on this thread. Every other call keeps the game's
        /// result.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon))]
        private static class Humanoid_GetCurrentWeapon_OffhandReload_Patch
        {
            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                // Outside UpdateWeaponLoading this flag is false, so normal weapon lookups are not
                // affected.
                if (!_redirectReloadWeaponLookup)
                {
                    return;
                }

                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                if (_redirectedReloadWeapon == null)
                {
                    return;
                }

                __result = _redirectedReloadWeapon;
            }
        }

        /// <summary>
        /// With a main-hand-block prefab in the left hand, the left item is never reported as the
        /// blocker.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))]
        private static class Humanoid_GetCurrentBlocker_OffhandAttack_Patch
        {
            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                // Applies only to names in the shared main-hand set; names only in the offhand set
                // keep the game's choice.
                if (!UsesMainHandBlock(GetPrefabName(__instance.LeftItem)))
                {
                    return;
                }

                // Order of choice: the right-hand item, then the unarmed weapon's item data, then
                // null when neither exists.
                ItemDrop.ItemData rightItem = __instance.RightItem;
                if (rightItem != null)
                {
                    __result = rightItem;
                }
                else if (__instance.m_unarmedWeapon != null)
                {
                    __result = __instance.m_unarmedWeapon.m_itemData;
                }
                else
                {
                    __result = null;
                }
            }
        }

        /// <summary>
        /// Temporarily sets the shared item type of a whitelisted item to OneHandedWeapon while the
        /// tooltip is built, and puts the original type back in the postfix.
        /// </summary>
        [HarmonyPatch(
            typeof(ItemDrop.ItemData),
            nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class ItemData_GetTooltip_OffhandWeapon_Patch
        {
            // Carries whether the prefix changed the item type, and the type to restore, from the
            // prefix to the postfix.
            private struct TooltipPatchState
            {
                public bool Intercepted;
                public ItemDrop.ItemData.ItemType OriginalType;
            }

            private static void Prefix(ItemDrop.ItemData item, ref TooltipPatchState __state)
            {
                // Starts from a default value so every early return leaves Intercepted false and
                // the postfix does nothing.
                __state = new TooltipPatchState();

                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                if (item == null || item.m_shared == null)
                {
                    return;
                }

                if (!ShouldShowWeaponTooltip(GetPrefabName(item)))
                {
                    return;
                }

                // Set before the type is changed, so the postfix restores exactly what was saved
                // here.
                __state.Intercepted = true;
                __state.OriginalType = item.m_shared.m_itemType;
                // The change is made on the item's shared data, so anything else reading that
                // object sees OneHandedWeapon until the postfix runs.
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            }

            private static void Postfix(ItemDrop.ItemData item, TooltipPatchState __state)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                if (!__state.Intercepted)
                {
                    return;
                }

                if (item == null || item.m_shared == null)
                {
                    return;
                }

                // Restores the type saved by the prefix.
                item.m_shared.m_itemType = __state.OriginalType;
            }
        }

        /// <summary>
        /// Runs after the game has chosen an animation state. When a whitelisted item is in the
        /// left hand, it sets the state again from the right-hand item, or Unarmed.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupAnimationState))]
        private static class Humanoid_SetupAnimationState_OffhandVisual_Patch
        {
            private static void Postfix(Humanoid __instance)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                ItemDrop.ItemData leftItem = __instance.LeftItem;
                ItemDrop.ItemData rightItem = __instance.RightItem;

                string leftPrefabName = GetPrefabName(leftItem);

                if (!IsWhitelisted(leftPrefabName))
                {
                    return;
                }

                EnsureRefs();

                // This fixes visual/internal combat state while the offhand weapon is in the left hand.

                if (_setAnimationStateMethod == null)
                {
                    LogBlock("SetupAnimationState visual patch failed: SetAnimationState method not found.");
                    return;
                }

                // Unarmed is used when the right hand is empty or its item has no shared data.
                ItemDrop.ItemData.AnimationState targetState = ItemDrop.ItemData.AnimationState.Unarmed;

                if (rightItem != null && rightItem.m_shared != null)
                {
                    targetState = rightItem.m_shared.m_animationState;
                    LogBlock("AnimationState redirected from offhand shield-item to right hand: " + leftPrefabName + " -> " + targetState);
                }
                else
                {
                    LogBlock("AnimationState redirected from offhand shield-item to fallback Unarmed: " + leftPrefabName);
                }

                // Called through reflection because SetAnimationState is not public; because this
                // is a postfix, it overrides the state the original just set.
                _setAnimationStateMethod.Invoke(__instance, new object[] { targetState });
            }
        }

        /// <summary>
        /// Decides whether a main-hand StartAttack may proceed. __result false together with
        /// returning false reports that no attack started.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
        private static class Humanoid_StartAttack_OffhandBlock_Patch
        {
            // __state records whether a vanilla reload was cancelled, so the postfix can delay the
            // offhand reload only when the main-hand attack really started.
            private static bool Prefix(Humanoid __instance, ref bool __result, out bool __state)
            {
                __state = false;

                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return true;
                }

                if (__instance == null)
                {
                    return true;
                }

                // A main-hand attack cannot interrupt a running animated offhand attack.
                if (IsAnimatedOffhandActive(__instance))
                {
                    __result = false;
                    LogBlock("Main hand StartAttack blocked while animated offhand is active.");
                    return false;
                }

                Player player = __instance as Player;
                if (player != null && Player.m_localPlayer == player)
                {
                    OffhandState state = GetState(player);
                    // A pinned offhand animation profile costs one press. The first main-hand
                    // attack only clears the pin and is swallowed, and the next press attacks
                    // normally.
                    if (state != null && state.ExternalProfilePinned)
                    {
                        CancelPinnedExternalProfile(player);
                        __result = false;
                        LogBlock("Main hand StartAttack consumed after pinned offhand profile cancel.");
                        return false;
                    }

                    ItemDrop.ItemData offhandWeapon;
                    // An offhand reload in progress is cancelled so the main-hand attack can
                    // start.
                    if (TryGetActiveOffhandReloadWeapon(player, out offhandWeapon))
                    {
                        CancelVanillaReloadAction(player);
                        __state = true;
                    }
                }

                return true;
            }

            private static void Postfix(Humanoid __instance, bool __result, bool __state)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                // Both a cancelled reload and an attack that actually started are required.
                if (!__state || !__result)
                {
                    return;
                }

                Player player = __instance as Player;
                if (player == null || Player.m_localPlayer != player)
                {
                    return;
                }

                OffhandState state = GetState(player);
                if (state == null)
                {
                    return;
                }

                // Example: an attack started at t = 30.0 blocks offhand reloading until 30.5, and
                // UpdateWeaponLoading keeps moving that time forward while the attack lasts.
                state.OffhandReloadBlockedUntil = Time.time + OffhandReloadResumeDelay;
                LogBlock("Offhand reload interrupted by successful main-hand attack | resumeDelayAfterAttack=" + OffhandReloadResumeDelay.ToString("0.###"));
            }
        }

        /// <summary>
        /// Advances the offhand attack once per physics step for the local player only, using the
        /// step length the game passes in.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
        private static class Humanoid_CustomFixedUpdate_OffhandUpdate_Patch
        {
            private static void Postfix(Humanoid __instance, float fixedDeltaTime)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                Player player = __instance as Player;
                if (player == null || Player.m_localPlayer != player)
                {
                    return;
                }

                UpdateOffhandAttack(player, fixedDeltaTime);
            }
        }

        /// <summary>
        /// While an animated offhand attack is active, the humanoid's attack-trigger animation
        /// events go to the offhand Attack instead of the main-hand one, up to the expected count.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
        private static class Humanoid_OnAttackTrigger_OffhandAttack_Patch
        {
            private static bool Prefix(Humanoid __instance)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return true;
                }

                if (__instance == null)
                {
                    return true;
                }

                OffhandState state = GetState(__instance);
                if (state == null || !state.AnimatedActive || state.CurrentAttack == null)
                {
                    return true;
                }

                // The counter is reset when each attack starts and is filled in on that attack's
                // first trigger.
                InitializeTriggerCounterIfNeeded(__instance, state);

                // Example: with two expected triggers, the first and second go to the offhand
                // attack and a third is swallowed. All of them are kept away from the original
                // handler.
                if (state.ConsumedAttackTriggers >= state.ExpectedAttackTriggers)
                {
                    LogTrigger(
                        "Duplicate/extra OnAttackTrigger ignored: " +
                        state.PrefabName +
                        " consumed=" + state.ConsumedAttackTriggers +
                        "/" + state.ExpectedAttackTriggers);
                    return false;
                }

                // Counted before the call, so a re-entrant trigger raised from inside
                // OnAttackTrigger is already measured against the limit.
                state.ConsumedAttackTriggers++;

                LogTrigger(
                    "OnAttackTrigger routed to offhand attack: " +
                    state.PrefabName +
                    " consumed=" + state.ConsumedAttackTriggers +
                    "/" + state.ExpectedAttackTriggers);

                // The offhand Attack handles the hit, and returning false keeps the game from
                // handling the same event for its own current attack.
                state.CurrentAttack.OnAttackTrigger();
                return false;
            }
        }

        /// <summary>
        /// Sends trail-start animation events to the active offhand attack. Unlike attack triggers
        /// these are not counted, so every trail start is forwarded.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnWeaponTrailStart))]
        private static class Humanoid_OnWeaponTrailStart_OffhandAttack_Patch
        {
            private static bool Prefix(Humanoid __instance)
            {
                EnsureSharedSystemInitialized();
                if (!IsSystemOwner())
                {
                    return true;
                }

                if (__instance == null)
                {
                    return true;
                }

                OffhandState state = GetState(__instance);
                if (state == null || !state.AnimatedActive || state.CurrentAttack == null)
                {
                    return true;
                }

                LogTrigger("OnWeaponTrailStart routed to offhand attack: " + state.PrefabName);
                state.CurrentAttack.OnTrailStart();

                return false;
            }
        }

        /// <summary>
        /// ConditionalWeakTable does not keep a humanoid alive, so destroyed characters do not pile
        /// up state.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, OffhandState> States =
            new ConditionalWeakTable<Humanoid, OffhandState>();
        /// <summary>
        /// Set before the lookups run, so EnsureRefs does its reflection work once per copy.
        /// </summary>
        private static bool _refsReady;
        /// <summary>
        /// Harmony field refs return the private field by ref, so callers can both read it and
        /// assign it through the Invoke(...) = value form.
        /// </summary>
        private static AccessTools.FieldRef<Character, Rigidbody> _bodyRef;
        private static AccessTools.FieldRef<Character, ZSyncAnimation> _zanimRef;
        private static AccessTools.FieldRef<Character, CharacterAnimEvent> _animEventRef;
        private static AccessTools.FieldRef<Humanoid, VisEquipment> _visEquipmentRef;
        /// <summary>
        /// Assigning through this ref puts an offhand Attack into the humanoid's own current-attack
        /// slot, which is what makes the game treat the player as attacking.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, Attack> _currentAttackRef;
        private static AccessTools.FieldRef<Humanoid, bool> _currentAttackIsSecondaryRef;

        /// <summary>
        /// Resolved in EnsureRefs and used by the SetupAnimationState postfix, which checks it for
        /// null before calling it.
        /// </summary>
        private static MethodInfo _setAnimationStateMethod;

        /// <summary>
        /// Per-humanoid progress. CurrentAttack is the live cloned offhand Attack and
        /// PreviousAttack the one handed to the next Start; the reload fields follow an offhand
        /// reload; the pin keeps the animation profile after a stop; the pending fields hold a
        /// press made during a main-hand attack and the queued fields one made during an offhand
        /// attack; the trigger fields cap attack-trigger events.
        /// </summary>
        private sealed class OffhandState
        {
            public Attack CurrentAttack;
            public Attack PreviousAttack;
            public ItemDrop.ItemData Weapon;
            public string PrefabName;
            public float StartTime;
            public bool AnimatedActive;
            /// <summary>
            /// A large start value, so the first offhand attack is treated as coming long after any
            /// earlier one.
            /// </summary>
            public float TimeSinceLastAttack = 999f;
            public float OffhandReloadBlockedUntil;
            public ItemDrop.ItemData OffhandReloadWeapon;
            public bool ExternalProfilePinned;
            public string ExternalProfilePrefabName;
            public bool PendingMainToOffhand;
            public float PendingMainToOffhandExpireTime;
            public string PendingMainToOffhandPrefabName;
            public bool QueuedAttack;
            public float QueuedAttackExpireTime;
            public string QueuedPrefabName;

            public bool TriggerCounterReady;
            /// <summary>
            /// Reset to 1 whenever an attack starts or ends, and replaced on the first trigger by
            /// InitializeTriggerCounterIfNeeded.
            /// </summary>
            public int ExpectedAttackTriggers = 1;
            public int ConsumedAttackTriggers;
        }
        private static MethodInfo _zinputAddButtonMethod;
        private static MethodInfo _cancelReloadActionMethod;
        /// <summary>
        /// Per-thread, so the weapon redirect set in the UpdateWeaponLoading prefix is seen only by
        /// GetCurrentWeapon calls on the same thread.
        /// </summary>
        [ThreadStatic]
        private static bool _redirectReloadWeaponLookup;
        [ThreadStatic]
        private static ItemDrop.ItemData _redirectedReloadWeapon;
        /// <summary>
        /// Stays null until the ResetKBMButtons postfix runs as owner.
        /// </summary>
        private static ZInput _zinputInstance;

        /// <summary>
        /// Binds the two shortcut entries, hooks their change events, joins the shared system, and
        /// then either publishes (owner) or pulls (follower) the shared shortcuts.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            if (config == null)
            {
                Log("BindConfig skipped: ConfigFile is null.");
                return;
            }

            // The default primary shortcut is right mouse with LeftAlt as a modifier, and the
            // default secondary is Mouse3 alone.
            s_offhandAttackPrimaryKey = config.Bind(
                "General",
                "Offhand Attack Primary Key",
                new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftAlt),
                "Primary key used to perform an offhand attack.");
            s_offhandAttackSecondaryKey = config.Bind(
                "General",
                "Offhand Attack Secondary Key",
                new KeyboardShortcut(KeyCode.Mouse3),
                "Secondary key used to perform an offhand attack. Set to None to disable.");
            // Unsubscribing first means a second BindConfig call does not attach the handler
            // twice.
            s_offhandAttackPrimaryKey.SettingChanged -= OnOffhandInputConfigChanged;
            s_offhandAttackPrimaryKey.SettingChanged += OnOffhandInputConfigChanged;
            s_offhandAttackSecondaryKey.SettingChanged -= OnOffhandInputConfigChanged;
            s_offhandAttackSecondaryKey.SettingChanged += OnOffhandInputConfigChanged;

            // Initialization comes before the registry and owner checks, because ownership is
            // decided inside it.
            EnsureSharedSystemInitialized();
            RegisterLocalInputConfigsIntoSharedRegistry();
            // The owner writes its shortcuts into the shared slots and into every registered
            // entry, exposes its live rebind action and hands its prefab resolver to
            // PlayerAnimationSystem. A follower copies the shared shortcuts into its own entries.
            if (IsSystemOwner())
            {
                PublishOwnerInputConfigAsSharedValue();
                AppDomain.CurrentDomain.SetData(
                    SharedOwnerInputRefreshApiKey,
                    (Action)RefreshZInputBindings);
                // Only the owner installs this resolver, so the animation system reads offhand
                // state from the copy whose patches create it.
                PlayerAnimationSystem.ResolveExternalAnimationProfile = GetAnimatedOffhandPrefabName;
            }
            else
            {
                SynchronizeLocalInputConfigFromSharedValue();
            }
        }

        public static void Initialize()
        {
            EnsureSharedSystemInitialized();
        }

        /// <summary>
        /// The first caller creates the set with a case-insensitive comparer and stores it; later
        /// callers, in any copy, get that same instance. An empty slot, or one holding another
        /// type, is replaced by a new set.
        /// </summary>
        private static HashSet<string> GetSharedMainHandBlockPrefabs()
        {
            var registry = AppDomain.CurrentDomain
                .GetData(SharedMainHandRegistryKey) as HashSet<string>;

            if (registry != null)
            {
                return registry;
            }

            registry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AppDomain.CurrentDomain.SetData(SharedMainHandRegistryKey, registry);
            return registry;
        }

        private static HashSet<string> GetSharedOffHandBlockPrefabs()
        {
            var registry = AppDomain.CurrentDomain
                .GetData(SharedOffHandRegistryKey) as HashSet<string>;

            if (registry != null)
            {
                return registry;
            }

            registry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AppDomain.CurrentDomain.SetData(SharedOffHandRegistryKey, registry);
            return registry;
        }

        /// <summary>
        /// Maps "&lt;system id&gt;|Primary" and "&lt;system id&gt;|Secondary" to each copy's config
        /// entries, so one change can be pushed to every copy. Keys compare ordinally.
        /// </summary>
        private static Dictionary<string, ConfigEntry<KeyboardShortcut>> GetSharedInputConfigRegistry()
        {
            var registry = AppDomain.CurrentDomain
                .GetData(SharedInputConfigRegistryKey) as Dictionary<string, ConfigEntry<KeyboardShortcut>>;

            if (registry != null)
            {
                return registry;
            }

            registry = new Dictionary<string, ConfigEntry<KeyboardShortcut>>(StringComparer.Ordinal);
            AppDomain.CurrentDomain.SetData(SharedInputConfigRegistryKey, registry);
            return registry;
        }

        /// <summary>
        /// Set union: duplicates across copies are harmless, and blank names are skipped. The flag
        /// is set first, so each copy merges at most once.
        /// </summary>
        private static void RegisterLocalDefinitionsIntoSharedRegistry()
        {
            if (_localDefinitionsRegistered)
            {
                return;
            }
            _localDefinitionsRegistered = true;

            var mainHands = GetSharedMainHandBlockPrefabs();
            var offHands = GetSharedOffHandBlockPrefabs();

            foreach (string prefab in LocalMainHandBlockPrefabs)
            {
                if (!string.IsNullOrWhiteSpace(prefab))
                {
                    mainHands.Add(prefab);
                }
            }

            foreach (string prefab in LocalOffHandBlockPrefabs)
            {
                if (!string.IsNullOrWhiteSpace(prefab))
                {
                    offHands.Add(prefab);
                }
            }

            Log(
                "Registered local OffhandAttack defs into shared registry" +
                " | localSystem=" + LocalSystemId +
                " | localMainHand=" + LocalMainHandBlockPrefabs.Count +
                " | localOffHand=" + LocalOffHandBlockPrefabs.Count +
                " | sharedMainHand=" + mainHands.Count +
                " | sharedOffHand=" + offHands.Count);
        }

        /// <summary>
        /// First writer wins. A non-blank owner already in the slot is kept, and this copy becomes
        /// a follower.
        /// </summary>
        private static void TryClaimSystemOwner()
        {
            string owner = AppDomain.CurrentDomain.GetData(SharedOwnerKey) as string;

            if (!string.IsNullOrWhiteSpace(owner))
            {
                Log(
                    "OffhandAttack owner already exists: " + owner +
                    ". Local system is follower: " + LocalSystemId);
                return;
            }

            AppDomain.CurrentDomain.SetData(SharedOwnerKey, LocalSystemId);
            Log("OffhandAttack owner claimed by: " + LocalSystemId);
        }

        /// <summary>
        /// Exact comparison with this copy's id; an empty or foreign slot means follower.
        /// </summary>
        private static bool IsSystemOwner()
        {
            string owner = AppDomain.CurrentDomain.GetData(SharedOwnerKey) as string;
            return owner != null && owner == LocalSystemId;
        }

        /// <summary>
        /// Prefab registration comes before the owner claim, so an owner's whitelist is never
        /// checked while its own names are missing. Later calls only repeat the registration, which
        /// returns at once.
        /// </summary>
        private static void EnsureSharedSystemInitialized()
        {
            if (!_sharedSystemInitialized)
            {
                _sharedSystemInitialized = true;
                RegisterLocalDefinitionsIntoSharedRegistry();
                TryClaimSystemOwner();
                Log(
                    "OffhandAttack shared system initialized" +
                    " | localSystem=" + LocalSystemId +
                    " | role=" + (IsSystemOwner() ? "OWNER" : "FOLLOWER"));
            }
            else
            {
                RegisterLocalDefinitionsIntoSharedRegistry();
            }
        }

        /// <summary>
        /// The "|Primary" suffix is what SynchronizeAllRegisteredInputConfigs uses to tell primary
        /// entries from secondary ones.
        /// </summary>
        private static string GetPrimaryConfigRegistryKey()
        {
            return LocalSystemId + "|Primary";
        }

        private static string GetSecondaryConfigRegistryKey()
        {
            return LocalSystemId + "|Secondary";
        }

        /// <summary>
        /// Does nothing until BindConfig has bound both entries, and only then marks itself done.
        /// </summary>
        private static void RegisterLocalInputConfigsIntoSharedRegistry()
        {
            if (_localInputConfigsRegistered)
            {
                return;
            }

            if (s_offhandAttackPrimaryKey == null || s_offhandAttackSecondaryKey == null)
            {
                return;
            }

            var registry = GetSharedInputConfigRegistry();
            registry[GetPrimaryConfigRegistryKey()] = s_offhandAttackPrimaryKey;
            registry[GetSecondaryConfigRegistryKey()] = s_offhandAttackSecondaryKey;
            _localInputConfigsRegistered = true;

            LogInput(
                "Registered local input config entries in shared registry" +
                " | localSystem=" + LocalSystemId +
                " | entries=" + registry.Count);
        }

        /// <summary>
        /// A missing slot or a non-bool value counts as not in progress.
        /// </summary>
        private static bool IsConfigSyncInProgress()
        {
            var value = AppDomain.CurrentDomain.GetData(SharedConfigSyncGuardKey);
            return value is bool inProgress && inProgress;
        }

        private static void SetConfigSyncInProgress(bool value)
        {
            AppDomain.CurrentDomain.SetData(SharedConfigSyncGuardKey, value);
        }

        /// <summary>
        /// KeyboardShortcut is a struct, so the slot holds a boxed copy. An empty slot, or one
        /// holding another type, returns false with an empty shortcut.
        /// </summary>
        private static bool TryGetSharedShortcut(string key, out KeyboardShortcut shortcut)
        {
            var raw = AppDomain.CurrentDomain.GetData(key);
            if (raw is KeyboardShortcut)
            {
                shortcut = (KeyboardShortcut)raw;
                return true;
            }

            shortcut = KeyboardShortcut.Empty;
            return false;
        }

        private static void SetSharedShortcut(string key, KeyboardShortcut shortcut)
        {
            AppDomain.CurrentDomain.SetData(key, shortcut);
        }

        /// <summary>
        /// Owner only. The defaults here match the ones bound in BindConfig, for the case where the
        /// entries are still null.
        /// </summary>
        private static void PublishOwnerInputConfigAsSharedValue()
        {
            if (!IsSystemOwner())
            {
                return;
            }

            KeyboardShortcut primary = s_offhandAttackPrimaryKey != null
                ? s_offhandAttackPrimaryKey.Value
                : new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftAlt);
            KeyboardShortcut secondary = s_offhandAttackSecondaryKey != null
                ? s_offhandAttackSecondaryKey.Value
                : new KeyboardShortcut(KeyCode.Mouse3);

            SynchronizeAllRegisteredInputConfigs(primary, secondary);
        }

        /// <summary>
        /// Copies the owner's published shortcuts into this copy's own entries. Only values that
        /// differ are written, and the guard stops the resulting SettingChanged from starting
        /// another sync.
        /// </summary>
        private static void SynchronizeLocalInputConfigFromSharedValue()
        {
            if (s_offhandAttackPrimaryKey == null || s_offhandAttackSecondaryKey == null)
            {
                return;
            }

            KeyboardShortcut primary;
            KeyboardShortcut secondary;
            bool hasPrimary = TryGetSharedShortcut(SharedPrimaryShortcutKey, out primary);
            bool hasSecondary = TryGetSharedShortcut(SharedSecondaryShortcutKey, out secondary);

            if (!hasPrimary && !hasSecondary)
            {
                return;
            }

            // If another sync is already writing, this one is skipped rather than nested.
            if (IsConfigSyncInProgress())
            {
                return;
            }

            SetConfigSyncInProgress(true);
            try
            {
                if (hasPrimary)
                {
                    // Each value is synced on its own, so a published primary is applied even when
                    // no secondary was published.
                    if (!s_offhandAttackPrimaryKey.Value.Equals(primary))
                    {
                        s_offhandAttackPrimaryKey.Value = primary;
                    }
                }

                if (hasSecondary)
                {
                    if (!s_offhandAttackSecondaryKey.Value.Equals(secondary))
                    {
                        s_offhandAttackSecondaryKey.Value = secondary;
                    }
                }
            }
            finally
            {
                SetConfigSyncInProgress(false);
            }
        }

        /// <summary>
        /// The shared slots are written first and unconditionally. Then, unless a sync is already
        /// running, every registered entry is set: keys ending in "|Primary" get primary and all
        /// other keys get secondary.
        /// </summary>
        private static void SynchronizeAllRegisteredInputConfigs(KeyboardShortcut primary, KeyboardShortcut secondary)
        {
            SetSharedShortcut(SharedPrimaryShortcutKey, primary);
            SetSharedShortcut(SharedSecondaryShortcutKey, secondary);

            var registry = GetSharedInputConfigRegistry();
            // When guarded, the shared values above are still updated; only the per-entry writes
            // are skipped.
            if (IsConfigSyncInProgress())
            {
                return;
            }

            SetConfigSyncInProgress(true);
            try
            {
                foreach (var pair in registry)
                {
                    ConfigEntry<KeyboardShortcut> entry = pair.Value;
                    if (entry == null)
                    {
                        continue;
                    }

                    // Example: "Hunter_Legacy|Primary" gets primary, and "Hunter_Legacy|Secondary"
                    // or any other key gets secondary.
                    KeyboardShortcut target = pair.Key.EndsWith("|Primary", StringComparison.Ordinal)
                        ? primary
                        : secondary;

                    if (!entry.Value.Equals(target))
                    {
                        entry.Value = target;
                    }
                }
            }
            finally
            {
                SetConfigSyncInProgress(false);
            }
        }

        /// <summary>
        /// Builds the pair from the effective values and replaces the one that changed. Example:
        /// this copy's secondary set to F5 keeps the shared primary, makes secondary F5, writes
        /// both everywhere and asks the owner to rebind.
        /// </summary>
        private static void SynchronizeChangedInputConfig(ConfigEntry<KeyboardShortcut> changedEntry)
        {
            if (changedEntry == null || IsConfigSyncInProgress())
            {
                return;
            }

            KeyboardShortcut primary = GetPrimaryShortcut();
            KeyboardShortcut secondary = GetSecondaryShortcut();

            // Compared by reference, because both entries have the same value type and only
            // identity tells which one changed.
            if (ReferenceEquals(changedEntry, s_offhandAttackPrimaryKey))
            {
                primary = changedEntry.Value;
            }
            else if (ReferenceEquals(changedEntry, s_offhandAttackSecondaryKey))
            {
                secondary = changedEntry.Value;
            }

            // Broadcast first and rebind second, so the owner's refresh reads the new shared
            // values through GetPrimaryShortcut and GetSecondaryShortcut.
            SynchronizeAllRegisteredInputConfigs(primary, secondary);
            // Works from a follower too, since the owner's refresh action is read from the shared
            // slot.
            InvokeOwnerInputRefresh();
        }

        /// <summary>
        /// Any exception from the owner's refresh is caught here, so it does not leave the config
        /// change handler.
        /// </summary>
        private static void InvokeOwnerInputRefresh()
        {
            var refresher = AppDomain.CurrentDomain.GetData(SharedOwnerInputRefreshApiKey) as Action;
            if (refresher != null)
            {
                try
                {
                    refresher();
                }
                catch (Exception ex)
                {
                    LogInput("Owner input refresh failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Resolves, once, the private members of the game's classes that this code reads, writes
        /// or calls.
        /// </summary>
        private static void EnsureRefs()
        {
            if (_refsReady)
            {
                return;
            }

            // Set first, so the block below runs a single time even if it is reached again from
            // within.
            _refsReady = true;

            _bodyRef = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
            _zanimRef = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
            _animEventRef = AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");
            _visEquipmentRef = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
            _currentAttackRef = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
            _currentAttackIsSecondaryRef = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
            // AccessTools.Method returns null when a method is missing. The callers of these three
            // MethodInfo fields check for null before invoking.
            _setAnimationStateMethod = AccessTools.Method(typeof(Humanoid), "SetAnimationState");
            _cancelReloadActionMethod = AccessTools.Method(typeof(Player), "CancelReloadAction");
            // The parameter list selects one AddButton overload; RegisterZInputButton passes
            // values in this order.
            _zinputAddButtonMethod = AccessTools.Method(
                typeof(ZInput),
                "AddButton",
                new Type[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) });

            Log("Reflection refs initialized.");
        }

        /// <summary>
        /// State is created on first use and kept in a table keyed by humanoid; an entry goes when its
        /// humanoid is collected.
        /// </summary>
        private static OffhandState GetState(Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return null;
            }

            OffhandState state;
            if (!States.TryGetValue(humanoid, out state))
            {
                state = new OffhandState();
                States.Add(humanoid, state);
            }

            return state;
        }

        private static void Log(string message)
        {
            if (!DevLog.Enabled)
            {
                return;
            }
        }

        private static void LogInput(string message) { if (!DevLog.Input) return; }
        private static void LogValidation(string message) { if (!DevLog.Validation) return; }
        private static void LogInstant(string message) { if (!DevLog.Instant) return; }
        private static void LogAnimated(string message) { if (!DevLog.Animated) return; }
        private static void LogTrigger(string message) { if (!DevLog.Trigger) return; }
        private static void LogBlock(string message) { if (!DevLog.Block) return; }
        private static void LogQueue(string message) { if (!DevLog.Queue) return; }

        private static void LogFailThrottled(string reason)
        {
        }
        /// <summary>
        /// Changes written by the sync code itself are ignored, so syncing does not echo between
        /// copies.
        /// </summary>
        private static void OnOffhandInputConfigChanged(object sender, EventArgs eventArgs)
        {
            if (IsConfigSyncInProgress())
            {
                return;
            }

            var entry = sender as ConfigEntry<KeyboardShortcut>;
            SynchronizeChangedInputConfig(entry);
        }

        /// <summary>
        /// Order of choice: the owner's published value, then this copy's entry, then the built-in
        /// default. A follower that runs before the owner has published uses its own entry.
        /// </summary>
        private static KeyboardShortcut GetPrimaryShortcut()
        {
            KeyboardShortcut shared;
            if (TryGetSharedShortcut(SharedPrimaryShortcutKey, out shared))
            {
                return shared;
            }

            return s_offhandAttackPrimaryKey == null
                ? new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftAlt)
                : s_offhandAttackPrimaryKey.Value;
        }

        private static KeyboardShortcut GetSecondaryShortcut()
        {
            KeyboardShortcut shared;
            if (TryGetSharedShortcut(SharedSecondaryShortcutKey, out shared))
            {
                return shared;
            }

            return s_offhandAttackSecondaryKey == null
                ? new KeyboardShortcut(KeyCode.Mouse3)
                : s_offhandAttackSecondaryKey.Value;
        }

        /// <summary>
        /// Every listed modifier must be held, and an empty list passes. Extra held keys are not
        /// checked, so Ctrl+Alt+right mouse still matches Alt+right mouse.
        /// </summary>
        private static bool AreShortcutModifiersHeld(KeyboardShortcut shortcut)
        {
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!ZInput.GetKey(modifier, true))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a shortcut's main key into an input-system control path; modifiers are not part of
        /// the path. None gives an empty path, which disables the action, and the listed keys map
        /// directly.
        /// </summary>
        private static string GetZInputPath(KeyboardShortcut shortcut, string fallbackPath)
        {
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None)
            {
                return "";
            }

            switch (main)
            {
                case KeyCode.Mouse0:
                    return "<Mouse>/leftButton";
                case KeyCode.Mouse1:
                    return "<Mouse>/rightButton";
                case KeyCode.Mouse2:
                    return "<Mouse>/middleButton";
                case KeyCode.Mouse3:
                    return "<Mouse>/backButton";
                case KeyCode.Mouse4:
                    return "<Mouse>/forwardButton";
                case KeyCode.Space:
                    return "<Keyboard>/space";
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return "<Keyboard>/enter";
                case KeyCode.Escape:
                    return "<Keyboard>/escape";
                case KeyCode.Tab:
                    return "<Keyboard>/tab";
                case KeyCode.Backspace:
                    return "<Keyboard>/backspace";
                case KeyCode.Delete:
                    return "<Keyboard>/delete";
                case KeyCode.Insert:
                    return "<Keyboard>/insert";
                case KeyCode.Home:
                    return "<Keyboard>/home";
                case KeyCode.End:
                    return "<Keyboard>/end";
                case KeyCode.PageUp:
                    return "<Keyboard>/pageUp";
                case KeyCode.PageDown:
                    return "<Keyboard>/pageDown";
                case KeyCode.UpArrow:
                    return "<Keyboard>/upArrow";
                case KeyCode.DownArrow:
                    return "<Keyboard>/downArrow";
                case KeyCode.LeftArrow:
                    return "<Keyboard>/leftArrow";
                case KeyCode.RightArrow:
                    return "<Keyboard>/rightArrow";
                case KeyCode.LeftShift:
                    return "<Keyboard>/leftShift";
                case KeyCode.RightShift:
                    return "<Keyboard>/rightShift";
                case KeyCode.LeftControl:
                    return "<Keyboard>/leftCtrl";
                case KeyCode.RightControl:
                    return "<Keyboard>/rightCtrl";
                case KeyCode.LeftAlt:
                    return "<Keyboard>/leftAlt";
                case KeyCode.RightAlt:
                    return "<Keyboard>/rightAlt";
                case KeyCode.Alpha0: return "<Keyboard>/0";
                case KeyCode.Alpha1: return "<Keyboard>/1";
                case KeyCode.Alpha2: return "<Keyboard>/2";
                case KeyCode.Alpha3: return "<Keyboard>/3";
                case KeyCode.Alpha4: return "<Keyboard>/4";
                case KeyCode.Alpha5: return "<Keyboard>/5";
                case KeyCode.Alpha6: return "<Keyboard>/6";
                case KeyCode.Alpha7: return "<Keyboard>/7";
                case KeyCode.Alpha8: return "<Keyboard>/8";
                case KeyCode.Alpha9: return "<Keyboard>/9";
            }

            // A one-character key name is a letter key, so KeyCode.Q becomes "<Keyboard>/q".
            string name = main.ToString();
            if (name.Length == 1)
            {
                return "<Keyboard>/" + name.ToLowerInvariant();
            }

            // Function keys F1 to F15 are matched by enum range, so F5 becomes "<Keyboard>/f5".
            if ((int)main >= (int)KeyCode.F1 && (int)main <= (int)KeyCode.F15)
            {
                return "<Keyboard>/" + name.ToLowerInvariant();
            }

            // Any other key, such as Mouse5, gets the caller's fallback path: "<Keyboard>/x" for
            // primary and "<Mouse>/backButton" for secondary.
            return string.IsNullOrEmpty(fallbackPath) ? "" : fallbackPath;
        }

        /// <summary>
        /// Brings one existing button in line with the current shortcut: it is added if missing,
        /// disabled if its path is empty, and otherwise rebound. ResetState follows each change.
        /// </summary>
        private static void RefreshZInputButton(ZInput zinput, string actionName, KeyboardShortcut shortcut, string fallbackPath)
        {
            if (zinput == null)
            {
                return;
            }

            // A missing definition means ResetKBMButtons has not added it yet, so it is registered
            // here instead.
            ZInput.ButtonDef def = zinput.GetButtonDef(actionName);
            if (def == null)
            {
                RegisterZInputButton(zinput, actionName, shortcut, fallbackPath);
                return;
            }

            // Uses the same path rules as RegisterZInputButton, so the live binding and a fresh
            // one agree.
            string path = GetZInputPath(shortcut, fallbackPath);
            if (string.IsNullOrEmpty(path))
            {
                // ButtonDef has no disable call of its own here, so its underlying action is read
                // and disabled through reflection. Either lookup may be missing, which the
                // null-conditional calls allow.
                object action = AccessTools.Property(typeof(ZInput.ButtonDef), "ButtonAction")?.GetValue(def, null);
                if (action != null)
                {
                    AccessTools.Method(action.GetType(), "Disable")?.Invoke(action, null);
                }
                // Clears any pressed state held from the old binding.
                def.ResetState();
                LogInput("ZInput action disabled live | action=" + actionName + " | key=" + shortcut.ToString());
                return;
            }

            def.Rebind(path);
            def.ResetState();
            LogInput("ZInput action rebound live | action=" + actionName + " | key=" + shortcut.ToString() + " | path=" + path);
        }

        /// <summary>
        /// Called through the shared Action after a config change. It rebinds both actions on the
        /// cached ZInput instance.
        /// </summary>
        private static void RefreshZInputBindings()
        {
            EnsureSharedSystemInitialized();
            if (!IsSystemOwner())
            {
                return;
            }

            if (_zinputInstance == null)
            {
                LogInput("Live ZInput refresh postponed: ZInput instance is not ready.");
                return;
            }

            // The buffer is emptied so a press captured under the old binding cannot fire after
            // the rebind.
            _configuredInputBuffered = false;
            _configuredInputExpireTime = 0f;
            _bufferedInputShortcut = KeyboardShortcut.Empty;
            _bufferedInputPrefabName = "";

            RefreshZInputButton(_zinputInstance, PrimaryInputActionName, GetPrimaryShortcut(), "<Keyboard>/x");
            RefreshZInputButton(_zinputInstance, SecondaryInputActionName, GetSecondaryShortcut(), "<Mouse>/backButton");
        }

        /// <summary>
        /// Adds one ZInput button for a non-empty path. Names that already exist are left
        /// untouched, so repeated ResetKBMButtons calls do not add duplicates.
        /// </summary>
        private static void RegisterZInputButton(ZInput zinput, string actionName, KeyboardShortcut shortcut, string fallbackPath)
        {
            if (zinput == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(actionName))
            {
                return;
            }

            // An existing definition is not rebound here; RefreshZInputButton handles that.
            if (zinput.GetButtonDef(actionName) != null)
            {
                return;
            }

            EnsureRefs();
            if (_zinputAddButtonMethod == null)
            {
                LogInput("ZInput registration failed | action=" + actionName + " | reason=AddButton method not found");
                return;
            }

            // An empty path, from a None main key, means no button is added for this action.
            string path = GetZInputPath(shortcut, fallbackPath);
            if (string.IsNullOrEmpty(path))
            {
                LogInput("ZInput action disabled | action=" + actionName + " | key=" + shortcut.ToString());
                return;
            }

            _zinputAddButtonMethod.Invoke(
                zinput,
                new object[] { actionName, path, false, false, false, 0f, 0f });

            LogInput("ZInput action registered | action=" + actionName + " | key=" + shortcut.ToString() + " | path=" + path);
        }

        /// <summary>
        /// Buffers at most one offhand key press per window, for the local player holding a
        /// whitelisted item with no blocking UI open.
        /// </summary>
        private static void CaptureConfiguredOffhandInput(Player player)
        {
            if (player == null || Player.m_localPlayer != player)
            {
                return;
            }

            string leftPrefabName = GetPrefabName(player.LeftItem);
            if (!IsWhitelisted(leftPrefabName))
            {
                return;
            }

            if (IsUiBlockingInput())
            {
                return;
            }

            KeyboardShortcut primary = GetPrimaryShortcut();
            KeyboardShortcut secondary = GetSecondaryShortcut();

            // The action's button-down covers the main key, and the modifiers are checked
            // separately against the same shortcut.
            bool primaryDown = ZInput.GetButtonDown(PrimaryInputActionName) && AreShortcutModifiersHeld(primary);
            bool secondaryDown = ZInput.GetButtonDown(SecondaryInputActionName) && AreShortcutModifiersHeld(secondary);

            if (!primaryDown && !secondaryDown)
            {
                return;
            }

            // Keep only the first valid press in the buffer window.
            if (_configuredInputBuffered)
            {
                return;
            }

            // If both shortcuts go down in the same frame, the primary is the one recorded.
            KeyboardShortcut activeShortcut = primaryDown ? primary : secondary;

            _configuredInputBuffered = true;
            _configuredInputExpireTime = Time.unscaledTime + ConfiguredInputBufferLifetime;
            _bufferedInputShortcut = activeShortcut;
            _bufferedInputPrefabName = leftPrefabName;
            LogInput(
                "Configured offhand input captured" +
                " | action=" + (primaryDown ? PrimaryInputActionName : SecondaryInputActionName) +
                " | key=" + activeShortcut.ToString() +
                " | item=" + leftPrefabName);
        }

        /// <summary>
        /// Sets how many attack-trigger events the current offhand attack may receive.
        /// PlayerAnimationSystem supplies the count for players, and any other humanoid stays at 1.
        /// </summary>
        private static void InitializeTriggerCounterIfNeeded(Humanoid humanoid, OffhandState state)
        {
            if (state == null || state.TriggerCounterReady)
            {
                return;
            }

            state.TriggerCounterReady = true;
            state.ExpectedAttackTriggers = 1;

            Player player = humanoid as Player;
            if (player != null)
            {
                // A count of 0 or below is raised to 1, so the first trigger always goes to the
                // offhand attack.
                state.ExpectedAttackTriggers = Mathf.Max(1, PlayerAnimationSystem.GetExpectedAttackTriggerCount(player));
            }

            state.ConsumedAttackTriggers = 0;

            LogTrigger(
                "Trigger counter initialized: " +
                state.PrefabName +
                " expected=" + state.ExpectedAttackTriggers);
        }

        /// <summary>
        /// False when any link in the chain (item, shared data, attack) is null.
        /// </summary>
        private static bool RequiresReload(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_attack != null && item.m_shared.m_attack.m_requiresReload;
        }

        /// <summary>
        /// Supported means whitelisted and needing a reload, whatever is in the main hand.
        /// </summary>
        private static bool TryGetSupportedOffhandReloadWeapon(Player player, out ItemDrop.ItemData offhandWeapon)
        {
            offhandWeapon = null;
            if (player == null)
            {
                return false;
            }

            var offhand = player.LeftItem;
            var offhandPrefab = GetPrefabName(offhand);
            if (!IsWhitelisted(offhandPrefab))
            {
                return false;
            }

            if (!RequiresReload(offhand))
            {
                return false;
            }

            offhandWeapon = offhand;
            return true;
        }

        /// <summary>
        /// Active adds one rule: the main hand must not need a reload too. With two reload weapons
        /// the offhand redirect stays off and the main hand reloads normally.
        /// </summary>
        private static bool TryGetActiveOffhandReloadWeapon(Player player, out ItemDrop.ItemData offhandWeapon)
        {
            offhandWeapon = null;
            if (!TryGetSupportedOffhandReloadWeapon(player, out offhandWeapon))
            {
                return false;
            }

            var mainHand = player.RightItem;
            if (RequiresReload(mainHand))
            {
                offhandWeapon = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Invoked through reflection on the private method. If it was not found, nothing is
        /// cancelled.
        /// </summary>
        private static void CancelVanillaReloadAction(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureRefs();
            if (_cancelReloadActionMethod == null)
            {
                LogFailThrottled("CancelReloadAction method was not found.");
                return;
            }

            _cancelReloadActionMethod.Invoke(player, null);
        }

        /// <summary>
        /// Each frame, checks the reload recorded in UpdateWeaponLoading against the current left
        /// item. While that item is still held, the record is kept until the player reports loaded;
        /// if it was swapped, the vanilla reload, the redirect and the resume delay are all
        /// cleared.
        /// </summary>
        private static void UpdateOffhandReloadOwnership(Player player)
        {
            if (player == null)
            {
                return;
            }

            OffhandState state = GetState(player);
            if (state == null)
            {
                return;
            }

            if (state.OffhandReloadWeapon == null)
            {
                return;
            }

            var heldOffhand = player.LeftItem;
            // Reference comparison: another copy of the same prefab counts as a swap.
            if (heldOffhand == state.OffhandReloadWeapon)
            {
                if (player.IsWeaponLoaded())
                {
                    state.OffhandReloadWeapon = null;
                }
                return;
            }

            string previousPrefab = GetPrefabName(state.OffhandReloadWeapon);
            string heldPrefab = GetPrefabName(heldOffhand);

            // Cancelling stops the vanilla reload for the item that is gone, and clearing the
            // redirect stops further lookups from returning it.
            CancelVanillaReloadAction(player);
            ClearReloadWeaponRedirect();

            state.OffhandReloadWeapon = null;
            state.OffhandReloadBlockedUntil = 0f;

            LogBlock(
                "Offhand reload cancelled after offhand item change" +
                " | previous=" + previousPrefab +
                " | current=" + heldPrefab);
        }

        private static void ClearReloadWeaponRedirect()
        {
            _redirectReloadWeaponLookup = false;
            _redirectedReloadWeapon = null;
        }

        /// <summary>
        /// Dispatches a consumed press. An attack with no animation name fires instantly, and any
        /// other goes down the animated path.
        /// </summary>
        private static void TryStartOffhand(Player player, ItemDrop.ItemData leftItem, string prefabName)
        {
            if (player == null)
            {
                LogFailThrottled("player is null");
                return;
            }

            if (leftItem == null)
            {
                LogFailThrottled("leftItem is null");
                return;
            }

            Attack sourceAttack = leftItem.m_shared?.m_attack;
            if (sourceAttack == null)
            {
                LogFailThrottled(prefabName + " has no m_shared.m_attack");
                return;
            }

            // Two reload weapons cannot both be handled, so an offhand reload attack is refused
            // while the main hand also needs one.
            if (sourceAttack.m_requiresReload && RequiresReload(player.RightItem))
            {
                LogFailThrottled("offhand reload attack blocked because the main-hand weapon also requires reload: " + prefabName);
                return;
            }

            // An empty m_attackAnimation is what separates the instant path from the animated one.
            if (string.IsNullOrEmpty(sourceAttack.m_attackAnimation))
            {
                TryInstantOffhand(player, leftItem, sourceAttack, prefabName);
                return;
            }

            TryAnimatedOffhand(player, leftItem, sourceAttack, prefabName);
        }

        /// <summary>
        /// Fires the offhand attack at once without touching OffhandState or the humanoid's
        /// current-attack slot. Validation and resource costs come first, then
        /// StartWithoutAnimation and an immediate Stop.
        /// </summary>
        private static void TryInstantOffhand(
            Player player,
            ItemDrop.ItemData leftItem,
            Attack sourceAttack,
            string prefabName)
        {
            if (!ValidateInstant(player))
            {
                return;
            }

            EnsureRefs();

            Rigidbody body = _bodyRef.Invoke(player);
            VisEquipment visEquipment = _visEquipmentRef.Invoke(player);

            if (body == null)
            {
                LogFailThrottled("instant failed: body is null");
                return;
            }

            if (visEquipment == null)
            {
                LogFailThrottled("instant failed: visEquipment is null");
                return;
            }

            // The item's shared Attack is cloned, so per-attack changes do not land on the shared
            // definition.
            Attack attack = sourceAttack.Clone();

            if (!ConsumeInstantResources(player, attack, leftItem))
            {
                return;
            }

            LogInstant("Instant offhand attack started: " + prefabName);

            // The trailing 0 is passed as-is, and Stop follows at once because an instant attack
            // has no later frames.
            attack.StartWithoutAnimation(player, body, visEquipment, leftItem, 0f);
            attack.Stop();

            LogInstant("Instant offhand attack completed: " + prefabName);
        }

        /// <summary>
        /// Picks one of three outcomes for an animated press: chain or queue behind a live offhand
        /// attack, wait behind a main-hand attack, or start now.
        /// </summary>
        private static void TryAnimatedOffhand(
            Player player,
            ItemDrop.ItemData leftItem,
            Attack sourceAttack,
            string prefabName)
        {
            EnsureRefs();

            OffhandState state = GetState(player);
            // A live offhand attack takes priority over the InAttack check below, which would
            // otherwise be true because of that same attack.
            if (state != null && state.AnimatedActive && state.CurrentAttack != null)
            {
                HandleAnimatedInputDuringActiveAttack(player, leftItem, sourceAttack, prefabName, state);
                return;
            }

            // Any other attack in progress turns the press into a pending main-to-offhand request,
            // which TryReleaseMainToOffhand releases later.
            if (player.InAttack())
            {
                QueueMainToOffhand(state, prefabName);
                return;
            }
            // Starting fresh drops any older pending request.
            ClearPendingMainToOffhand(state);

            if (!ValidateAnimated(player, false))
            {
                return;
            }

            StartAnimatedOffhand(player, leftItem, sourceAttack, prefabName, state, false);
        }

        /// <summary>
        /// Handles a press while an offhand attack is live: start a chained attack at once when the
        /// animation allows chaining, otherwise queue it.
        /// </summary>
        private static void HandleAnimatedInputDuringActiveAttack(
            Player player,
            ItemDrop.ItemData leftItem,
            Attack sourceAttack,
            string prefabName,
            OffhandState state)
        {
            if (state == null || !state.AnimatedActive || state.CurrentAttack == null)
            {
                return;
            }

            if (!ValidateAnimated(player, true))
            {
                return;
            }

            // CanChain comes from the character's animation events, so chaining happens only
            // inside the animation's own chain window.
            if (CanChainOffhand(player))
            {
                LogQueue("Chain window is open. Starting chained offhand attack immediately: " + prefabName);
                StartChainedAnimatedOffhand(player, leftItem, sourceAttack, prefabName, state);
                return;
            }

            QueueOffhandAttack(state, prefabName);
        }

        /// <summary>
        /// A repeated press overwrites the prefab and moves the expiry to 0.75 s after the latest
        /// press.
        /// </summary>
        private static void QueueMainToOffhand(OffhandState state, string prefabName)
        {
            if (state == null)
            {
                return;
            }

            state.PendingMainToOffhand = true;
            state.PendingMainToOffhandExpireTime = Time.time + MainToOffhandQueueLifetime;
            state.PendingMainToOffhandPrefabName = prefabName;

            LogQueue(
                "Main-to-offhand input queued: " + prefabName +
                " | lifetime=" + MainToOffhandQueueLifetime.ToString("0.##") + "s");
        }

        private static void ClearPendingMainToOffhand(OffhandState state)
        {
            if (state == null)
            {
                return;
            }

            state.PendingMainToOffhand = false;
            state.PendingMainToOffhandExpireTime = 0f;
            state.PendingMainToOffhandPrefabName = "";
        }

        /// <summary>
        /// True only while layer 0 is in a transition from a state tagged "attack" to one that is
        /// not, so an attack-to-attack combo transition does not count.
        /// </summary>
        private static bool IsMainAttackExiting(Player player)
        {
            if (player == null)
            {
                return false;
            }

            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null || animator.layerCount <= 0)
            {
                return false;
            }

            // Release exactly inside Animator's attack exit transition.
            if (!animator.IsInTransition(0))
            {
                return false;
            }

            // The tag is compared by hash, matching how Animator stores state tags.
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(0);

            int attackTag = Animator.StringToHash("attack");

            bool currentIsAttack = current.tagHash == attackTag;
            bool nextIsAttack = next.tagHash == attackTag;

            // Example: current tagged attack with next untagged gives true, and both tagged gives
            // false.
            return currentIsAttack && !nextIsAttack;
        }

        /// <summary>
        /// Runs after each Player.Update. It drops a pending request that has expired or whose item
        /// changed, waits for the main attack's animator exit, checks the player state, and then
        /// starts the offhand attack in place of the exiting main attack.
        /// </summary>
        private static void TryReleaseMainToOffhand(Player player)
        {
            if (player == null || Player.m_localPlayer != player)
            {
                return;
            }

            OffhandState state = GetState(player);
            if (state == null || !state.PendingMainToOffhand)
            {
                return;
            }

            // A live offhand attack handles presses through its own queue, so the pending request
            // waits.
            if (state.AnimatedActive)
            {
                return;
            }

            // Example: queued at t = 50.0, the request still waits at 50.7 and is dropped at 50.8.
            if (Time.time > state.PendingMainToOffhandExpireTime)
            {
                LogQueue("Main-to-offhand input expired: " + state.PendingMainToOffhandPrefabName);
                ClearPendingMainToOffhand(state);
                return;
            }

            ItemDrop.ItemData leftItem = player.LeftItem;
            string currentPrefab = GetPrefabName(leftItem);

            // The item is checked again at release time, because the player may have changed
            // equipment while waiting.
            if (!IsWhitelisted(currentPrefab))
            {
                LogQueue("Main-to-offhand input cancelled: current left item is not whitelisted.");
                ClearPendingMainToOffhand(state);
                return;
            }

            if (!string.Equals(
                    currentPrefab,
                    state.PendingMainToOffhandPrefabName,
                    StringComparison.OrdinalIgnoreCase))
            {
                LogQueue(
                    "Main-to-offhand input cancelled: left item changed." +
                    " Queued=" + state.PendingMainToOffhandPrefabName +
                    ", Current=" + currentPrefab);
                ClearPendingMainToOffhand(state);
                return;
            }

            Attack sourceAttack = leftItem != null ? leftItem.m_shared?.m_attack : null;
            if (sourceAttack == null || string.IsNullOrEmpty(sourceAttack.m_attackAnimation))
            {
                LogQueue("Main-to-offhand input cancelled: animated attack is missing.");
                ClearPendingMainToOffhand(state);
                return;
            }

            // Do not build a transition from a partially finished main-hand attack.
            // First release when Animator is inside the attack exit transition.
            if (!IsMainAttackExiting(player))
            {
                return;
            }

            // Do not use CanAttack here, because it also checks m_currentAttack.IsDone().
            if (player.IsDead() ||
                !player.CanMove() ||
                player.InDodge() ||
                player.InMinorAction() ||
                player.IsStaggering() ||
                player.IsKnockedBack())
            {
                // Any blocking state drops the request instead of keeping it.
                ClearPendingMainToOffhand(state);
                return;
            }

            // Needed for the field refs used just below.
            EnsureRefs();

            // Read before StartAnimatedOffhand, because that call writes the offhand attack into
            // the same slot.
            Attack previousMainAttack = _currentAttackRef.Invoke(player);

            // Cleared before the attempt, so a failed start drops the request instead of retrying
            // it every frame.
            ClearPendingMainToOffhand(state);

            // The false argument makes Start use the stored time since the last offhand attack.
            if (!StartAnimatedOffhand(
                    player,
                    leftItem,
                    sourceAttack,
                    currentPrefab,
                    state,
                    false))
            {
                LogQueue("Main-to-offhand transition start failed: " + currentPrefab);
                return;
            }

            // Detach the old main-hand attack only after the offhand attack
            // has been fully created.
            if (previousMainAttack != null &&
                !ReferenceEquals(previousMainAttack, state.CurrentAttack) &&
                !previousMainAttack.IsDone())
            {
                // Stopped only when the old attack is a different object that has not finished on
                // its own.
                previousMainAttack.Stop();
            }

            LogQueue("Main-to-offhand input released inside Animator exit transition: " + currentPrefab);
        }

        /// <summary>
        /// Holds a press made during a live offhand attack for 0.35 s; a new press replaces the
        /// prefab and resets the expiry.
        /// </summary>
        private static void QueueOffhandAttack(OffhandState state, string prefabName)
        {
            if (state == null)
            {
                return;
            }

            state.QueuedAttack = true;
            state.QueuedAttackExpireTime = Time.time + QueuedAttackLifetime;
            state.QueuedPrefabName = prefabName;

            LogQueue("Input queued: " + prefabName + " | lifetime=" + QueuedAttackLifetime.ToString("0.##") + "s");
        }

        /// <summary>
        /// Per fixed step: advance the time since the last attack and expire the queue, then, only
        /// while an attack is live, check the timeout, the chain window and completion, in that
        /// order.
        /// </summary>
        private static void UpdateOffhandAttack(Player player, float dt)
        {
            OffhandState state = GetState(player);

            if (state == null)
            {
                return;
            }

            // Keeps counting between attacks, and is passed to Attack.Start as the time since the
            // last attack.
            state.TimeSinceLastAttack += dt;

            // Expiry runs even with no live attack, so a queued press cannot outlive its window.
            if (state.QueuedAttack && Time.time > state.QueuedAttackExpireTime)
            {
                LogQueue("Queued input expired: " + state.QueuedPrefabName);
                ClearQueuedAttack(state);
            }

            if (!state.AnimatedActive || state.CurrentAttack == null)
            {
                return;
            }

            // Example: an attack started at t = 100.0 is stopped on the first step after t =
            // 104.0. The check comes before chaining, so an overrun attack cannot chain.
            if (Time.time - state.StartTime > MaxAnimatedLifetime)
            {
                LogAnimated("Animated offhand timeout. Stopping: " + state.PrefabName);
                StopAnimatedOffhand(player, state);
                return;
            }

            // A queued press is used as soon as the chain window opens, without waiting for the
            // attack to finish.
            if (state.QueuedAttack && CanChainOffhand(player))
            {
                TryConsumeQueuedOffhandAttack(player, state, "chain-window");
                return;
            }

            // A finished attack with a queued press starts the next one at once. Otherwise,
            // finishing waits until the player is no longer in an attack, so the state is cleared
            // after the animator leaves the attack.
            if (state.CurrentAttack.IsDone())
            {
                if (state.QueuedAttack)
                {
                    TryConsumeQueuedOffhandAttack(player, state, "attack-done");
                    return;
                }

                if (player.InAttack())
                {
                    return;
                }

                LogAnimated("Animated offhand attack done after animator exit: " + state.PrefabName);
                FinishAnimatedOffhand(player, state, true);
            }
        }

        /// <summary>
        /// Checks a queued press again before using it; any failed check drops it instead of
        /// keeping it for a later step.
        /// </summary>
        private static void TryConsumeQueuedOffhandAttack(Player player, OffhandState state, string reason)
        {
            if (player == null || state == null || !state.QueuedAttack)
            {
                return;
            }

            ItemDrop.ItemData leftItem = player.LeftItem;
            string currentPrefab = GetPrefabName(leftItem);

            if (!IsWhitelisted(currentPrefab))
            {
                LogQueue("Queued input cancelled: current left item is not whitelisted. Current=" + currentPrefab);
                ClearQueuedAttack(state);
                return;
            }

            // Tied to the item held when queued, as with the main-to-offhand request.
            if (!string.Equals(currentPrefab, state.QueuedPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                LogQueue("Queued input cancelled: left item changed. Queued=" + state.QueuedPrefabName + ", Current=" + currentPrefab);
                ClearQueuedAttack(state);
                return;
            }

            Attack sourceAttack = leftItem != null ? leftItem.m_shared?.m_attack : null;
            if (sourceAttack == null)
            {
                LogQueue("Queued input cancelled: source attack missing.");
                ClearQueuedAttack(state);
                return;
            }

            // An item that lost its animation cannot chain, and no instant fallback is used here.
            if (string.IsNullOrEmpty(sourceAttack.m_attackAnimation))
            {
                LogQueue("Queued input cancelled: queued item became instant/no animation.");
                ClearQueuedAttack(state);
                return;
            }

            // True allows the InAttack state caused by the player's own offhand attack.
            if (!ValidateAnimated(player, true))
            {
                ClearQueuedAttack(state);
                return;
            }

            LogQueue("Queued input consumed by " + reason + ": " + currentPrefab);

            // Cleared before the start call, so even a failed chain start uses up the press.
            ClearQueuedAttack(state);
            StartChainedAnimatedOffhand(player, leftItem, sourceAttack, currentPrefab, state);
        }

        /// <summary>
        /// Replaces the live offhand attack with a new clone. If the new Start fails the old attack
        /// keeps running. On success the old attack leaves the humanoid's slot, is stopped, and the
        /// new one takes its place, with the trigger counter reset.
        /// </summary>
        private static void StartChainedAnimatedOffhand(
            Player player,
            ItemDrop.ItemData leftItem,
            Attack sourceAttack,
            string prefabName,
            OffhandState state)
        {
            if (player == null || state == null || state.CurrentAttack == null)
            {
                return;
            }

            // The old attack is handed to Start as the previous attack.
            Attack oldCurrent = state.CurrentAttack;
            state.PreviousAttack = oldCurrent;

            // Build and fully Start() the new offhand attack BEFORE detaching the old one.
            Attack nextAttack = sourceAttack.Clone();

            // These refs are not null-checked here. This path is reached only while an offhand
            // attack that already passed those checks is live.
            Rigidbody body = _bodyRef.Invoke(player);
            ZSyncAnimation zanim = _zanimRef.Invoke(player);
            CharacterAnimEvent animEvent = _animEventRef.Invoke(player);
            VisEquipment visEquipment = _visEquipmentRef.Invoke(player);

            // Starts with a time since the last attack of 0.
            if (!nextAttack.Start(player, body, zanim, animEvent, visEquipment, leftItem, state.PreviousAttack, 0f, 0f))
            {
                LogFailThrottled("Chained Attack.Start returned false for " + prefabName + ". Keeping current offhand attack alive.");
                return;
            }

            // The slot is cleared only if it still holds the old attack, and some other attack
            // placed there is left for the next line to overwrite.
            if (ReferenceEquals(_currentAttackRef.Invoke(player), oldCurrent))
            {
                _currentAttackRef.Invoke(player) = null;
                _currentAttackIsSecondaryRef.Invoke(player) = false;
            }

            // Stopped after the new attack is running.
            oldCurrent.Stop();

            // Installing the new attack here makes the game see the player as still attacking.
            _currentAttackRef.Invoke(player) = nextAttack;
            _currentAttackIsSecondaryRef.Invoke(player) = false;
            // Clears any remaining queued press.
            ClearQueuedAttack(state);

            state.CurrentAttack = nextAttack;
            // PreviousAttack intentionally stays equal to oldCurrent here.
            state.Weapon = leftItem;
            state.PrefabName = prefabName;
            state.StartTime = Time.time;
            state.TimeSinceLastAttack = 0f;
            state.AnimatedActive = true;

            // Forces InitializeTriggerCounterIfNeeded to recompute the expected count on this
            // attack's first trigger.
            state.TriggerCounterReady = false;
            state.ExpectedAttackTriggers = 1;
            state.ConsumedAttackTriggers = 0;

            LogAnimated("Animated chained offhand attack started safely: " + prefabName + " anim=" + sourceAttack.m_attackAnimation);
        }

        /// <summary>
        /// Starts a fresh animated offhand attack and returns whether it began. It checks the
        /// character's parts and reload readiness, pins the animation profile to this prefab before
        /// Start so the resolver already reports it, restores the pin on failure, and on success
        /// installs the attack and resets state.
        /// </summary>
        private static bool StartAnimatedOffhand(
            Player player,
            ItemDrop.ItemData leftItem,
            Attack sourceAttack,
            string prefabName,
            OffhandState state,
            bool fromChainOrQueue)
        {
            if (player == null)
            {
                LogFailThrottled("animated failed: player is null");
                return false;
            }

            if (leftItem == null)
            {
                LogFailThrottled("animated failed: leftItem is null");
                return false;
            }

            // Callers may pass null; state is then fetched here.
            if (state == null)
            {
                state = GetState(player);
            }

            // All four parts must exist; any missing one rejects the start before anything is
            // changed.
            Rigidbody body = _bodyRef.Invoke(player);
            ZSyncAnimation zanim = _zanimRef.Invoke(player);
            CharacterAnimEvent animEvent = _animEventRef.Invoke(player);
            VisEquipment visEquipment = _visEquipmentRef.Invoke(player);

            if (body == null)
            {
                LogFailThrottled("animated failed: body is null");
                return false;
            }

            if (zanim == null)
            {
                LogFailThrottled("animated failed: zanim is null");
                return false;
            }

            if (animEvent == null)
            {
                LogFailThrottled("animated failed: animEvent is null");
                return false;
            }

            if (visEquipment == null)
            {
                LogFailThrottled("animated failed: visEquipment is null");
                return false;
            }

            // A clone, so Start can keep per-attack data without changing the item's shared
            // Attack.
            Attack nextAttack = sourceAttack.Clone();

            // A reload attack needs a loaded weapon and no minor action in progress.
            if (nextAttack.m_requiresReload)
            {
                if (!player.IsWeaponLoaded() || player.InMinorAction())
                {
                    LogFailThrottled("animated reload attack rejected because the offhand weapon is not ready: " + prefabName);
                    return false;
                }
            }

            // True passes 0, treating the attack as part of a chain; false passes the time since
            // the last offhand attack.
            float timeSinceLastAttack = fromChainOrQueue ? 0f : state.TimeSinceLastAttack;

            // Saved so a failed Start can put the previous pin back exactly.
            bool previousExternalPinned = state.ExternalProfilePinned;
            string previousExternalPrefab = state.ExternalProfilePrefabName;
            state.ExternalProfilePinned = true;
            state.ExternalProfilePrefabName = prefabName;
            // Refreshed after the pin so the animation system reads the offhand profile before
            // Start runs.
            PlayerAnimationSystem.ForceRefreshPlayer(player);

            if (!nextAttack.Start(player, body, zanim, animEvent, visEquipment, leftItem, state.PreviousAttack, timeSinceLastAttack, 0f))
            {
                // Undo order mirrors the setup: restore the pin, then refresh again.
                state.ExternalProfilePinned = previousExternalPinned;
                state.ExternalProfilePrefabName = previousExternalPrefab;
                PlayerAnimationSystem.ForceRefreshPlayer(player);
                LogFailThrottled("Attack.Start returned false for " + prefabName);
                return false;
            }

            // Installed only after a successful Start, so a failure leaves the humanoid's slot
            // unchanged.
            _currentAttackRef.Invoke(player) = nextAttack;
            _currentAttackIsSecondaryRef.Invoke(player) = false;
            // A successful start uses up both a queued press and a pending main-to-offhand
            // request.
            ClearQueuedAttack(state);
            ClearPendingMainToOffhand(state);

            state.CurrentAttack = nextAttack;
            state.Weapon = leftItem;
            state.PrefabName = prefabName;
            state.StartTime = Time.time;
            state.TimeSinceLastAttack = 0f;
            state.AnimatedActive = true;

            // Forces the expected trigger count to be computed again on the first trigger.
            state.TriggerCounterReady = false;
            state.ExpectedAttackTriggers = 1;
            state.ConsumedAttackTriggers = 0;

            LogAnimated((fromChainOrQueue ? "Animated chained offhand attack started: " : "Animated offhand attack started: ") + prefabName + " anim=" + sourceAttack.m_attackAnimation);

            return true;
        }

        /// <summary>
        /// Stops the attack, then clears state as a normal finish does, keeping it as
        /// PreviousAttack.
        /// </summary>
        private static void StopAnimatedOffhand(Humanoid humanoid, OffhandState state)
        {
            if (state?.CurrentAttack != null)
            {
                state.CurrentAttack.Stop();
            }

            FinishAnimatedOffhand(humanoid, state, true);
        }

        /// <summary>
        /// Clears offhand progress after an attack ends or is stopped. The humanoid's slot is
        /// emptied only if it still holds this attack, and the last prefab is pinned for the
        /// animation profile.
        /// </summary>
        private static void FinishAnimatedOffhand(Humanoid humanoid, OffhandState state, bool keepPreviousAttack)
        {
            if (state == null)
            {
                return;
            }

            EnsureRefs();

            // Read before PrefabName is cleared below, so the pin can use it.
            string lastLivePrefabName = state.PrefabName;

            // Clearing only a matching slot leaves an attack that has since taken over untouched.
            if (humanoid != null && state.CurrentAttack != null && _currentAttackRef.Invoke(humanoid) == state.CurrentAttack)
            {
                _currentAttackRef.Invoke(humanoid) = null;
                _currentAttackIsSecondaryRef.Invoke(humanoid) = false;
            }

            // When true, the finished attack becomes the previous attack for the next Start.
            if (keepPreviousAttack)
            {
                state.PreviousAttack = state.CurrentAttack;
            }

            // With CurrentAttack null, every path that tests for a live offhand attack now treats
            // none as running.
            state.CurrentAttack = null;
            state.Weapon = null;
            state.PrefabName = "";
            // Pin the last live offhand prefab so the offhand animation profile
            // stays active while the animator settles after a stop/timeout.
            if (!string.IsNullOrEmpty(lastLivePrefabName))
            {
                state.ExternalProfilePinned = true;
                state.ExternalProfilePrefabName = lastLivePrefabName;
            }
            // The pending main-to-offhand request is not cleared here, unlike the queued press
            // below.
            state.AnimatedActive = false;
            state.StartTime = 0f;
            state.TimeSinceLastAttack = 0f;

            state.TriggerCounterReady = false;
            state.ExpectedAttackTriggers = 1;
            state.ConsumedAttackTriggers = 0;

            // A queued press does not survive the end of its attack.
            ClearQueuedAttack(state);
        }

        /// <summary>
        /// Resets all three queue fields together, so no prefab name stays behind for a later
        /// match.
        /// </summary>
        private static void ClearQueuedAttack(OffhandState state)
        {
            if (state == null)
            {
                return;
            }

            state.QueuedAttack = false;
            state.QueuedAttackExpireTime = 0f;
            state.QueuedPrefabName = "";
        }

        /// <summary>
        /// False when the player or its animation-event component is missing.
        /// </summary>
        private static bool CanChainOffhand(Player player)
        {
            if (player == null)
            {
                return false;
            }

            EnsureRefs();

            CharacterAnimEvent animEvent = _animEventRef.Invoke(player);
            if (animEvent == null)
            {
                return false;
            }

            // The chain window comes from the animation events.
            return animEvent.CanChain();
        }

        /// <summary>
        /// Checks that an instant attack is allowed. It does not check CanMove or InAttack, so
        /// instant offhand attacks can fire during a main-hand attack.
        /// </summary>
        private static bool ValidateInstant(Player player)
        {
            if (player.IsDead())
            {
                LogFailThrottled("instant: player is dead");
                return false;
            }

            if (player.InDodge())
            {
                LogFailThrottled("instant: player is dodging");
                return false;
            }

            if (player.InMinorAction())
            {
                LogFailThrottled("instant: player in minor action");
                return false;
            }

            if (player.IsStaggering())
            {
                LogFailThrottled("instant: player is staggering");
                return false;
            }

            if (player.IsKnockedBack())
            {
                LogFailThrottled("instant: player is knocked back");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that an animated attack is allowed; the flag decides whether the player's own
        /// live offhand attack may count as being in an attack.
        /// </summary>
        private static bool ValidateAnimated(Player player, bool allowOwnOffhandAttack)
        {
            if (player.IsDead())
            {
                LogFailThrottled("animated: player is dead");
                return false;
            }

            if (!player.CanMove())
            {
                LogFailThrottled("animated: player cannot move");
                return false;
            }

            // With allowOwnOffhandAttack false, any attack rejects, including a live offhand one.
            if (player.InAttack())
            {
                if (!allowOwnOffhandAttack || !IsAnimatedOffhandActive(player))
                {
                    LogFailThrottled("animated: player already in main-hand/foreign attack");
                    return false;
                }
            }

            if (player.InDodge())
            {
                LogFailThrottled("animated: player is dodging");
                return false;
            }

            if (player.InMinorAction())
            {
                LogFailThrottled("animated: player in minor action");
                return false;
            }

            if (player.IsStaggering())
            {
                LogFailThrottled("animated: player is staggering");
                return false;
            }

            if (player.IsKnockedBack())
            {
                LogFailThrottled("animated: player is knocked back");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks stamina, eitr and health before spending any of them, so a failed check costs
        /// nothing. Each check asks for 0.1 more than the cost: a stamina cost of 20 asks
        /// HaveStamina for 20.1.
        /// </summary>
        private static bool ConsumeInstantResources(Player player, Attack attack, ItemDrop.ItemData weapon)
        {
            float staminaRequirement = attack.m_attackStamina;
            // Status effects may change the stamina cost. The same variable is passed as the base
            // and as the result.
            player.GetSEMan()?.ModifyAttackStaminaUsage(staminaRequirement, ref staminaRequirement, true);

            // Each failing check also flashes its HUD bar, if a HUD exists.
            if (staminaRequirement > 0f && !player.HaveStamina(staminaRequirement + 0.1f))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                LogFailThrottled("instant: not enough stamina. Need=" + staminaRequirement.ToString("0.##"));
                return false;
            }

            if (attack.m_attackEitr > 0f && !player.HaveEitr(attack.m_attackEitr + 0.1f))
            {
                Hud.instance?.EitrBarEmptyFlash();
                LogFailThrottled("instant: not enough eitr. Need=" + attack.m_attackEitr.ToString("0.##"));
                return false;
            }

            if (attack.m_attackHealth > 0f && !player.HaveHealth(attack.m_attackHealth + 0.1f))
            {
                Hud.instance?.FlashHealthBar();
                LogFailThrottled("instant: not enough health. Need=" + attack.m_attackHealth.ToString("0.##"));
                return false;
            }

            if (staminaRequirement > 0f)
            {
                player.UseStamina(staminaRequirement);
            }

            if (attack.m_attackEitr > 0f)
            {
                player.UseEitr(attack.m_attackEitr);
            }

            if (attack.m_attackHealth > 0f)
            {
                // Health use is capped at current health minus 1. With 10 health and a cost of 15,
                // 9 is taken.
                player.UseHealth(Mathf.Min(player.GetHealth() - 1f, attack.m_attackHealth));
            }

            return true;
        }

        /// <summary>
        /// Used by the StartAttack prefix and ValidateAnimated; always false in a follower copy.
        /// </summary>
        public static bool IsAnimatedOffhandActive(Humanoid humanoid)
        {
            EnsureSharedSystemInitialized();
            if (!IsSystemOwner())
            {
                return false;
            }
            OffhandState state = GetState(humanoid);
            return state != null && state.AnimatedActive && state.CurrentAttack != null;
        }

        /// <summary>
        /// Resolver given to PlayerAnimationSystem. It returns the live offhand prefab, otherwise a
        /// pin that still matches the held whitelisted item, and otherwise an empty string. Calling
        /// it can clear a stale pin as a side effect.
        /// </summary>
        public static string GetAnimatedOffhandPrefabName(Player player)
        {
            EnsureSharedSystemInitialized();
            if (!IsSystemOwner())
            {
                return "";
            }

            if (player == null)
            {
                return "";
            }

            OffhandState state = GetState(player);
            if (state == null)
            {
                return "";
            }

            // Live offhand attack always wins.
            if (state.AnimatedActive && !string.IsNullOrEmpty(state.PrefabName))
            {
                // Takes priority over any pin.
                return state.PrefabName;
            }

            // Fallback pin: keep the offhand profile alive for the natural animator exit
            // (e.g. after a stop/timeout) until the player swaps off the offhand item.
            string currentPrefab = GetPrefabName(player.LeftItem);
            // The pin holds only while the same whitelisted prefab is still in the left hand,
            // compared without case.
            if (state.ExternalProfilePinned &&
                !string.IsNullOrEmpty(state.ExternalProfilePrefabName) &&
                string.Equals(currentPrefab, state.ExternalProfilePrefabName, StringComparison.OrdinalIgnoreCase) &&
                IsWhitelisted(currentPrefab))
            {
                return state.ExternalProfilePrefabName;
            }

            // Lost ownership: drop the stale pin.
            state.ExternalProfilePinned = false;
            state.ExternalProfilePrefabName = "";
            return "";
        }

        /// <summary>
        /// Removes the pin and refreshes the player's animation at once. The StartAttack prefix
        /// uses it to give the main hand its own profile back.
        /// </summary>
        private static void CancelPinnedExternalProfile(Player player)
        {
            OffhandState state = GetState(player);
            if (state == null)
            {
                return;
            }

            if (!state.ExternalProfilePinned)
            {
                return;
            }

            state.ExternalProfilePinned = false;
            state.ExternalProfilePrefabName = "";
            // Skipped when there was no pin, so no refresh happens without a change.
            PlayerAnimationSystem.ForceRefreshPlayer(player);
            LogBlock("Pinned offhand animation profile cancelled before main-hand StartAttack.");
        }

        /// <summary>
        /// Whitelisted means in either shared set, so prefab names registered by other copies count
        /// too. Lookups ignore case, and empty names are rejected.
        /// </summary>
        private static bool IsWhitelisted(string prefabName)
        {
            EnsureSharedSystemInitialized();
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            // Reads the shared sets, not the local ones, so names from every copy are included.
            return
                GetSharedMainHandBlockPrefabs().Contains(prefabName) ||
                GetSharedOffHandBlockPrefabs().Contains(prefabName);
        }

        /// <summary>
        /// Decides whether GetCurrentBlocker switches to the right hand.
        /// </summary>
        private static bool UsesMainHandBlock(string prefabName)
        {
            EnsureSharedSystemInitialized();
            return !string.IsNullOrEmpty(prefabName) && GetSharedMainHandBlockPrefabs().Contains(prefabName);
        }

        /// <summary>
        /// Reads only the shared offhand-block set.
        /// </summary>
        private static bool UsesOffHandBlock(string prefabName)
        {
            EnsureSharedSystemInitialized();
            return !string.IsNullOrEmpty(prefabName) && GetSharedOffHandBlockPrefabs().Contains(prefabName);
        }

        /// <summary>
        /// The tooltip rule is the whitelist itself.
        /// </summary>
        private static bool ShouldShowWeaponTooltip(string prefabName)
        {
            return IsWhitelisted(prefabName);
        }

        /// <summary>
        /// Describes where blocking comes from for the held offhand item, and logs only when that
        /// description changes.
        /// </summary>
        private static void LogResolvedBlockSource(Player player)
        {
            if (player == null || Player.m_localPlayer != player)
            {
                return;
            }

            string offhand = GetPrefabName(player.LeftItem);
            if (!IsWhitelisted(offhand))
            {
                _lastBlockSourceSignature = "";
                return;
            }

            string mode;
            string blocker;

            if (UsesMainHandBlock(offhand))
            {
                ItemDrop.ItemData mainHand = player.RightItem;
                if (mainHand != null)
                {
                    mode = "MainHand";
                    blocker = GetPrefabName(mainHand);
                }
                else if (player.m_unarmedWeapon != null)
                {
                    mode = "MainHandFallbackToUnarmed";
                    blocker = GetPrefabName(player.m_unarmedWeapon.m_itemData);
                    if (string.IsNullOrEmpty(blocker))
                    {
                        blocker = "Unarmed";
                    }
                }
                else
                {
                    mode = "MainHandFallbackToUnarmedMissing";
                    blocker = "None";
                }
            }
            else
            {
                mode = "OffHand";
                blocker = offhand;
            }

            // The signature joins item, mode and blocker, and a repeat of the last signature is
            // not logged again.
            string signature = offhand + "|" + mode + "|" + blocker;

            // Compared without case, like the prefab names.
            if (string.Equals(signature, _lastBlockSourceSignature, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastBlockSourceSignature = signature;

            LogBlock(
                "Block source configured" +
                " | attackingOffhand=" + offhand +
                " | mode=" + mode +
                " | blocker=" + blocker);
        }

        /// <summary>
        /// True when any of the listed game screens, menus, the console or text input is open.
        /// </summary>
        private static bool IsUiBlockingInput()
        {
            return
                InventoryGui.IsVisible() ||
                Menu.IsVisible() ||
                TextInput.IsVisible() ||
                Minimap.IsOpen() ||
                StoreGui.IsVisible() ||
                Hud.IsPieceSelectionVisible() ||
                Hud.InRadial() ||
                Console.IsVisible();
        }

        /// <summary>
        /// Prefers the drop prefab's object name, then the shared item name, and returns an empty
        /// string for a null item. The result is cleaned before it is compared with the registries.
        /// </summary>
        private static string GetPrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "";
            }

            // The drop prefab name is the one that matches the registered names.
            if (item.m_dropPrefab != null)
            {
                return CleanPrefabName(item.m_dropPrefab.name);
            }

            // Falls back to the shared display name, or an empty string when that is missing too.
            return CleanPrefabName(item.m_shared?.m_name ?? "");
        }

        /// <summary>
        /// Cuts the name at the first '(' or space, so "OffhandCrossbowMountain_DO(Clone)" becomes
        /// "OffhandCrossbowMountain_DO"; a name without either is returned whole.
        /// </summary>
        private static string CleanPrefabName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            // A name that starts with one of these characters becomes empty and so never matches
            // the whitelist.
            int index = raw.IndexOfAny(new char[] { '(', ' ' });
            return index < 0 ? raw : raw.Substring(0, index);
        }

        private static void LogEquippedOffhand(Player player, string leftPrefabName)
        {
        }
    }
}
