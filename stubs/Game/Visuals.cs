// Stand-in of the host game's character visuals, animation sync and effects (assembly_valheim):
// VisEquipment attaches item prefabs' visuals to the hands and body and shares them through the
// character's ZDO; ZSyncAnimation and CharacterAnimEvent drive the animator; EffectList spawns
// effect prefabs; weapon trails and the sound parts hold their state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer? m_bodyModel;
    public Transform? m_leftHand;
    public Transform? m_rightHand;
    public bool m_isArmorStand;

    public ZNetView m_nview = null!;
    public LODGroup? m_lodGroup;

    public string m_leftItem = "", m_rightItem = "", m_chestItem = "", m_legItem = "", m_shoulderItem = "", m_utilityItem = "", m_trinketItem = "";
    public int m_leftItemVariant;
    public int m_currentLeftItemHash, m_currentRightItemHash, m_currentChestItemHash, m_currentLegItemHash,
        m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentTrinketItemHash;
    public GameObject? m_leftItemInstance;
    public GameObject? m_rightItemInstance;
    public List<GameObject>? m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances, m_trinketItemInstances;
    public bool m_useAllTrails;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>()!;
        m_lodGroup = GetComponentInChildren<LODGroup>();
    }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name;
        m_leftItemVariant = variant;
        m_nview?.GetZDO()?.Set("LeftItem", Hash(name));
        UpdateEquipmentVisuals();
    }

    public void SetRightItem(string name) { m_rightItem = name; m_nview?.GetZDO()?.Set("RightItem", Hash(name)); UpdateEquipmentVisuals(); }
    public void SetChestItem(string name) { m_chestItem = name; m_nview?.GetZDO()?.Set("ChestItem", Hash(name)); UpdateEquipmentVisuals(); }
    public void SetLegItem(string name) { m_legItem = name; m_nview?.GetZDO()?.Set("LegItem", Hash(name)); UpdateEquipmentVisuals(); }
    /// <summary>
    /// No helmet name is stored and no helmet visual is attached in this stub, unlike the game,
    /// which shows the helmet on the character.
    /// </summary>
    public void SetHelmetItem(string name) { m_nview?.GetZDO()?.Set("HelmetItem", Hash(name)); UpdateEquipmentVisuals(); }
    /// <summary>
    /// The variant is ignored here, so shoulder items always attach as variant 0, while the game
    /// keeps it for the item's style.
    /// </summary>
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name; m_nview?.GetZDO()?.Set("ShoulderItem", Hash(name)); UpdateEquipmentVisuals(); }
    public void SetUtilityItem(string name) { m_utilityItem = name; m_nview?.GetZDO()?.Set("UtilityItem", Hash(name)); UpdateEquipmentVisuals(); }
    public void SetTrinketItem(string name) { m_trinketItem = name; m_nview?.GetZDO()?.Set("TrinketItem", Hash(name)); UpdateEquipmentVisuals(); }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    /// <summary>Attaches what each slot now names; a slot whose item changed gets its visual anew.</summary>
    public void UpdateEquipmentVisuals()
    {
        bool changed = SetLeftHandEquipped(Hash(m_leftItem), m_leftItemVariant);
        changed |= SetRightHandEquipped(Hash(m_rightItem));
        changed |= SetArmor(ref m_currentChestItemHash, Hash(m_chestItem), ref m_chestItemInstances);
        changed |= SetArmor(ref m_currentLegItemHash, Hash(m_legItem), ref m_legItemInstances);
        changed |= SetArmor(ref m_currentShoulderItemHash, Hash(m_shoulderItem), ref m_shoulderItemInstances);
        changed |= SetArmor(ref m_currentUtilityItemHash, Hash(m_utilityItem), ref m_utilityItemInstances);
        changed |= SetArmor(ref m_currentTrinketItemHash, Hash(m_trinketItem), ref m_trinketItemInstances);
        if (changed) UpdateLodgroup();
    }

    private bool SetArmor(ref int current, int hash, ref List<GameObject>? instances)
    {
        if (current == hash) return false;
        if (instances != null) foreach (GameObject go in instances) Destroy(go);
        instances = hash != 0 ? AttachArmor(hash, 0, 0) : null;
        current = hash;
        return true;
    }

    public bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash) return false;
        if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
        m_leftItemInstance = hash != 0 && m_leftHand != null ? AttachItem(hash, variant, m_leftHand) : null;
        m_currentLeftItemHash = hash;
        return true;
    }

    public bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = hash != 0 && m_rightHand != null ? AttachItem(hash, 0, m_rightHand) : null;
        m_currentRightItemHash = hash;
        return true;
    }

    /// <summary>Instantiates the item prefab's "attach" child under the joint.</summary>
    public GameObject? AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        // The variant and both flags are ignored in this stub, while the game uses the variant for
        // the item's style and can run equip effects on attach.
        GameObject? prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
        Transform? attach = prefab?.transform.Find("attach");
        if (attach == null) return null;
        GameObject instance = Instantiate(attach.gameObject, joint);
        instance.transform.localPosition = attach.localPosition;
        return instance;
    }

    /// <summary>Instantiates the item prefab's "attach_skin" children onto the body.</summary>
    public List<GameObject> AttachArmor(int itemHash, int variant, int rightHandItemHash = -1)
    {
        var instances = new List<GameObject>();
        GameObject? prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
        if (prefab == null) return instances;
        // Children are only parented to the body here and the variant is ignored, while the game
        // also binds skinned armor to the body model's bones so it follows the character's
        // animation.
        foreach (Transform child in prefab.transform)
            if (child.name.StartsWith("attach", StringComparison.Ordinal))
                instances.Add(Instantiate(child.gameObject, m_bodyModel != null ? m_bodyModel.transform : transform));
        return instances;
    }

    public void UpdateLodgroup() => m_lodGroup?.RecalculateBounds();

    /// <summary>Turns the right-hand item's weapon trails on or off (every trail of the character with m_useAllTrails).</summary>
    public void SetWeaponTrails(bool enabled)
    {
        GameObject? owner = m_useAllTrails ? gameObject : m_rightItemInstance;
        if (owner != null)
            foreach (MeleeWeaponTrail trail in owner.GetComponentsInChildren<MeleeWeaponTrail>())
                trail.Emit = enabled;
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit { get; set; }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator = null!;

    public void Awake() => m_animator = GetComponentInChildren<Animator>(true)!;

    public Animator GetAnimator() => m_animator;

    public void SetTrigger(string name) => m_animator?.SetTrigger(name);
    public void SetBool(string name, bool value) => m_animator?.SetBool(name, value);
    public void SetFloat(string name, float value) => m_animator?.SetFloat(name, value);
    public void SetInt(string name, int value) => m_animator?.SetInteger(name, value);

    public void SetSpeed(float speed)
    {
        if (m_animator != null) m_animator.speed = speed;
    }
}

/// <summary>Receives the animation's events (raised by the caller) and holds freeze frames.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character = null!;
    public Animator m_animator = null!;
    public float m_pauseTimer;
    public float m_pauseSpeed = 1f;
    public bool m_chain;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>()!;
        m_animator = GetComponent<Animator>()!;
    }

    public void FreezeFrame(float delay)
    {
        if (delay <= 0f) return;
        if (m_pauseTimer <= 0f && m_animator != null) m_pauseSpeed = m_animator.speed;
        m_pauseTimer = delay;
        if (m_animator != null) m_animator.speed = 0f;
    }

    public void UpdateFreezeFrame(float dt)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= dt;
        if (m_animator != null) m_animator.speed = m_pauseTimer > 0f ? 0f : m_pauseSpeed;
    }

    public bool CanChain() => m_chain;

    public void OnAttackTrigger() => (m_character as Humanoid)?.OnAttackTrigger();

    public void OnWeaponTrailStart() => (m_character as Humanoid)?.OnWeaponTrailStart();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject? m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>Spawns each enabled effect prefab at the point (under the parent when it attaches).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform? baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance = null!;
    public AudioMixer m_masterMixer = null!;

    public void Awake() => instance = this;
}
