// Replacement of the extended inventory mod's API file, which mods compile in to reach that mod.
using System;

namespace Hunter_Legacy.AzuExtendedPlayerInventory
{
    public static class API
    {
        public static bool IsLoaded() => false;

        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData?> getItem, Func<ItemDrop.ItemData, bool> isValid) => false;
    }
}
