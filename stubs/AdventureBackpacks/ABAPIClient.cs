// Small working replacement of the AdventureBackpacks API client the plugin calls. Not the mod itself.
// A backpack is an item whose prefab (or, lacking one, its name) says "Backpack"; each backpack item
// carries its own Inventory (6 x 3), made when it is first looked into and kept with that item.
using System;
using System.Runtime.CompilerServices;

namespace AdventureBackpacks.API.Client
{
    public static partial class ABAPIClient
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> _backpacks = new ConditionalWeakTable<ItemDrop.ItemData, Inventory>();

        /// <summary>The inventory of the backpack in the player's shoulder slot, if one is equipped.</summary>
        public static bool TryGetEquippedBackpackInventory(Player player, out Inventory inventory)
        {
            var item = player ? player.m_shoulderItem : null;
            var name = item == null ? null : item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared?.m_name;
            inventory = name != null && name.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0
                ? _backpacks.GetValue(item, i => new Inventory(name, null, 6, 3))
                : null;
            return inventory != null;
        }
    }
}
