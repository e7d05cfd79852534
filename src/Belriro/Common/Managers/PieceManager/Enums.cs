/*
 * Holds plain data types for build pieces: a category enum, per-piece flags, a requirement with an
 * item name, amount and recover flag, and station and extension settings that name a CraftingTable
 * or a custom string.
 */
using System.ComponentModel;
using JetBrains.Annotations;
using Belriro.Common.Managers;
using ItemManager;

namespace Belriro.Common.Managers.PieceManager;

[PublicAPI]
internal enum BuildPieceCategory
{
    Misc,
    Crafting,
    BuildingWorkbench,
    BuildingStonecutter,
    Furniture,

    /// <summary>
    /// All and Custom take explicit values 100 and 99, while the other members run from Misc at 0
    /// to Furniture at 4.
    /// </summary>
    All = 100,
    Custom = 99
}

// Structure to handle special properties for a piece
internal struct SpecialProperties
{
    [Description("Admins should be the only ones that can build this piece.")]
    public bool AdminOnly;

    [Description("Turns off generating a config for this build piece.")]
    public bool NoConfig;
}

internal struct Requirement
{
    public string itemName;
    public int amount;
    public bool recover;
}

internal struct CraftingStationConfig
{
    public CraftingTable Table;
    public int level;
    public string? custom;
}

internal struct ExtensionConfig
{
    public CraftingTable Table;
    public float maxStationDistance;
    public string? custom;
}
