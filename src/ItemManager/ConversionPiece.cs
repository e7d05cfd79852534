/*
 * Lists the conversion buildings an item can be tied to. Each named building carries an
 * InternalName string, with Disabled at 0 first and Custom last.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;
using ItemManager;
using UnityEngine;
using Belriro.Common.Managers;
using Belriro.Common.Managers.PieceManager;

namespace ItemManager
{
    [PublicAPI]
    internal enum ConversionPiece
    {
        Disabled,
        [InternalName("smelter")]Smelter,
        [InternalName("charcoal_kiln")]CharcoalKiln,
        [InternalName("blastfurnace")]BlastFurnace,
        [InternalName("windmill")]Windmill,
        [InternalName("piece_spinningwheel")]SpinningWheel,
        [InternalName("eitrrefinery")]EitrRefinery,
        Custom,
    }
}
