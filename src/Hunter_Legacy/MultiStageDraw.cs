using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class MultiStageDraw
    {
        private const string SystemPrefix = "HL";
        private const string LogPrefix = "[HL:MultiStageDraw]";

        private const float FullDrawEpsilon = 0.0001f;

        private const float BowCrosshairScaleOpen = 1f;
        private const float BowCrosshairScaleClosed = 0.15f;

        private enum EffectAnchor
        {
            CharacterCenter,
            CharacterFeet,
            RightHand,
            LeftHand,
            Crosshair
        }

        private static readonly MultiStageDrawDef[] Definitions = new MultiStageDrawDef[]
        {
            new MultiStageDrawDef(
                "BowGoldenStrider_DO",
                "BowSapphireFalcon_DO",
                "BowAshenExile_DO",
                "BowEvoCoreAshlandsBlood_DO"
            )
            .SetMultipliers(1f, 2f, 3f)
            .SetStage1Effect("fx_bow_heavy_stage_1_DO", EffectAnchor.Crosshair, 5f)
            .SetStage2Effect("fx_bow_heavy_stage_2_DO", EffectAnchor.Crosshair, 5f)
            .SetStage3Effect("fx_bow_heavy_stage_3_DO", EffectAnchor.Crosshair, 5f)
        };

        private static readonly Dictionary<string, MultiStageDrawDef> s_definitions =
            new Dictionary<string, MultiStageDrawDef>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Sprite> s_crosshairSprites =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static bool s_refsReady;
        private static AccessTools.FieldRef<Humanoid, float> s_attackDrawTimeRef;

        private static readonly Dictionary<int, PlayerState> s_playerStates =
            new Dictionary<int, PlayerState>();

        private static readonly Dictionary<Attack, ShotContext> s_attackContexts =
            new Dictionary<Attack, ShotContext>();

        [ThreadStatic]
        private static ShotContext s_preparingAttackStart;

        [ThreadStatic]
        private static ShotContext s_activeProjectileBurst;

        private static bool s_hudSpriteOverridden;
        private static Hud s_hudSpriteOwner;
        private static Sprite s_previousHudOverrideSprite;

        static MultiStageDraw()
        {
            BuildDefinitionLookup();
            EnsureRefs();
        }

        private static void BuildDefinitionLookup()
        {
            s_definitions.Clear();

            for (int i = 0; i < Definitions.Length; i++)
            {
                MultiStageDrawDef def = Definitions[i];
                if (def == null || def.PrefabNames == null)
                    continue;

                for (int j = 0; j < def.PrefabNames.Length; j++)
                {
                    string prefabName = def.PrefabNames[j];
                    if (string.IsNullOrWhiteSpace(prefabName))
                        continue;

                    if (s_definitions.ContainsKey(prefabName))
                    {
                        LogValidation("Duplicate definition ignored | prefab=" + prefabName);
                        continue;
                    }

                    s_definitions.Add(prefabName, def);
                }
            }

            LogValidation("Definitions initialized | count=" + s_definitions.Count.ToString());
        }

        private static void EnsureRefs()
        {
            if (s_refsReady)
                return;

            s_refsReady = true;

            s_attackDrawTimeRef = AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");

            LogValidation("Reflection refs initialized.");
        }

        public static void RegisterCrosshairSprite(string key, Sprite sprite)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            if (sprite == null)
            {
                s_crosshairSprites.Remove(key);
                return;
            }

            s_crosshairSprites[key] = sprite;

            LogHud("Crosshair sprite registered | key=" + key + " | sprite=" + sprite.name);
        }

        private static PlayerState GetPlayerState(Player player)
        {
            if (player == null)
                return null;

            int id = player.GetInstanceID();

            if (!s_playerStates.TryGetValue(id, out PlayerState state))
            {
                state = new PlayerState();
                s_playerStates[id] = state;
            }

            return state;
        }

        private static void RemovePlayerState(Player player)
        {
            if (player == null)
                return;

            int id = player.GetInstanceID();
            s_playerStates.Remove(id);

            List<Attack> removeList = null;

            foreach (KeyValuePair<Attack, ShotContext> pair in s_attackContexts)
            {
                ShotContext context = pair.Value;
                if (context == null || context.Player != player)
                    continue;

                if (removeList == null)
                    removeList = new List<Attack>();

                removeList.Add(pair.Key);
            }

            if (removeList != null)
            {
                for (int i = 0; i < removeList.Count; i++)
                {
                    s_attackContexts.Remove(removeList[i]);
                }
            }
        }

        private static string GetPrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
                return "";

            if (item.m_dropPrefab != null)
                return CleanPrefabName(item.m_dropPrefab.name);

            return "";
        }

        private static string CleanPrefabName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "";

            return raw.Replace("(Clone)", "").Trim();
        }

        private static bool TryGetDefinition(ItemDrop.ItemData weapon, out MultiStageDrawDef def, out string prefabName)
        {
            def = null;
            prefabName = GetPrefabName(weapon);

            if (string.IsNullOrEmpty(prefabName))
                return false;

            return s_definitions.TryGetValue(prefabName, out def);
        }

        private static bool IsValidMultiStageWeapon(ItemDrop.ItemData weapon, MultiStageDrawDef def)
        {
            if (weapon == null || def == null)
                return false;

            Attack attack = weapon.m_shared?.m_attack;
            if (attack == null)
                return false;

            if (!attack.m_bowDraw)
                return false;

            return true;
        }

        private static float GetVanillaFullDrawDuration(Player player, ItemDrop.ItemData weapon)
        {
            if (player == null || weapon == null)
                return 0f;

            Attack attack = weapon.m_shared?.m_attack;
            if (attack == null || !attack.m_bowDraw)
                return 0f;

            float skillFactor = player.GetSkillFactor(weapon.m_shared.m_skillType);
            float duration = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skillFactor);

            return Mathf.Max(0f, duration);
        }

        private static float GetRawProgress(Player player, ItemDrop.ItemData weapon)
        {
            if (player == null || weapon == null)
                return 0f;

            EnsureRefs();

            float drawTime = s_attackDrawTimeRef(player);
            if (drawTime <= 0f)
                return 0f;

            float fullDraw = GetVanillaFullDrawDuration(player, weapon);
            if (fullDraw <= 0f)
                return 3f;

            return Mathf.Max(0f, drawTime / fullDraw);
        }

        private static int GetStage(float rawProgress)
        {
            if (rawProgress < 1f)
                return 1;

            if (rawProgress < 2f)
                return 2;

            return 3;
        }

        private static float GetStageProgress(float rawProgress)
        {
            if (rawProgress < 1f)
                return Mathf.Clamp01(rawProgress);

            if (rawProgress < 2f)
                return Mathf.Clamp01(rawProgress - 1f);

            return Mathf.Clamp01(rawProgress - 2f);
        }

        private static float EvaluateDamageMultiplier(MultiStageDrawDef def, float rawProgress)
        {
            if (def == null)
                return 1f;

            if (rawProgress <= 1f + FullDrawEpsilon)
                return 1f;

            if (rawProgress < 2f)
            {
                float t = Mathf.Clamp01(rawProgress - 1f);
                return Mathf.Lerp(def.Stage1Multiplier, def.Stage2Multiplier, t);
            }

            if (rawProgress < 3f)
            {
                float t = Mathf.Clamp01(rawProgress - 2f);
                return Mathf.Lerp(def.Stage2Multiplier, def.Stage3Multiplier, t);
            }

            return def.Stage3Multiplier;
        }

        private static void UpdateDrawState(Player player, ItemDrop.ItemData weapon)
        {
            if (player == null)
                return;

            PlayerState state = GetPlayerState(player);
            if (state == null)
                return;

            if (!TryGetDefinition(weapon, out MultiStageDrawDef def, out string prefabName))
            {
                ResetPlayerDrawState(player, state, "weapon-not-defined");
                return;
            }

            if (!IsValidMultiStageWeapon(weapon, def))
            {
                ResetPlayerDrawState(player, state, "invalid-bow-draw-definition");
                return;
            }

            float raw = GetRawProgress(player, weapon);
            if (raw <= 0f)
            {
                ResetPlayerDrawState(player, state, "draw-ended");
                return;
            }

            if (!state.Drawing || !string.Equals(state.PrefabName, prefabName, StringComparison.OrdinalIgnoreCase))
            {
                state.Begin(prefabName);
                LogDraw("Draw started | player=" + SafePlayerName(player) + " | prefab=" + prefabName);
            }

            float previousRaw = state.PreviousRawProgress;

            if (!state.Stage1EffectTriggered && previousRaw < 1f && raw >= 1f)
            {
                state.Stage1EffectTriggered = true;
                LogStage("Stage 1 complete | player=" + SafePlayerName(player) + " | prefab=" + prefabName + " | multiplier=x" + def.Stage1Multiplier.ToString("0.###"));
                SpawnStageEffect(player, def.Stage1CompleteEffect, prefabName, 1);
            }

            if (!state.Stage2EffectTriggered && previousRaw < 2f && raw >= 2f)
            {
                state.Stage2EffectTriggered = true;
                LogStage("Stage 2 complete | player=" + SafePlayerName(player) + " | prefab=" + prefabName + " | multiplier=x" + def.Stage2Multiplier.ToString("0.###"));
                SpawnStageEffect(player, def.Stage2CompleteEffect, prefabName, 2);
            }

            if (!state.Stage3EffectTriggered && previousRaw < 3f && raw >= 3f)
            {
                state.Stage3EffectTriggered = true;
                LogStage("Stage 3 FULL | player=" + SafePlayerName(player) + " | prefab=" + prefabName + " | multiplier=x" + def.Stage3Multiplier.ToString("0.###"));
                SpawnStageEffect(player, def.Stage3FullEffect, prefabName, 3);
            }

            state.PreviousRawProgress = raw;
        }

        private static void ResetPlayerDrawState(Player player, PlayerState state, string reason)
        {
            if (state == null || !state.Drawing)
                return;

            string oldPrefab = state.PrefabName;
            state.Reset();

            if (Player.m_localPlayer == player)
                RestoreHudSprite();

            LogReset(
                "Draw state reset | player=" + SafePlayerName(player) +
                " | prefab=" + oldPrefab +
                " | reason=" + reason
            );
        }

        private static void SpawnStageEffect(Player player, StageEffectDef effect, string weaponPrefabName, int stage)
        {
            if (player == null || effect == null || string.IsNullOrEmpty(effect.PrefabName))
                return;

            if (ZNetScene.instance == null)
            {
                LogEffects("FX spawn skipped: ZNetScene.instance is null | fx=" + effect.PrefabName);
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(effect.PrefabName);
            if (prefab == null)
            {
                LogEffects("FX prefab not found | fx=" + effect.PrefabName + " | weapon=" + weaponPrefabName + " | stage=" + stage);
                return;
            }

            GetEffectTransform(player, effect, out Vector3 pos, out Quaternion rot);

            UnityEngine.Object.Instantiate(prefab, pos, rot);

            LogEffects(
                "FX spawned | fx=" + effect.PrefabName +
                " | weapon=" + weaponPrefabName +
                " | stage=" + stage +
                " | anchor=" + effect.Anchor
            );
        }

        private static void GetEffectTransform(Humanoid character, StageEffectDef effect, out Vector3 position, out Quaternion rotation)
        {
            position = character.transform.position;
            rotation = character.transform.rotation;

            if (effect == null)
                return;

            EffectAnchor anchor = effect.Anchor;

            VisEquipment visEquipment = character.GetComponent<VisEquipment>();

            if (anchor == EffectAnchor.RightHand && visEquipment != null && visEquipment.m_rightHand != null)
            {
                position = visEquipment.m_rightHand.position;
                rotation = visEquipment.m_rightHand.rotation;
                return;
            }

            if (anchor == EffectAnchor.LeftHand && visEquipment != null && visEquipment.m_leftHand != null)
            {
                position = visEquipment.m_leftHand.position;
                rotation = visEquipment.m_leftHand.rotation;
                return;
            }

            if (anchor == EffectAnchor.Crosshair)
            {
                Camera cam = Utils.GetMainCamera();
                if (cam != null)
                {
                    Vector3 screenCenter = new Vector3(cam.pixelWidth * 0.5f, cam.pixelHeight * 0.5f, 0f);
                    Ray ray = cam.ScreenPointToRay(screenCenter);

                    position = ray.origin + ray.direction * effect.ForwardDistance;
                    rotation = Quaternion.LookRotation(ray.direction);
                    return;
                }
            }

            if (anchor == EffectAnchor.CharacterCenter)
            {
                position = character.GetCenterPoint();
                rotation = character.transform.rotation;
                return;
            }

            if (anchor == EffectAnchor.CharacterFeet)
            {
                position = character.transform.position;
                rotation = character.transform.rotation;
                return;
            }
        }

        private static ShotContext BuildReleasedShotContext(Player player)
        {
            if (player == null)
                return null;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();

            if (!TryGetDefinition(weapon, out MultiStageDrawDef def, out string prefabName))
                return null;

            if (!IsValidMultiStageWeapon(weapon, def))
                return null;

            float raw = GetRawProgress(player, weapon);

            if (raw <= 1f + FullDrawEpsilon)
                return null;

            float multiplier = EvaluateDamageMultiplier(def, raw);

            return new ShotContext
            {
                Player = player,
                Weapon = weapon,
                PrefabName = prefabName,
                RawProgress = raw,
                DamageMultiplier = multiplier
            };
        }

        private static void UpdateMultiStageHud(Hud hud, Player player)
        {
            if (hud == null || player == null)
            {
                RestoreHudSprite();
                return;
            }

            if (player != Player.m_localPlayer)
            {
                RestoreHudSprite();
                return;
            }

            if (hud.m_crosshairBow == null)
            {
                RestoreHudSprite();
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();

            if (!TryGetDefinition(weapon, out MultiStageDrawDef def, out string prefabName))
            {
                RestoreHudSprite();
                return;
            }

            if (!IsValidMultiStageWeapon(weapon, def))
            {
                RestoreHudSprite();
                return;
            }

            float raw = GetRawProgress(player, weapon);

            if (raw < 1f)
            {
                RestoreHudSprite();
                return;
            }

            int stage = GetStage(raw);
            float stageProgress = GetStageProgress(raw);

            StageHudDef hudDef = null;
            if (stage == 2)
                hudDef = def.Stage2Hud;
            else
                hudDef = def.Stage3Hud;

            if (hudDef == null || hudDef.UseVanilla)
            {
                RestoreHudSprite();
                return;
            }

            float scale = Mathf.Lerp(BowCrosshairScaleOpen, BowCrosshairScaleClosed, stageProgress);

            hud.m_crosshairBow.gameObject.SetActive(true);

            hud.m_crosshairBow.transform.localScale = new Vector3(scale, scale, scale);

            hud.m_crosshairBow.color = Color.Lerp(
                hudDef.StartColor,
                hudDef.FullColor,
                stageProgress
            );

            ApplyHudSprite(hud, hudDef.SpriteKey);
        }

        private static void ApplyHudSprite(Hud hud, string spriteKey)
        {
            if (hud == null || hud.m_crosshairBow == null)
                return;

            Sprite sprite;
            if (string.IsNullOrEmpty(spriteKey) ||
                !s_crosshairSprites.TryGetValue(spriteKey, out sprite) ||
                sprite == null)
            {
                RestoreHudSprite();
                return;
            }

            if (!s_hudSpriteOverridden)
            {
                s_hudSpriteOverridden = true;
                s_hudSpriteOwner = hud;
                s_previousHudOverrideSprite = hud.m_crosshairBow.overrideSprite;
            }

            hud.m_crosshairBow.overrideSprite = sprite;
        }

        private static void RestoreHudSprite()
        {
            if (!s_hudSpriteOverridden)
                return;

            if (s_hudSpriteOwner != null && s_hudSpriteOwner.m_crosshairBow != null)
            {
                s_hudSpriteOwner.m_crosshairBow.overrideSprite = s_previousHudOverrideSprite;
            }

            s_hudSpriteOverridden = false;
            s_hudSpriteOwner = null;
            s_previousHudOverrideSprite = null;

            LogHud("Crosshair sprite restored.");
        }

        private static string SafePlayerName(Player player)
        {
            if (player == null)
                return "NULL";

            try
            {
                return player.GetPlayerName();
            }
            catch
            {
                return player.name;
            }
        }

        private static void LogValidation(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [VALIDATION] " + message);
#endif
        }

        private static void LogDraw(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [DRAW] " + message);
#endif
        }

        private static void LogStage(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [STAGE] " + message);
#endif
        }

        private static void LogEffects(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [FX] " + message);
#endif
        }

        private static void LogDamage(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [DAMAGE] " + message);
#endif
        }

        private static void LogHud(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [HUD] " + message);
#endif
        }

        private static void LogReset(string message)
        {
#if DEVLOG
            Debug.LogWarning(LogPrefix + " [RESET] " + message);
#endif
        }

        private static class DevLog
        {
            public const bool Enabled = false;

            public const bool Validation = true;
            public const bool Draw = true;
            public const bool Stage = true;
            public const bool Effects = true;
            public const bool Damage = true;
            public const bool Hud = true;
            public const bool Reset = true;
        }

        private sealed class MultiStageDrawDef
        {
            public string[] PrefabNames;

            public float Stage1Multiplier = 1f;
            public float Stage2Multiplier = 2f;
            public float Stage3Multiplier = 3f;

            public StageEffectDef Stage1CompleteEffect = new StageEffectDef();
            public StageEffectDef Stage2CompleteEffect = new StageEffectDef();
            public StageEffectDef Stage3FullEffect = new StageEffectDef();

            public StageHudDef Stage1Hud = new StageHudDef
            {
                UseVanilla = true
            };

            public StageHudDef Stage2Hud = new StageHudDef
            {
                UseVanilla = false,
                StartColor = new Color(1.0f, 0.92f, 0.45f, 0.35f),
                FullColor = Color.yellow
            };

            public StageHudDef Stage3Hud = new StageHudDef
            {
                UseVanilla = false,
                StartColor = new Color(1.0f, 0.72f, 0.20f, 0.45f),
                FullColor = new Color(1.0f, 0.45f, 0.05f, 1.0f)
            };

            public MultiStageDrawDef(params string[] prefabNames)
            {
                PrefabNames = prefabNames ?? Array.Empty<string>();
            }

            public MultiStageDrawDef SetMultipliers(float stage1, float stage2, float stage3)
            {
                Stage1Multiplier = Mathf.Max(0f, stage1);
                Stage2Multiplier = Mathf.Max(0f, stage2);
                Stage3Multiplier = Mathf.Max(0f, stage3);
                return this;
            }

            public MultiStageDrawDef SetStage1Effect(string prefabName, EffectAnchor anchor = EffectAnchor.LeftHand, float forwardDistance = 1f)
            {
                Stage1CompleteEffect = new StageEffectDef(prefabName, anchor, forwardDistance);
                return this;
            }

            public MultiStageDrawDef SetStage2Effect(string prefabName, EffectAnchor anchor = EffectAnchor.LeftHand, float forwardDistance = 1f)
            {
                Stage2CompleteEffect = new StageEffectDef(prefabName, anchor, forwardDistance);
                return this;
            }

            public MultiStageDrawDef SetStage3Effect(string prefabName, EffectAnchor anchor = EffectAnchor.LeftHand, float forwardDistance = 1f)
            {
                Stage3FullEffect = new StageEffectDef(prefabName, anchor, forwardDistance);
                return this;
            }

            public MultiStageDrawDef SetStage2Hud(Color startColor, Color fullColor, string spriteKey = "")
            {
                Stage2Hud = new StageHudDef(false, startColor, fullColor, spriteKey);
                return this;
            }

            public MultiStageDrawDef SetStage3Hud(Color startColor, Color fullColor, string spriteKey = "")
            {
                Stage3Hud = new StageHudDef(false, startColor, fullColor, spriteKey);
                return this;
            }
        }

        private sealed class StageEffectDef
        {
            public string PrefabName = "";
            public EffectAnchor Anchor = EffectAnchor.LeftHand;
            public float ForwardDistance = 1f;

            public StageEffectDef()
            {
            }

            public StageEffectDef(string prefabName, EffectAnchor anchor, float forwardDistance = 1f)
            {
                PrefabName = prefabName ?? "";
                Anchor = anchor;
                ForwardDistance = Mathf.Max(0f, forwardDistance);
            }
        }

        private sealed class StageHudDef
        {
            public bool UseVanilla = false;
            public Color StartColor = Color.yellow;
            public Color FullColor = Color.yellow;
            public string SpriteKey = "";

            public StageHudDef()
            {
            }

            public StageHudDef(bool useVanilla, Color startColor, Color fullColor, string spriteKey = "")
            {
                UseVanilla = useVanilla;
                StartColor = startColor;
                FullColor = fullColor;
                SpriteKey = spriteKey ?? "";
            }
        }

        private sealed class PlayerState
        {
            public string PrefabName = "";
            public bool Drawing;
            public float PreviousRawProgress;

            public bool Stage1EffectTriggered;
            public bool Stage2EffectTriggered;
            public bool Stage3EffectTriggered;

            public void Begin(string prefabName)
            {
                PrefabName = prefabName ?? "";
                Drawing = true;
                PreviousRawProgress = 0f;

                Stage1EffectTriggered = false;
                Stage2EffectTriggered = false;
                Stage3EffectTriggered = false;
            }

            public void Reset()
            {
                PrefabName = "";
                Drawing = false;
                PreviousRawProgress = 0f;

                Stage1EffectTriggered = false;
                Stage2EffectTriggered = false;
                Stage3EffectTriggered = false;
            }
        }

        private sealed class ShotContext
        {
            public Player Player;
            public ItemDrop.ItemData Weapon;
            public string PrefabName = "";
            public float RawProgress = 1f;
            public float DamageMultiplier = 1f;
        }

        [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
        private static class Player_UpdateAttackBowDraw_MultiStageDraw_Patch
        {
            static void Postfix(Player __instance, ItemDrop.ItemData weapon, float dt)
            {
                try
                {
                    if (__instance == null)
                        return;

                    UpdateDrawState(__instance, weapon);
                }
                catch (Exception)
                {
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static class Humanoid_StartAttack_MultiStageDraw_Patch
        {
            static void Prefix(Humanoid __instance, bool secondaryAttack)
            {
                s_preparingAttackStart = null;

                try
                {
                    if (secondaryAttack)
                        return;

                    Player player = __instance as Player;
                    if (player == null)
                        return;

                    ShotContext context = BuildReleasedShotContext(player);
                    if (context == null)
                        return;

                    s_preparingAttackStart = context;

                    LogDamage(
                        "Heavy bow release prepared | player=" + SafePlayerName(player) +
                        " | prefab=" + context.PrefabName +
                        " | raw=" + context.RawProgress.ToString("0.###") +
                        " | multiplier=x" + context.DamageMultiplier.ToString("0.###")
                    );
                }
                catch (Exception)
                {
                    s_preparingAttackStart = null;
                }
            }

            static void Postfix()
            {
                s_preparingAttackStart = null;
            }
        }

        [HarmonyPatch(typeof(Attack), "Start", new Type[]
        {
            typeof(Humanoid),
            typeof(Rigidbody),
            typeof(ZSyncAnimation),
            typeof(CharacterAnimEvent),
            typeof(VisEquipment),
            typeof(ItemDrop.ItemData),
            typeof(Attack),
            typeof(float),
            typeof(float)
        })]
        private static class Attack_Start_MultiStageDraw_Patch
        {
            static void Postfix(
                Attack __instance,
                Humanoid character,
                ItemDrop.ItemData weapon,
                bool __result
            )
            {
                try
                {
                    if (!__result || __instance == null || character == null || weapon == null)
                        return;

                    ShotContext context = s_preparingAttackStart;
                    if (context == null)
                        return;

                    if (context.Player != character)
                        return;

                    if (!ReferenceEquals(context.Weapon, weapon))
                        return;

                    if (!__instance.m_bowDraw)
                        return;

                    s_attackContexts[__instance] = context;

                    LogDamage(
                        "Attack context bound | prefab=" + context.PrefabName +
                        " | multiplier=x" + context.DamageMultiplier.ToString("0.###")
                    );
                }
                catch (Exception)
                {
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Attack_FireProjectileBurst_MultiStageDraw_Patch
        {
            static void Prefix(Attack __instance)
            {
                s_activeProjectileBurst = null;

                if (__instance == null)
                    return;

                if (s_attackContexts.TryGetValue(__instance, out ShotContext context))
                {
                    s_activeProjectileBurst = context;
                }
            }

            static void Postfix()
            {
                s_activeProjectileBurst = null;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        private static class SEMan_ModifyAttack_MultiStageDraw_Patch
        {
            static void Postfix(Skills.SkillType skill, ref HitData hitData)
            {
                try
                {
                    ShotContext context = s_activeProjectileBurst;
                    if (context == null || hitData == null)
                        return;

                    Player player = hitData.GetAttacker() as Player;
                    if (player == null || player != context.Player)
                        return;

                    float multiplier = Mathf.Max(0f, context.DamageMultiplier);
                    if (Mathf.Abs(multiplier - 1f) < 0.001f)
                        return;

                    hitData.m_damage.Modify(multiplier);

                    LogDamage(
                        "Final projectile damage scaled | player=" + SafePlayerName(player) +
                        " | prefab=" + context.PrefabName +
                        " | raw=" + context.RawProgress.ToString("0.###") +
                        " | multiplier=x" + multiplier.ToString("0.###")
                    );
                }
                catch (Exception)
                {
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "Stop")]
        private static class Attack_Stop_MultiStageDraw_Patch
        {
            static void Postfix(Attack __instance)
            {
                if (__instance == null)
                    return;

                s_attackContexts.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class Hud_UpdateCrosshair_MultiStageDraw_Patch
        {
            static void Postfix(Hud __instance, Player player, float bowDrawPercentage)
            {
                try
                {
                    UpdateMultiStageHud(__instance, player);
                }
                catch (Exception)
                {
                    RestoreHudSprite();
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_MultiStageDraw_Patch
        {
            static void Prefix(Player __instance)
            {
                try
                {
                    if (__instance == null)
                        return;

                    if (Player.m_localPlayer == __instance)
                        RestoreHudSprite();

                    RemovePlayerState(__instance);
                }
                catch
                {
                }
            }
        }
    }
}
