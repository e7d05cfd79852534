/*
 * Shared item data types. A crafting requirement's amount may be backed by a config entry. The
 * file also holds a flags enum of traders, a toggle and a creature drop target. CraftingTable
 * lists the stations with their InternalName strings, and a station config names a table, a level
 * and a custom string.
 */
using System;
using Belriro.Common.Managers;
using Belriro.Common.Managers.PieceManager;
using ItemManager;
using UnityEngine;

namespace ItemManager
{
    internal struct Requirement
    {
        public string itemName;
        public int amount;
        public BepInEx.Configuration.ConfigEntry<int>? amountConfig;
        [System.ComponentModel.Description("Set to a non-zero value to apply the requirement only for a specific quality")]
        public int quality;
    }

    [System.Flags]
    [JetBrains.Annotations.PublicAPI]
    internal enum Trader
    {
        None = 0,

        /// <summary>
        /// Each trader is its own bit, so Haldor | Hildir gives 3 and None (0) means no trader.
        /// </summary>
        Haldor = 1 << 0,
        Hildir = 1 << 1
    }

    /// <summary>
    /// Values are set explicitly, On = 1 and Off = 0, which is the reverse of the default numbering
    /// in the Creature namespace's Toggle.
    /// </summary>
    internal enum Toggle { On = 1, Off = 0 }

    internal struct DropTarget
    {
        public string creature;
        public int min;
        public int max;
        public float chance;
        public bool levelMultiplier;
        public bool dontScale;
    }

    [JetBrains.Annotations.PublicAPI]
    public enum CraftingTable
    {
        None,
        [InternalName("piece_workbench")]Workbench,
        [InternalName("piece_cauldron")]Cauldron,
        [InternalName("forge")]Forge,
        [InternalName("piece_artisanstation")]ArtisanTable,
        [InternalName("piece_stonecutter")]StoneCutter,
        [InternalName("piece_magetable")]MageTable,
        [InternalName("blackforge")]BlackForge,
        [InternalName("piece_preptable")]FoodPreparationTable,
        [InternalName("piece_MeadCauldron")]MeadKetill,
        /// <summary>
        /// None and Custom carry no InternalName, unlike every station listed between them.
        /// </summary>
        Custom
    }

    internal struct CraftingStationConfig
    {
        public CraftingTable Table;
        public int level;
        public string? custom;
    }
}
