/*
 * Pairs a StatusEffect with the EffectType naming which item action applies it.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;

namespace Belriro.Common.Managers.StatusEffects;

[PublicAPI]
[Description("The ItemDrop effect to apply the status effect")]
internal enum EffectType
{
    Equip,
    Attack,
    Consume,
    Set
}

internal struct SE_Item
{
    public StatusEffect Effect;
    public EffectType Type;
}
