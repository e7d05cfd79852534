/*
 * Declares option enums for creature settings. GlobalKey tags each member with an InternalName
 * string. The other enums are small switches for on and off, forest placement, spawn time, spawn
 * area, and spawn and drop modes.
 */
using System;
using Belriro.Common.Managers.PieceManager;
using BepInEx.Configuration;
using BepInEx;
using Jotunn;
using Belriro.Common.Managers;
using ItemManager;
using UnityEngine;
using Random = UnityEngine.Random;
using Logger = Jotunn.Logger;
using JetBrains.Annotations;

namespace Belriro.Common.Managers.Creature;

[PublicAPI]
internal enum GlobalKey
{
    [InternalName("")]
    None,

    [InternalName("defeated_bonemass")]
    KilledBonemass,
    [InternalName("defeated_gdking")]
    KilledElder,
    [InternalName("defeated_goblinking")]
    KilledYagluth,
    [InternalName("defeated_dragon")]
    KilledModer,
    [InternalName("defeated_eikthyr")]
    KilledEikthyr,
    [InternalName("KilledTroll")]
    KilledTroll,
    [InternalName("killed_surtling")]
    KilledSurtling,
}

/// <summary>
/// Members use default numbering, so On is 0 and Off is 1.
/// </summary>
internal enum Toggle
{
    On,
    Off
}

internal enum Forest
{
    Yes,
    No,
    Both
}

internal enum SpawnTime
{
    Day,
    Night,
    Always
}

internal enum SpawnArea
{
    Center,
    Edge,
    Everywhere
}

/// <summary>
/// SpawnOption and DropOption share the same three members, numbered 0 to 2.
/// </summary>
internal enum SpawnOption
{
    Disabled,
    Default,
    Custom,
}

internal enum DropOption
{
    Disabled,
    Default,
    Custom,
}
