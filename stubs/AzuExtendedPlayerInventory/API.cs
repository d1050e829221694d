// Replacement of the extended inventory mod's API file, which mods compile in to reach that mod:
// it asks the loader whether the mod is there, and hands slots to the mod's own API by reflection.
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace Hunter_Legacy.AzuExtendedPlayerInventory
{
    public static class API
    {
        private const string Guid = "Azumatt.AzuExtendedPlayerInventory";

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(Guid);

        /// <summary>Calls the mod's AzuExtendedPlayerInventory.API.AddSlot; false when the mod is absent or refuses the slot.</summary>
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData?> getItem, Func<ItemDrop.ItemData, bool> isValid)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return false;
            MethodInfo? addSlot = info.Instance.GetType().Assembly.GetType("AzuExtendedPlayerInventory.API")?.GetMethod("AddSlot", BindingFlags.Public | BindingFlags.Static);
            return addSlot?.Invoke(null, new object[] { slotName, getItem, isValid }) is true;
        }
    }
}
