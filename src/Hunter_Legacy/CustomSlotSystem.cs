/*
 * Adds extra equipment slots to the player by Harmony-patching Humanoid, Player, Inventory and
 * VisEquipment methods, with each slot defined by a set of accepted drop-prefab names. The
 * slot-to-prefab lists and a single owner id are kept in AppDomain data. Every assembly using the
 * same keys merges its lists into one registry, and only the first one to claim ownership runs the
 * patch bodies. An EquipItem prefix/postfix pair records the item in a per-Humanoid table, applies
 * its status effect and links the item to the player by a GUID kept in both custom-data
 * dictionaries. Unequip, death, grave, spawn and inventory-change hooks keep that table, the item
 * flags and the saved GUIDs in agreement. Visuals flow from SetupVisEquipment into
 * per-VisEquipment state and ZDO ints, which the UpdateEquipmentVisuals prefix reads to attach or
 * destroy armor objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System;
using System.Runtime.CompilerServices;

namespace Hunter_Legacy
{
    /// <summary>
    /// All state here is static and process-wide, so one set of definitions and tables serves every
    /// Humanoid and VisEquipment.
    /// </summary>
    public static class CustomSlotSystem
    {
        private const bool EnableCustomSlotDebugLogs = false;
        /// <summary>
        /// Written into the shared owner entry when this assembly claims ownership; IsSystemOwner
        /// compares against it, so the patches act only when the stored owner equals this exact
        /// string.
        /// </summary>
        private const string LocalSystemId = "Hunter_Legacy";
        /// <summary>
        /// AppDomain data key for the owner id; the first assembly to store a non-blank string
        /// under it becomes the owner.
        /// </summary>
        private const string SharedOwnerKey = "DO_CustomSlotSystem_Owner";
        /// <summary>
        /// AppDomain data key for the shared dictionary from slot id to prefab-name set that every
        /// participating assembly merges into.
        /// </summary>
        private const string SharedSlotRegistryKey = "DO_CustomSlotSystem_SlotPrefabs";
        /// <summary>
        /// Key in an item's m_customData that holds the GUID linking the item to the player's saved
        /// slot entry.
        /// </summary>
        private const string GenericItemGuidKey = "DO_CustomSlotGuid";
        /// <summary>
        /// Cast to ItemDrop.ItemData.ItemType and written into the item's type for the duration of
        /// the original EquipItem call; the EquipItem postfix writes the real type back.
        /// </summary>
        private const int FakeCustomSlotItemType = 727;
        /// <summary>
        /// Set on the first EnsureDefinitionsInitialized call so that local registration and the
        /// owner claim happen once; the registry sync that follows them runs on every call.
        /// </summary>
        private static bool _definitionsInitialized = false;

        /// <summary>
        /// Reflection handles are resolved once. A member the game type lacks comes back null, and
        /// each wrapper below checks for that or null-propagates before invoking.
        /// </summary>
        private static readonly MethodInfo SetupEquipmentMethod =
            AccessTools.Method(typeof(Humanoid), "SetupEquipment");

        private static readonly MethodInfo TriggerEquipEffectMethod =
            AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect", new Type[] { typeof(ItemDrop.ItemData) });

        private static readonly MethodInfo HaveStatusEffectMethod =
            AccessTools.Method(typeof(SEMan), "HaveStatusEffect", new Type[] { typeof(int) });

        private static readonly MethodInfo GetStatusEffectMethod =
            AccessTools.Method(typeof(SEMan), "GetStatusEffect", new Type[] { typeof(int) });

        private static readonly MethodInfo VisAttachArmorMethod =
            AccessTools.Method(typeof(VisEquipment), "AttachArmor", new Type[] { typeof(int), typeof(int), typeof(int) });

        private static readonly MethodInfo VisUpdateLodgroupMethod =
            AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup");

        /// <summary>
        /// Private VisEquipment fields, read through reflection to reach its network view and LOD
        /// group.
        /// </summary>
        private static readonly FieldInfo VisNViewField =
            AccessTools.Field(typeof(VisEquipment), "m_nview");

        private static readonly FieldInfo VisLodGroupField =
            AccessTools.Field(typeof(VisEquipment), "m_lodGroup");

        /// <summary>
        /// Per-Humanoid equipped-item tables. ConditionalWeakTable keys are weak, so an entry
        /// disappears once its Humanoid is collected, and GetOrCreateValue builds an empty table on
        /// first access.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, HumanoidCustomSlotData> RuntimeData =
            new ConditionalWeakTable<Humanoid, HumanoidCustomSlotData>();

        /// <summary>
        /// One definition per shared slot id. Lookups scan this list in order, so when several
        /// slots accept an item the earlier entry wins.
        /// </summary>
        private static readonly List<CustomSlotDefinition> SlotDefinitions =
            new List<CustomSlotDefinition>();

        /// <summary>
        /// Per-VisEquipment visual state, held weakly in the same way as RuntimeData.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, VisCustomSlotData> VisualRuntimeData =
            new ConditionalWeakTable<VisEquipment, VisCustomSlotData>();

        /// <summary>
        /// Slots this assembly contributes. RegisterLocalSlotPrefabsIntoSharedRegistry copies them
        /// into the shared registry. The inner sets use default case-sensitive string comparison,
        /// so prefab names must match exactly.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> LocalSlotPrefabs = new(StringComparer.Ordinal)
        {
            ["quiver"] = new HashSet<string>
            {
                "ArmorForestSentinelQuiver_DO",
                "ArmorFrostpeakHarrierQuiver_DO",
                "ArmorGoldenStriderQuiver_DO",
                "ArmorNocturneArrowQuiver_DO",
                "ArmorSapphireFalconQuiver_DO",
                "ArmorAshenExileQuiver_DO",
                "ArmorGraveMercenaryQuiver_DO",
                "ArmorDreadRenegadeQuiver_DO",
                "ArmorDemonHunterQuiver_DO"
            }
        };

        // ---- Logging

        private static void Log(string msg)
        {
        }

        private static void LogWarning(string msg)
        {
        }

        // ---- Shared local identity registry

        private static Dictionary<string, HashSet<string>> GetSharedSlotRegistry()
        {
            // Reuses a registry already stored by this or another assembly. The pattern match
            // succeeds only when the stored object has exactly this dictionary type.
            if (AppDomain.CurrentDomain.GetData(SharedSlotRegistryKey) is Dictionary<string, HashSet<string>> registry)
            {
                return registry;
            }

            // The first caller creates and publishes the empty registry. Later callers receive
            // this same instance, so every participant mutates one shared object.
            registry = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            AppDomain.CurrentDomain.SetData(SharedSlotRegistryKey, registry);
            return registry;
        }

        /// <summary>
        /// Blank slot ids and blank prefab names are skipped, and a missing slot gets a new set.
        /// Adding a name that is already present does nothing because the target is a HashSet.
        /// Example: if "quiver" already holds 3 names and 2 of the 9 local names overlap, the set
        /// ends with 10.
        /// </summary>
        private static void RegisterLocalSlotPrefabsIntoSharedRegistry()
        {
            Dictionary<string, HashSet<string>> sharedRegistry = GetSharedSlotRegistry();

            foreach (KeyValuePair<string, HashSet<string>> entry in LocalSlotPrefabs)
            {
                string slotId = entry.Key;
                if (string.IsNullOrWhiteSpace(slotId))
                {
                    continue;
                }

                if (!sharedRegistry.TryGetValue(slotId, out HashSet<string> sharedPrefabs))
                {
                    sharedPrefabs = new HashSet<string>();
                    sharedRegistry[slotId] = sharedPrefabs;
                }

                foreach (string prefabName in entry.Value)
                {
                    if (string.IsNullOrWhiteSpace(prefabName))
                    {
                        continue;
                    }

                    sharedPrefabs.Add(prefabName);
                }

                Log(
                    $"Registered local slot '{slotId}' into shared registry. " +
                    $"Local={entry.Value.Count}, Shared={sharedPrefabs.Count}");
            }
        }

        /// <summary>
        /// Backs each definition's IsValid. The item needs a drop prefab whose name is in the
        /// registry set for the slot. The registry is read at call time, so names added later by
        /// other assemblies also count.
        /// </summary>
        private static bool IsItemValidForSlot(ItemDrop.ItemData item, string slotId)
        {
            if (item == null || item.m_dropPrefab == null || string.IsNullOrWhiteSpace(slotId))
            {
                return false;
            }

            Dictionary<string, HashSet<string>> sharedRegistry = GetSharedSlotRegistry();
            if (!sharedRegistry.TryGetValue(slotId, out HashSet<string> prefabNames))
            {
                return false;
            }

            return prefabNames.Contains(item.m_dropPrefab.name);
        }

        /// <summary>
        /// Adds a definition for each registry slot id not yet in SlotDefinitions and leaves
        /// existing definitions untouched, so repeated calls only pick up newly registered slots.
        /// Example: slot "quiver" gets PlayerSaveKey "DO_Equipped_quiver".
        /// </summary>
        private static void SyncDefinitionsFromSharedRegistry()
        {
            Dictionary<string, HashSet<string>> sharedRegistry = GetSharedSlotRegistry();

            foreach (string sharedSlotId in sharedRegistry.Keys)
            {
                if (string.IsNullOrWhiteSpace(sharedSlotId))
                {
                    continue;
                }

                bool alreadyPresent = SlotDefinitions.Any(definition =>
                    definition.SlotId == sharedSlotId);

                if (alreadyPresent)
                {
                    continue;
                }

                string slotId = sharedSlotId;

                SlotDefinitions.Add(new CustomSlotDefinition
                {
                    SlotId = slotId,
                    PlayerSaveKey = "DO_Equipped_" + slotId,
                    IsValid = delegate (ItemDrop.ItemData item)
                    {
                        // The delegate captures the slot id rather than a prefab list, so the
                        // registry set is looked up anew on every validity check.
                        return IsItemValidForSlot(item, slotId);
                    }
                });

                Log($"Discovered shared custom slot definition: '{slotId}'");
            }
        }

        /// <summary>
        /// First writer wins. If a non-blank string is already stored, that owner stays and this
        /// assembly is a follower whose patches return early; otherwise this assembly's id is
        /// stored.
        /// </summary>
        private static void TryClaimSystemOwner()
        {
            object currentOwner = AppDomain.CurrentDomain.GetData(SharedOwnerKey);

            if (currentOwner is string ownerId && !string.IsNullOrWhiteSpace(ownerId))
            {
                Log($"CustomSlotSystem owner already exists: {ownerId}. Local system is follower: {LocalSystemId}");
                return;
            }

            AppDomain.CurrentDomain.SetData(SharedOwnerKey, LocalSystemId);
            Log($"CustomSlotSystem owner claimed by: {LocalSystemId}");
        }

        /// <summary>
        /// Every patch checks this first, so in a follower assembly all of them pass through
        /// without effect.
        /// </summary>
        private static bool IsSystemOwner()
        {
            object currentOwner = AppDomain.CurrentDomain.GetData(SharedOwnerKey);
            return currentOwner is string ownerId && ownerId == LocalSystemId;
        }

        /// <summary>
        /// Must run before SlotDefinitions is read. The one-time block registers local prefabs
        /// before claiming ownership. The sync after it runs on every call, so slots that other
        /// assemblies registered later become definitions here too.
        /// </summary>
        private static void EnsureDefinitionsInitialized()
        {
            if (!_definitionsInitialized)
            {
                _definitionsInitialized = true;
                RegisterLocalSlotPrefabsIntoSharedRegistry();
                TryClaimSystemOwner();
                Log($"CustomSlotSystem initialized for local system: {LocalSystemId}");
            }

            SyncDefinitionsFromSharedRegistry();
        }

        public static void Initialize()
        {
            EnsureDefinitionsInitialized();
        }

        /// <summary>
        /// One slot: its id, the player custom-data key that holds the equipped item's GUID, and
        /// the predicate that decides which items fit.
        /// </summary>
        public sealed class CustomSlotDefinition
        {
            public string SlotId;
            public string PlayerSaveKey;
            public Func<ItemDrop.ItemData, bool> IsValid;

            /// <summary>
            /// These ZDO keys are recomputed from the slot id on each access, so two definitions
            /// with the same id share the same keys.
            /// </summary>
            public int VisualItemZdoKey =>
                StringExtensionMethods.GetStableHashCode("DO_CustomSlotVisual_" + SlotId);

            public int VisualVariantZdoKey =>
                StringExtensionMethods.GetStableHashCode("DO_CustomSlotVisualVariant_" + SlotId);
        }

        /// <summary>
        /// Equipped items by slot id for one Humanoid. An empty slot has no entry rather than a
        /// null value.
        /// </summary>
        public sealed class HumanoidCustomSlotData
        {
            public readonly Dictionary<string, ItemDrop.ItemData> EquippedItems =
                new Dictionary<string, ItemDrop.ItemData>();
        }

        private static bool IsValidPlayer(Humanoid humanoid)
        {
            // Requires a Player that has an inventory. The explicit null check uses Unity's object
            // comparison, so a destroyed Player also fails.
            return humanoid is Player player && player != null && player.GetInventory() != null;
        }

        private static HumanoidCustomSlotData GetRuntimeData(Humanoid humanoid)
        {
            return RuntimeData.GetOrCreateValue(humanoid);
        }

        /// <summary>
        /// Visual bookkeeping for one slot on one VisEquipment. ItemName and Variant hold the
        /// requested look, set by SetCustomVisualState. ItemHash, AttachedVariant and Instances
        /// describe what is attached now. ItemName starts as "" so an unset slot compares equal to
        /// an empty request.
        /// </summary>
        public sealed class VisCustomSlotState
        {
            public int ItemHash;
            public int Variant;
            public int AttachedVariant;
            public List<GameObject> Instances;
            public string ItemName = "";
        }

        public sealed class VisCustomSlotData
        {
            public readonly Dictionary<string, VisCustomSlotState> States =
                new Dictionary<string, VisCustomSlotState>();
        }

        private static VisCustomSlotData GetVisualRuntimeData(VisEquipment visEquipment)
        {
            return VisualRuntimeData.GetOrCreateValue(visEquipment);
        }

        /// <summary>
        /// Creates the slot state on first use, so callers never receive null; a fresh state has
        /// all ints at 0, meaning nothing is attached.
        /// </summary>
        private static VisCustomSlotState GetVisualState(VisEquipment visEquipment, string slotId)
        {
            VisCustomSlotData data = GetVisualRuntimeData(visEquipment);

            if (!data.States.TryGetValue(slotId, out VisCustomSlotState state))
            {
                state = new VisCustomSlotState();
                data.States[slotId] = state;
            }

            return state;
        }

        /// <summary>
        /// Initializes definitions, then returns the first definition whose predicate accepts the
        /// item. Returns null for a null item or when no definition accepts it.
        /// </summary>
        public static CustomSlotDefinition GetMatchingSlotDefinition(ItemDrop.ItemData item)
        {
            EnsureDefinitionsInitialized();

            if (item == null)
            {
                return null;
            }

            for (int i = 0; i < SlotDefinitions.Count; i++)
            {
                CustomSlotDefinition definition = SlotDefinitions[i];
                if (definition.IsValid(item))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact, case-sensitive id match; returns null when no definition has that id.
        /// </summary>
        private static CustomSlotDefinition GetDefinitionBySlotId(string slotId)
        {
            EnsureDefinitionsInitialized();

            for (int i = 0; i < SlotDefinitions.Count; i++)
            {
                CustomSlotDefinition definition = SlotDefinitions[i];
                if (definition.SlotId == slotId)
                {
                    return definition;
                }
            }

            return null;
        }

        public static bool IsCustomSlotItem(ItemDrop.ItemData item)
        {
            return GetMatchingSlotDefinition(item) != null;
        }

        /// <summary>
        /// Returns null for a null humanoid, an empty slot id or an unoccupied slot. Reading still
        /// creates the humanoid's empty table through GetOrCreateValue.
        /// </summary>
        public static ItemDrop.ItemData GetEquippedItem(Humanoid humanoid, string slotId)
        {
            if (humanoid == null || string.IsNullOrEmpty(slotId))
            {
                return null;
            }

            HumanoidCustomSlotData data = GetRuntimeData(humanoid);
            return data.EquippedItems.TryGetValue(slotId, out ItemDrop.ItemData item)
                ? item
                : null;
        }

        /// <summary>
        /// Passing null removes the slot entry, so empty slots never hold null values. Item flags,
        /// status effects and saved GUIDs are left to the callers.
        /// </summary>
        public static void SetEquippedItem(Humanoid humanoid, string slotId, ItemDrop.ItemData item)
        {
            if (humanoid == null || string.IsNullOrEmpty(slotId))
            {
                return;
            }

            HumanoidCustomSlotData data = GetRuntimeData(humanoid);
            if (item == null)
            {
                data.EquippedItems.Remove(slotId);
            }
            else
            {
                data.EquippedItems[slotId] = item;
            }
        }

        /// <summary>
        /// Compares by reference across every slot; the IsItemEquiped postfix relies on it.
        /// </summary>
        public static bool IsItemEquippedInCustomSlot(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (humanoid == null || item == null)
            {
                return false;
            }

            HumanoidCustomSlotData data = GetRuntimeData(humanoid);
            foreach (KeyValuePair<string, ItemDrop.ItemData> kvp in data.EquippedItems)
            {
                if (kvp.Value == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Invokes the private SetupEquipment so the humanoid rebuilds its equipment after a slot
        /// change; does nothing if the method was not found.
        /// </summary>
        private static void RefreshEquipment(Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return;
            }

            SetupEquipmentMethod?.Invoke(humanoid, null);
        }

        /// <summary>
        /// Invokes the private TriggerEquipEffect for the changed item, with the same not-found
        /// guard.
        /// </summary>
        private static void TriggerEquipRefresh(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (humanoid == null || item == null)
            {
                return;
            }

            TriggerEquipEffectMethod?.Invoke(humanoid, new object[] { item });
        }

        private static ZNetView GetVisNView(VisEquipment visEquipment)
        {
            return VisNViewField?.GetValue(visEquipment) as ZNetView;
        }

        private static LODGroup GetVisLodGroup(VisEquipment visEquipment)
        {
            return VisLodGroupField?.GetValue(visEquipment) as LODGroup;
        }

        /// <summary>
        /// Returns the GameObjects AttachArmor produced, which the caller keeps so it can destroy
        /// them later. Returns null for a zero hash (an empty slot), a missing method or a result
        /// that is not a list.
        /// </summary>
        private static List<GameObject> CallAttachArmor(VisEquipment visEquipment, int itemHash, int variant)
        {
            if (visEquipment == null || VisAttachArmorMethod == null || itemHash == 0)
            {
                return null;
            }

            return VisAttachArmorMethod.Invoke(visEquipment, new object[] { itemHash, variant, 0 }) as List<GameObject>;
        }

        private static void CallUpdateLodgroup(VisEquipment visEquipment)
        {
            if (visEquipment == null || VisUpdateLodgroupMethod == null)
            {
                return;
            }

            VisUpdateLodgroupMethod.Invoke(visEquipment, null);
        }

        /// <summary>
        /// Reads without creating anything; returns null when the item has no custom data or no
        /// GUID yet.
        /// </summary>
        private static string GetItemGuid(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
            {
                return null;
            }

            item.m_customData.TryGetValue(GenericItemGuidKey, out string guid);
            return guid;
        }

        /// <summary>
        /// Creates m_customData when needed. A missing or blank GUID is replaced by a new Guid in
        /// "N" format (32 hex digits, no hyphens). An existing GUID is kept, so the same item
        /// always maps to the same saved entry.
        /// </summary>
        private static string GetOrCreateItemGuid(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            if (!item.m_customData.TryGetValue(GenericItemGuidKey, out string guid) || string.IsNullOrWhiteSpace(guid))
            {
                guid = Guid.NewGuid().ToString("N");
                item.m_customData[GenericItemGuidKey] = guid;
                Log($"Generated new item GUID for {GetSafeItemName(item)}: {guid}");
            }

            return guid;
        }

        /// <summary>
        /// Player-side half of the link: the GUID stored under the slot's PlayerSaveKey, or null
        /// when absent.
        /// </summary>
        private static string GetSavedEquippedGuid(Player player, CustomSlotDefinition definition)
        {
            if (player == null || definition == null || player.m_customData == null)
            {
                return null;
            }

            player.m_customData.TryGetValue(definition.PlayerSaveKey, out string guid);
            return guid;
        }

        /// <summary>
        /// Overwrites any earlier GUID for the slot, so each slot holds at most one saved item.
        /// </summary>
        private static void SetSavedEquippedGuid(Player player, CustomSlotDefinition definition, string guid)
        {
            if (player == null || definition == null)
            {
                return;
            }

            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            player.m_customData[definition.PlayerSaveKey] = guid;
            Log($"Saved equipped GUID for slot '{definition.SlotId}': {guid}");
        }

        /// <summary>
        /// A missing entry is not an error; the log line is written only when something was
        /// removed.
        /// </summary>
        private static void ClearSavedEquippedGuid(Player player, CustomSlotDefinition definition)
        {
            if (player == null || definition == null || player.m_customData == null)
            {
                return;
            }

            if (player.m_customData.Remove(definition.PlayerSaveKey))
            {
                Log($"Cleared saved equipped GUID for slot '{definition.SlotId}'");
            }
        }

        /// <summary>
        /// Returns the first inventory item that both fits the slot and carries the given GUID.
        /// Items the slot does not accept are skipped before their GUID is read, so a matching GUID
        /// on such an item is ignored.
        /// </summary>
        private static ItemDrop.ItemData FindInventoryItemByGuid(Player player, string guid, CustomSlotDefinition definition)
        {
            if (player == null || string.IsNullOrWhiteSpace(guid) || definition == null)
            {
                return null;
            }

            List<ItemDrop.ItemData> allItems = player.GetInventory().GetAllItems();
            for (int i = 0; i < allItems.Count; i++)
            {
                ItemDrop.ItemData item = allItems[i];
                if (item == null)
                {
                    continue;
                }

                if (!definition.IsValid(item))
                {
                    continue;
                }

                if (GetItemGuid(item) == guid)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a name for log text: the shared display name first, then the drop prefab name,
        /// then a placeholder. Never returns null.
        /// </summary>
        private static string GetSafeItemName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "<null item>";
            }

            if (!string.IsNullOrEmpty(item.m_shared?.m_name))
            {
                return item.m_shared.m_name;
            }

            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }

            return "<unnamed item>";
        }

        /// <summary>
        /// Prefers HaveStatusEffect(int). If that method is missing or does not return a bool,
        /// falls back to GetStatusEffect(int) != null. Returns false for a zero hash or when
        /// neither method exists.
        /// </summary>
        private static bool HasStatusEffect(SEMan seman, int nameHash)
        {
            if (seman == null || nameHash == 0)
            {
                return false;
            }

            if (HaveStatusEffectMethod != null)
            {
                object result = HaveStatusEffectMethod.Invoke(seman, new object[] { nameHash });
                if (result is bool hasEffect)
                {
                    return hasEffect;
                }
            }

            if (GetStatusEffectMethod != null)
            {
                return GetStatusEffectMethod.Invoke(seman, new object[] { nameHash }) != null;
            }

            return false;
        }

        /// <summary>
        /// Adds the item's equip status effect only when no effect with the same name hash is
        /// active, so repeated validation never stacks it. The Unity bool test on the effect skips
        /// items without an equip effect.
        /// </summary>
        private static void ApplyStatusEffect(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (humanoid == null || item == null)
            {
                return;
            }

            StatusEffect effect = item.m_shared?.m_equipStatusEffect;
            if (!effect)
            {
                return;
            }

            SEMan seman = humanoid.GetSEMan();
            if (seman == null)
            {
                return;
            }

            int nameHash = effect.NameHash();
            if (!HasStatusEffect(seman, nameHash))
            {
                seman.AddStatusEffect(effect);
                Log($"Applied status effect '{effect.name}' from {GetSafeItemName(item)}");
            }
        }

        /// <summary>
        /// Removes whatever effect is active under the name hash of the item's equip effect; a zero
        /// hash is skipped.
        /// </summary>
        private static void RemoveStatusEffect(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (humanoid == null || item == null)
            {
                return;
            }

            StatusEffect effect = item.m_shared?.m_equipStatusEffect;
            if (!effect)
            {
                return;
            }

            SEMan seman = humanoid.GetSEMan();
            if (seman == null)
            {
                return;
            }

            int nameHash = effect.NameHash();
            if (nameHash != 0)
            {
                seman.RemoveStatusEffect(nameHash);
                Log($"Removed status effect '{effect.name}' from {GetSafeItemName(item)}");
            }
        }

        /// <summary>
        /// Records the requested item name and variant for a slot. Returns early when both already
        /// match, so unchanged calls cause no ZDO writes. Only the owner of a valid network view
        /// writes the ZDO. Other callers update only the local state, which UpdateEquipmentVisuals
        /// uses only when there is no ZDO.
        /// </summary>
        private static void SetCustomVisualState(
            VisEquipment visEquipment,
            CustomSlotDefinition definition,
            string itemName,
            int variant)
        {
            if (visEquipment == null || definition == null)
            {
                return;
            }

            VisCustomSlotState state = GetVisualState(visEquipment, definition.SlotId);
            if (state.ItemName == itemName && state.Variant == variant)
            {
                return;
            }

            state.ItemName = itemName ?? "";
            state.Variant = variant;

            ZNetView nview = GetVisNView(visEquipment);
            if (nview != null && nview.IsValid() && nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                if (zdo != null)
                {
                    // An empty name is stored as 0, which the visual update treats as an empty
                    // slot. Example: unequipping sends "" and 0, so the ZDO holds item 0 and the
                    // attached model is destroyed on the next update.
                    int itemZdoValue = string.IsNullOrEmpty(itemName)
                        ? 0
                        : StringExtensionMethods.GetStableHashCode(itemName);

                    zdo.Set(definition.VisualItemZdoKey, itemZdoValue);
                    zdo.Set(definition.VisualVariantZdoKey, variant);
                }
            }
        }

        /// <summary>
        /// Brings the attached objects in line with the requested hash and variant and reports
        /// whether anything changed. Example: a fresh state has hash 0 and variant 0, so a request
        /// for 0/0 returns false and attaches nothing. A request for a nonzero hash destroys the
        /// old objects, attaches new ones and returns true.
        /// </summary>
        private static bool SetCustomVisualEquipped(
            VisEquipment visEquipment,
            CustomSlotDefinition definition,
            int itemHash,
            int variant)
        {
            if (visEquipment == null || definition == null)
            {
                return false;
            }

            VisCustomSlotState state = GetVisualState(visEquipment, definition.SlotId);
            if (state.ItemHash == itemHash && state.AttachedVariant == variant)
            {
                return false;
            }

            // Old objects leave the LOD group before Destroy, so the group keeps no references to
            // them.
            if (state.Instances != null)
            {
                LODGroup lodGroup = GetVisLodGroup(visEquipment);
                for (int i = 0; i < state.Instances.Count; i++)
                {
                    GameObject go = state.Instances[i];
                    if (go == null)
                    {
                        continue;
                    }

                    if (lodGroup != null)
                    {
                        Utils.RemoveFromLodgroup(lodGroup, go);
                    }

                    UnityEngine.Object.Destroy(go);
                }

                state.Instances = null;
            }

            state.ItemHash = itemHash;
            state.AttachedVariant = variant;

            // A zero hash leaves Instances null, which is how an empty slot is represented.
            if (itemHash != 0)
            {
                state.Instances = CallAttachArmor(visEquipment, itemHash, variant);
            }

            return true;
        }

        /// <summary>
        /// Steps run in this order: remove the effect, clear the item flag, drop the runtime entry
        /// and saved GUID, spawn the unequip effect, refresh equipment. The runtime entry is gone
        /// before the refresh, so any IsItemEquiped call during SetupEquipment or
        /// TriggerEquipEffect already reports the item unequipped. Non-player humanoids keep no
        /// saved GUID.
        /// </summary>
        private static void UnequipSlotInternal(
            Humanoid humanoid,
            CustomSlotDefinition definition,
            ItemDrop.ItemData item,
            bool triggerEquipEffects)
        {
            if (humanoid == null || definition == null || item == null)
            {
                return;
            }

            RemoveStatusEffect(humanoid, item);

            item.m_equipped = false;
            SetEquippedItem(humanoid, definition.SlotId, null);

            if (humanoid is Player player)
            {
                ClearSavedEquippedGuid(player, definition);
            }

            item.m_shared?.m_unequipEffect?.Create(
                humanoid.transform.position,
                Quaternion.identity
            );

            RefreshEquipment(humanoid);

            if (triggerEquipEffects)
            {
                TriggerEquipRefresh(humanoid, item);
            }

            Log($"Unequipped custom slot '{definition.SlotId}' item: {GetSafeItemName(item)}");
        }

        /// <summary>
        /// Equipping the item already in the slot returns without changes. Otherwise the previous
        /// item is fully unequipped first, which also clears its saved GUID. The new item is then
        /// recorded, flagged, linked by GUID for players and given its status effect, and equipment
        /// is refreshed. The equip visual for this path is spawned in the EquipItem prefix.
        /// </summary>
        private static void EquipSlotInternal(
            Humanoid humanoid,
            CustomSlotDefinition definition,
            ItemDrop.ItemData item,
            bool triggerEquipEffects)
        {
            if (humanoid == null || definition == null || item == null)
            {
                return;
            }

            ItemDrop.ItemData currentItem = GetEquippedItem(humanoid, definition.SlotId);
            if (currentItem == item)
            {
                Log($"Equip ignored: item already equipped in slot '{definition.SlotId}': {GetSafeItemName(item)}");
                return;
            }

            if (currentItem != null)
            {
                UnequipSlotInternal(humanoid, definition, currentItem, triggerEquipEffects);
            }

            SetEquippedItem(humanoid, definition.SlotId, item);
            item.m_equipped = true;

            if (humanoid is Player player)
            {
                string guid = GetOrCreateItemGuid(item);
                SetSavedEquippedGuid(player, definition, guid);
            }

            ApplyStatusEffect(humanoid, item);
            RefreshEquipment(humanoid);

            Log($"Equipped custom slot '{definition.SlotId}' item: {GetSafeItemName(item)}");
        }

        /// <summary>
        /// Slots with no runtime item still lose any stale saved GUID, so afterwards the player has
        /// neither runtime nor saved slot entries.
        /// </summary>
        private static void UnequipAllCustomSlots(Player player, bool triggerEquipEffects)
        {
            if (player == null)
            {
                return;
            }

            EnsureDefinitionsInitialized();

            for (int i = 0; i < SlotDefinitions.Count; i++)
            {
                CustomSlotDefinition definition = SlotDefinitions[i];
                ItemDrop.ItemData item = GetEquippedItem(player, definition.SlotId);
                if (item != null)
                {
                    UnequipSlotInternal(player, definition, item, triggerEquipEffects);
                }
                else
                {
                    ClearSavedEquippedGuid(player, definition);
                }
            }
        }

        /// <summary>
        /// Runs ValidateSingleSlot for each definition so the runtime table, item flags, status
        /// effects and saved GUIDs agree.
        /// </summary>
        public static void RestoreOrValidateCustomSlots(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureDefinitionsInitialized();

            for (int i = 0; i < SlotDefinitions.Count; i++)
            {
                ValidateSingleSlot(player, SlotDefinitions[i]);
            }
        }

        /// <summary>
        /// The saved GUID decides. With no GUID, any runtime item is unequipped without effects.
        /// With a GUID but no matching inventory item, runtime and saved state are both cleared.
        /// With a matching item, it replaces any other runtime item, gets flagged and receives its
        /// effect. Example: after spawn the table is empty and the GUID matches item A, so A is
        /// recorded, flagged and refreshed.
        /// </summary>
        private static void ValidateSingleSlot(Player player, CustomSlotDefinition definition)
        {
            if (player == null || definition == null)
            {
                return;
            }

            ItemDrop.ItemData runtimeItem = GetEquippedItem(player, definition.SlotId);
            string savedGuid = GetSavedEquippedGuid(player, definition);

            if (string.IsNullOrWhiteSpace(savedGuid))
            {
                if (runtimeItem != null)
                {
                    LogWarning($"Slot '{definition.SlotId}' had runtime item but no saved GUID. Cleaning up.");
                    UnequipSlotInternal(player, definition, runtimeItem, triggerEquipEffects: false);
                }

                return;
            }

            ItemDrop.ItemData savedInventoryItem = FindInventoryItemByGuid(player, savedGuid, definition);

            if (savedInventoryItem == null)
            {
                LogWarning($"Saved custom slot item for slot '{definition.SlotId}' was not found in inventory. Cleaning up saved state.");

                if (runtimeItem != null)
                {
                    RemoveStatusEffect(player, runtimeItem);
                    runtimeItem.m_equipped = false;
                }

                SetEquippedItem(player, definition.SlotId, null);
                ClearSavedEquippedGuid(player, definition);

                // Refreshes only when an item was actually detached; with no runtime item, nothing
                // visible changed.
                if (runtimeItem != null)
                {
                    RefreshEquipment(player);
                }

                return;
            }

            bool runtimeMismatch = runtimeItem != savedInventoryItem;
            bool savedItemNotMarkedEquipped = !savedInventoryItem.m_equipped;

            if (runtimeItem != null && runtimeMismatch)
            {
                LogWarning($"Runtime item and saved item differed for slot '{definition.SlotId}'. Replacing runtime state.");
                RemoveStatusEffect(player, runtimeItem);
                runtimeItem.m_equipped = false;
            }

            if (runtimeMismatch)
            {
                SetEquippedItem(player, definition.SlotId, savedInventoryItem);
            }

            if (savedItemNotMarkedEquipped)
            {
                savedInventoryItem.m_equipped = true;
            }

            // Runs even when nothing changed. ApplyStatusEffect skips an effect that is already
            // active, so a lost effect comes back without stacking.
            ApplyStatusEffect(player, savedInventoryItem);

            if (runtimeMismatch || savedItemNotMarkedEquipped)
            {
                RefreshEquipment(player);
            }

            Log($"Validated slot '{definition.SlotId}' with item: {GetSafeItemName(savedInventoryItem)}");
        }

        /// <summary>
        /// Harmony carries this from the EquipItem prefix to its postfix: whether the call was
        /// taken over, which slot it belongs to, and the item type to restore.
        /// </summary>
        private struct EquipPatchState
        {
            public bool Intercepted;
            public CustomSlotDefinition Definition;
            public ItemDrop.ItemData.ItemType OriginalType;
        }

        /// <summary>
        /// The prefix swaps in the placeholder item type before the original EquipItem runs and
        /// plays the equip effect. The postfix restores the type, records the item in its slot and
        /// forces the result to true.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem_CustomSlots
        {
            private static void Prefix(
                Humanoid __instance,
                ItemDrop.ItemData item,
                bool triggerEquipEffects,
                ref EquipPatchState __state)
            {
                // Reset first, so every early return leaves Intercepted false and the postfix does
                // nothing.
                __state = default;
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                if (!IsValidPlayer(__instance))
                {
                    return;
                }

                if (item == null)
                {
                    return;
                }

                CustomSlotDefinition definition = GetMatchingSlotDefinition(item);
                if (definition == null)
                {
                    return;
                }

                __state.Intercepted = true;
                __state.Definition = definition;
                __state.OriginalType = item.m_shared.m_itemType;

                // Undone in the postfix; until then, anything reading this item's shared data sees
                // the placeholder type.
                item.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)FakeCustomSlotItemType;

                item.m_shared?.m_equipEffect?.Create(
                    __instance.transform.position + Vector3.up,
                    __instance.transform.rotation
                );

                Log($"EquipItem Prefix intercepted custom slot '{definition.SlotId}' for item: {GetSafeItemName(item)}");
            }

            /// <summary>
            /// Priority.First runs this postfix ahead of other EquipItem postfixes, so they see the
            /// real item type and the forced result.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(
                Humanoid __instance,
                ItemDrop.ItemData item,
                bool triggerEquipEffects,
                ref bool __result,
                EquipPatchState __state)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                if (!__state.Intercepted)
                {
                    return;
                }

                if (!IsValidPlayer(__instance))
                {
                    return;
                }

                if (item == null || __state.Definition == null)
                {
                    return;
                }

                item.m_shared.m_itemType = __state.OriginalType;

                EquipSlotInternal(__instance, __state.Definition, item, triggerEquipEffects);
                // Reports success whatever the original returned while the placeholder type was in
                // place.
                __result = true;

                Log($"EquipItem Postfix equipped custom slot '{__state.Definition.SlotId}' for item: {GetSafeItemName(item)}");
            }
        }

        /// <summary>
        /// Handles UnequipItem for an item held in a custom slot and skips the original by
        /// returning false. Any other item, or a slot id without a definition, falls through to the
        /// original.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class Humanoid_UnequipItem_CustomSlots
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects = true)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return true;
                }

                if (!IsValidPlayer(__instance))
                {
                    return true;
                }

                if (item == null)
                {
                    return true;
                }

                // Iterates over a copy because UnequipSlotInternal removes the entry from this
                // dictionary, which would break enumeration of the live collection.
                foreach (KeyValuePair<string, ItemDrop.ItemData> kvp in GetRuntimeData(__instance).EquippedItems.ToArray())
                {
                    if (kvp.Value == item)
                    {
                        CustomSlotDefinition definition = GetDefinitionBySlotId(kvp.Key);
                        if (definition == null)
                        {
                            return true;
                        }

                        UnequipSlotInternal(__instance, definition, item, triggerEquipEffects);
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Only turns a false result into true for items in a custom slot; a true result from the
        /// original is left as is.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
        private static class Humanoid_IsItemEquiped_CustomSlots
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                if (!IsValidPlayer(__instance))
                {
                    return;
                }

                if (__result)
                {
                    return;
                }

                __result = IsItemEquippedInCustomSlot(__instance, item);
            }
        }

        /// <summary>
        /// Empties the custom slots and clears their saved GUIDs before the original death handling
        /// runs, without triggering equip effects.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
        private static class Player_UnequipDeathDropItems_CustomSlots
        {
            private static void Prefix(Player __instance)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                Log("Handling custom slot cleanup on death.");
                UnequipAllCustomSlots(__instance, triggerEquipEffects: false);
            }
        }

        /// <summary>
        /// Same cleanup before items move to a grave, but only when the source inventory is the
        /// local player's.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
        private static class Inventory_MoveInventoryToGrave_CustomSlots
        {
            private static void Prefix(Inventory __instance, Inventory original)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null)
                {
                    return;
                }

                if (original == null || original != localPlayer.GetInventory())
                {
                    return;
                }

                Log("Preparing custom slot items for tombstone transfer.");
                UnequipAllCustomSlots(localPlayer, triggerEquipEffects: false);
            }
        }

        /// <summary>
        /// Validates slots after each inventory change, so an item no longer in the inventory stops
        /// counting as equipped; skipped while the player is loading.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
        private static class Player_OnInventoryChanged_CustomSlots
        {
            private static void Postfix(Player __instance)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                if (__instance.m_isLoading)
                {
                    return;
                }

                RestoreOrValidateCustomSlots(__instance);
            }
        }

        /// <summary>
        /// Re-links saved slots once the player has spawned, using the GUIDs in the player's and
        /// items' custom data.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_CustomSlots
        {
            private static void Postfix(Player __instance, bool spawnValkyrie)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                RestoreOrValidateCustomSlots(__instance);
            }
        }

        /// <summary>
        /// Runs for any humanoid. It pushes each slot's equipped prefab name and variant into the
        /// visual state, and into the ZDO when this client owns it. Empty slots send "" and 0, so
        /// their model is removed on the next visual update.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static class Humanoid_SetupVisEquipment_CustomSlots
        {
            private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
            {
                if (visEq == null)
                {
                    return;
                }

                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                for (int i = 0; i < SlotDefinitions.Count; i++)
                {
                    CustomSlotDefinition definition = SlotDefinitions[i];
                    ItemDrop.ItemData equippedItem = GetEquippedItem(__instance, definition.SlotId);

                    string itemName = "";
                    int variant = 0;

                    if (equippedItem != null && equippedItem.m_dropPrefab != null)
                    {
                        itemName = equippedItem.m_dropPrefab.name;
                        variant = equippedItem.m_variant;
                    }

                    SetCustomVisualState(visEq, definition, itemName, variant);
                }
            }
        }

        /// <summary>
        /// The prefix attaches or detaches custom slot models before the original runs. The postfix
        /// then calls UpdateLodgroup once if any slot changed and the original did not already do
        /// so.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class VisEquipment_UpdateEquipmentVisuals_CustomSlots
        {
            /// <summary>
            /// The VisEquipment being updated and whether a LOD group update is still owed; both
            /// are set in the prefix and reset in the postfix.
            /// </summary>
            internal static VisEquipment _currentVisEquipment;
            internal static bool _updateLodGroup;

            private static void Prefix(VisEquipment __instance)
            {
                EnsureDefinitionsInitialized();

                if (!IsSystemOwner())
                {
                    return;
                }

                _currentVisEquipment = __instance;
                _updateLodGroup = false;

                ZNetView nview = GetVisNView(__instance);
                ZDO zdo = nview != null ? nview.GetZDO() : null;

                for (int i = 0; i < SlotDefinitions.Count; i++)
                {
                    CustomSlotDefinition definition = SlotDefinitions[i];

                    int itemZdoValue = 0;
                    int variant = 0;

                    // With a ZDO, the networked values written by the owner are used. Without one,
                    // the local state from SetCustomVisualState supplies the name, hashed the same
                    // way.
                    if (zdo != null)
                    {
                        itemZdoValue = zdo.GetInt(definition.VisualItemZdoKey, 0);
                        variant = zdo.GetInt(definition.VisualVariantZdoKey, 0);
                    }
                    else
                    {
                        VisCustomSlotState state = GetVisualState(__instance, definition.SlotId);
                        if (!string.IsNullOrEmpty(state.ItemName))
                        {
                            itemZdoValue = StringExtensionMethods.GetStableHashCode(state.ItemName);
                        }
                        variant = state.Variant;
                    }

                    if (SetCustomVisualEquipped(__instance, definition, itemZdoValue, variant))
                    {
                        _updateLodGroup = true;
                    }
                }
            }

            private static void Postfix(VisEquipment __instance)
            {
                if (!IsSystemOwner())
                {
                    return;
                }

                if (_updateLodGroup)
                {
                    CallUpdateLodgroup(__instance);
                }

                _currentVisEquipment = null;
                _updateLodGroup = false;
            }
        }

        /// <summary>
        /// The finalizer runs after every UpdateLodgroup call. When the original already refreshed
        /// the LOD group during the tracked visual update, it clears the pending flag so the
        /// postfix does not repeat the refresh.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
        private static class VisEquipment_UpdateLodgroup_CustomSlots
        {
            private static void Finalizer(VisEquipment __instance)
            {
                if (!IsSystemOwner())
                {
                    return;
                }

                if (__instance == VisEquipment_UpdateEquipmentVisuals_CustomSlots._currentVisEquipment)
                {
                    VisEquipment_UpdateEquipmentVisuals_CustomSlots._updateLodGroup = false;
                }
            }
        }
    }
}
