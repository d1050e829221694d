// Stand-in of the extended inventory mod (AzuExtendedPlayerInventory, GUID
// Azumatt.AzuExtendedPlayerInventory): a BepInEx plugin whose API takes extra equipment slots from
// other mods and keeps them; each slot's functions give the item it shows and decide what it takes.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace AzuExtendedPlayerInventory
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.0.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin { }

    public sealed class Slot
    {
        public string Name = "";
        public Func<Player, ItemDrop.ItemData?> GetItem = null!;
        public Func<ItemDrop.ItemData, bool> IsValid = null!;
    }

    public static class API
    {
        public static readonly List<Slot> Slots = new();

        /// <summary>Adds the slot; a name already taken is refused.</summary>
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData?> getItem, Func<ItemDrop.ItemData, bool> isValid)
        {
            if (Slots.Any(s => s.Name == slotName)) return false;
            Slots.Add(new Slot { Name = slotName, GetItem = getItem, IsValid = isValid });
            return true;
        }
    }
}
