using System.ComponentModel;
using JetBrains.Annotations;
using Belriro.Common.Managers;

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
    /// Furniture is 4, so categories added after it stay well below Custom (99) and All (100).
    /// </summary>
    All = 100,
    Custom = 99
}

[PublicAPI]
internal enum CraftingTable
{
    /// <summary>
    /// None and Custom carry no InternalName. Custom pairs with the custom string in the config
    /// structs.
    /// </summary>
    None,
    [InternalName("piece_workbench")]Workbench,
    [InternalName("piece_cauldron")]Cauldron,
    [InternalName("forge")]Forge,
    [InternalName("piece_artisanstation")]ArtisanTable,
    [InternalName("piece_stonecutter")]StoneCutter,
    [InternalName("piece_magetable")]MageTable,
    [InternalName("blackforge")]BlackForge,
    Custom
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

/// <summary>
/// This mirrors CraftingStationConfig, but it uses a distance in place of a station level.
/// </summary>
internal struct ExtensionConfig
{
    public CraftingTable Table;
    public float maxStationDistance;
    public string? custom;
}
